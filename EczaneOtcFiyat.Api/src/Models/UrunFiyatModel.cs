/*
 * One source's answer for one barcode: the product name, the PSF (0 when the source gives none),
 * the page link, the stock state and, for marketplaces, the sellers' listings.
 */
namespace EczaneOtcFiyat.Api.Models;

public sealed record UrunFiyatModel
{
    public string Barkod { get; init; } = string.Empty;
    public string? UrunAdi { get; init; }
    public decimal Ptsf { get; init; }
    public FiyatKaynak Kaynak { get; init; }
    public string? UrunSayfaUrl { get; init; }
    public DateTime GuncellenmeTarihi { get; init; }
    public bool Veritabanindan { get; init; }
    public StokDurumu StokDurumu { get; init; } = StokDurumu.Bilinmiyor;
    public IReadOnlyList<PazaryeriIlanOzeti>? PazaryeriIlanlari { get; init; }
}

/// <summary>Pazaryerindeki tek satıcı ilanı.</summary>
public sealed record PazaryeriIlanOzeti
{
    public string SaticiAdi { get; init; } = string.Empty;
    public PazaryeriSaticiTipi SaticiTipi { get; init; }
    public int? StokAdedi { get; init; }
    public DateTime? Miad { get; init; }
    public decimal? Fiyat { get; init; }
    public string? Ek { get; init; }
}
