/*
 * Keeps each barcode's price history: one entry per finished scan with the time, the product's
 * name and each source's price (its PSF, or a marketplace's cheapest listing), the last 30 per
 * barcode, in fiyat-gecmisi.json in the app-data folder. The price panel records its scans here,
 * and the daily favourite check compares a favourite's new lowest price with the last one kept.
 */
using EczaneOtcFiyat.Api.Models;

namespace EczaneOtcFiyat.Api.Desktop;

/// <summary>Bir taramada kaynakların verdiği fiyatlar.</summary>
public sealed record FiyatGecmisiKaydi(DateTime TarihUtc, string UrunAdi, Dictionary<FiyatKaynak, decimal> Fiyatlar)
{
    /// <summary>Sıfırdan büyük en düşük fiyat; yoksa null.</summary>
    public decimal? EnDusukPtsf => Fiyatlar.Values.Where(f => f > 0).DefaultIfEmpty().Min() is > 0 and var en ? en : null;
}

/// <summary>Barkod başına fiyat geçmişi.</summary>
public sealed class FiyatGecmisiService
{
    private const int BarkodBasinaKayit = 30;

    private readonly object _gate = new();
    private readonly string _path;
    private readonly Dictionary<string, List<FiyatGecmisiKaydi>> _gecmis;

    public FiyatGecmisiService(string? path = null)
    {
        _path = JsonDosya.Yol(path, "fiyat-gecmisi.json");
        _gecmis = JsonDosya.Oku<Dictionary<string, List<FiyatGecmisiKaydi>>>(_path, () => []);
    }

    public Task RecordAsync(string barkod, string urunAdi, List<UrunFiyatModel> fiyatlar)
    {
        var kayit = new FiyatGecmisiKaydi(DateTime.UtcNow, urunAdi, fiyatlar
            .Select(f => (f.Kaynak, Fiyat: KaynakFiyati(f)))
            .Where(x => x.Fiyat > 0)
            .GroupBy(x => x.Kaynak)
            .ToDictionary(g => g.Key, g => g.Min(x => x.Fiyat)));
        lock (_gate)
        {
            if (!_gecmis.TryGetValue(barkod, out var liste))
                _gecmis[barkod] = liste = [];
            liste.Add(kayit);
            if (liste.Count > BarkodBasinaKayit)
                liste.RemoveRange(0, liste.Count - BarkodBasinaKayit);
            JsonDosya.Yaz(_path, _gecmis);
        }

        return Task.CompletedTask;
    }

    /// <summary>The source's price; a marketplace gives no PSF, so its price is its cheapest listing.</summary>
    private static decimal KaynakFiyati(UrunFiyatModel fiyat) =>
        fiyat.Ptsf > 0 ? fiyat.Ptsf : fiyat.PazaryeriIlanlari?.Where(i => i.Fiyat > 0).Min(i => i.Fiyat) ?? 0m;

    /// <summary>Barkodun kayıtları, eskiden yeniye.</summary>
    public IReadOnlyList<FiyatGecmisiKaydi> Get(string barkod)
    {
        lock (_gate)
            return _gecmis.TryGetValue(barkod, out var liste) ? liste.ToList() : [];
    }
}
