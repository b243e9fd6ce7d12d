/*
 * Plain data carriers of the mobile phone bridge. The desktop asks the server for a short-lived
 * pairing code (shown as a QR) and lists or revokes the account's paired phones. A paired phone's
 * scan command reaches a desktop worker through the account hub, and the worker answers with a
 * stream of price updates, each carrying the ordered source list so far.
 */
namespace EczaneOtcFiyat.Shared.Mobile;

public sealed class MobilePairingCodeResponse
{
    public string Code { get; set; } = string.Empty;
    public string QrPayload { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; set; }
}

public sealed class MobileDeviceDto
{
    public Guid Id { get; set; }
    public string DeviceName { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string? AppVersion { get; set; }
    public bool IsOnline { get; set; }
    public string UserDisplayName { get; set; } = string.Empty;
    public DateTimeOffset LastSeenAt { get; set; }
}

public sealed class MobilePriceScanCommandDto
{
    public Guid RequestId { get; set; }
    public string? Barkod { get; set; }
    public string? RawCode { get; set; }
    public bool IsGs1Karekod { get; set; }
    public DateOnly? ExpiryDate { get; set; }
    public string? BatchNumber { get; set; }
    public bool ForceRefresh { get; set; }
}

public sealed class MobilePriceUpdateDto
{
    public Guid RequestId { get; set; }
    public string? Barkod { get; set; }
    public bool IsGs1Karekod { get; set; }
    public DateOnly? ExpiryDate { get; set; }
    public string? BatchNumber { get; set; }
    public string? UrunAdi { get; set; }
    public decimal? EczaneSatisFiyati { get; set; }
    public decimal? Psf { get; set; }
    public List<MobilePriceSourceItemDto> Kaynaklar { get; set; } = [];
    public int CompletedCount { get; set; }
    public int TotalCount { get; set; }
    public bool IsSnapshot { get; set; }
    public bool IsCompleted { get; set; }
    public string? ErrorMessage { get; set; }
    public string? WorkerMachineName { get; set; }
}

public sealed class MobilePriceSourceItemDto
{
    public string Kaynak { get; set; } = string.Empty;
    public string KaynakAdi { get; set; } = string.Empty;
    public string Durum { get; set; } = string.Empty;
    public decimal? Ptsf { get; set; }
    public string StokDurumu { get; set; } = string.Empty;
    public string? UrunAdi { get; set; }
    public string? UrunSayfaUrl { get; set; }
    public bool Veritabanindan { get; set; }
    public DateTimeOffset GuncellenmeTarihi { get; set; }
    public string? HataMesaji { get; set; }
    public List<MobileMarketplaceOfferDto>? PazaryeriIlanlari { get; set; }
}

public sealed class MobileMarketplaceOfferDto
{
    public string SaticiAdi { get; set; } = string.Empty;
    public decimal Fiyat { get; set; }
    public int? Stok { get; set; }
    /// <summary>Son kullanma tarihi, "yyyy-MM-dd".</summary>
    public string? Miad { get; set; }
    public string SaticiTipi { get; set; } = string.Empty;
}
