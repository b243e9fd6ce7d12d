/*
 * Keeps the search history that the history menu lists: one row per barcode and category (scanned
 * or picked from a name search) with the product's name, the last search time and the number of
 * searches, newest first, at most 200 rows, in arama-gecmisi.json in the app-data folder (the
 * shared WorkspaceHistoryItemDto shape). The price panel records each finished scan here. Changed
 * is raised outside the lock after each write.
 */
using EczaneOtcFiyat.Api.Models;
using EczaneOtcFiyat.Api.Services.Orchestration;
using EczaneOtcFiyat.Shared.Workspace;

namespace EczaneOtcFiyat.Api.Desktop;

/// <summary>Arama geçmişi (barkod ve isim aramaları).</summary>
public sealed class AramaKayitService
{
    private const int EnFazlaKayit = 200;

    private readonly object _gate = new();
    private readonly string _path;
    private List<WorkspaceHistoryItemDto> _kayitlar;

    public AramaKayitService(string? path = null)
    {
        _path = JsonDosya.Yol(path, "arama-gecmisi.json");
        _kayitlar = JsonDosya.Oku<List<WorkspaceHistoryItemDto>>(_path, () => []);
    }

    public event Action? Changed;

    /// <summary>Kayıtlar, en yeni önce.</summary>
    public IReadOnlyList<WorkspaceHistoryItemDto> GetAll() { lock (_gate) return _kayitlar.ToList(); }

    /// <summary>
    /// Bir depo taramasını geçmişe yazar. <paramref name="sorgu"/>, isim aramasında yazılan metindir;
    /// ürün adı yoksa satırın önceki adı, o da yoksa bu metin, o da yoksa barkod yazılır.
    /// </summary>
    public Task KaydetDepoAsync(KonsolideFiyatSonuc sonuc, Dictionary<FiyatKaynak, DepoSorguDurumu> durumlar,
        string? sorgu, AramaKayitKategori kategori)
    {
        var kategoriAdi = kategori == AramaKayitKategori.Isim ? WorkspaceHistoryKategori.Isim : WorkspaceHistoryKategori.Barkod;
        lock (_gate)
        {
            var onceki = _kayitlar.FirstOrDefault(k => k.Barkod == sonuc.Barkod && k.Kategori == kategoriAdi);
            _kayitlar.Remove(onceki!);
            _kayitlar.Insert(0, new WorkspaceHistoryItemDto
            {
                Barkod = sonuc.Barkod,
                UrunAdi = !string.IsNullOrWhiteSpace(sonuc.UrunAdi) ? sonuc.UrunAdi
                    : onceki?.UrunAdi is { Length: > 0 } eski ? eski
                    : sorgu ?? sonuc.Barkod,
                Kategori = kategoriAdi,
                SearchedAtUtc = sonuc.SorguTarihi,
                SearchCount = (onceki?.SearchCount ?? 0) + 1,
            });
            if (_kayitlar.Count > EnFazlaKayit)
                _kayitlar.RemoveRange(EnFazlaKayit, _kayitlar.Count - EnFazlaKayit);
            JsonDosya.Yaz(_path, _kayitlar);
        }

        Changed?.Invoke();
        return Task.CompletedTask;
    }
}
