/*
 * Runs one barcode's price scan over every registered IDepoFiyatService at once and streams one
 * DepoFiyatParcasi per source as it finishes: found, not found, sign-in missing, turned off by the
 * runtime rules, or failed with its message. The last part carries TumKaynaklarTamamlandi. Each
 * query's outcome is recorded in KaynakSaglikServisi; cancelling the caller's token ends the stream.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using EczaneOtcFiyat.Api.Models;
using EczaneOtcFiyat.Api.Services.Common;
using EczaneOtcFiyat.Catalog;
using EczaneOtcFiyat.Shared.ScraperHealth;

namespace EczaneOtcFiyat.Api.Services.Orchestration;

public interface IFiyatOrchestrationService
{
    IAsyncEnumerable<DepoFiyatParcasi> StreamKonsolideFiyatAsync(string barkod, CancellationToken cancellationToken = default);
}

public sealed class FiyatOrchestrationService(
    IEnumerable<IDepoFiyatService> servisler,
    KaynakSaglikServisi saglik,
    ILogger<FiyatOrchestrationService> logger) : IFiyatOrchestrationService
{
    public async IAsyncEnumerable<DepoFiyatParcasi> StreamKonsolideFiyatAsync(
        string barkod,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var gorevler = servisler.Select(s => KaynakSorgulaAsync(s, barkod, cancellationToken)).ToList();
        while (gorevler.Count > 0)
        {
            var biten = await Task.WhenAny(gorevler);
            gorevler.Remove(biten);
            var parca = await biten;
            yield return gorevler.Count == 0 ? parca with { TumKaynaklarTamamlandi = true } : parca;
        }
    }

    private async Task<DepoFiyatParcasi> KaynakSorgulaAsync(IDepoFiyatService servis, string barkod, CancellationToken ct)
    {
        var kaynak = servis.Kaynak;
        var ad = ScraperSourceCatalog.GetDisplayName(kaynak.ToString());
        if (!servis.HasConfiguredCredentials())
            return new DepoFiyatParcasi(kaynak, DepoSorguDurumu.KimlikBilgisiEksik, null,
                ad + " giriş bilgisi tanımlı değil. Depo Ayarları'ndan ekleyin.");

        // A rule that turns the source off wins over a query (the health service words it).
        var durum = saglik.GetDurum(kaynak);
        if (durum.ErrorKind == ScraperErrorKind.DisabledByConfig)
            return new DepoFiyatParcasi(kaynak, DepoSorguDurumu.Devredisi, null, durum.UserMessage);

        await Task.Yield();
        var sure = Stopwatch.StartNew();
        try
        {
            var fiyat = await servis.GetFiyatAsync(barkod, ct);
            saglik.KaydetBasari(kaynak, (int)sure.ElapsedMilliseconds);
            return new DepoFiyatParcasi(kaynak, fiyat is null ? DepoSorguDurumu.Bulunamadi : DepoSorguDurumu.Bulundu, fiyat, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            var hata = ScraperErrorClassifier.Classify(kaynak.ToString(), ex);
            logger.LogWarning(ex, "{Kaynak} fiyat sorgusu başarısız. Barkod: {Barkod}", kaynak, barkod);
            saglik.KaydetHata(kaynak, hata.HataTuru, hata.Message, hata.HttpDurumKodu, (int)sure.ElapsedMilliseconds);
            return new DepoFiyatParcasi(kaynak, DepoSorguDurumu.Hata, null, hata.Message);
        }
    }
}

/// <summary>Bir kaynağın tarama sonucu; akıştaki son parça TumKaynaklarTamamlandi taşır.</summary>
public sealed record DepoFiyatParcasi(
    FiyatKaynak Kaynak,
    DepoSorguDurumu Durum,
    UrunFiyatModel? Fiyat,
    string? HataMesaji)
{
    public bool TumKaynaklarTamamlandi { get; init; }
}

public enum DepoSorguDurumu
{
    Bulundu,
    Bulunamadi,
    KimlikBilgisiEksik,
    Devredisi,
    Hata,
}

/// <summary>Bir taramanın kaynak fiyatlarıyla birlikte özeti (geçmiş kayıtları için).</summary>
public sealed record KonsolideFiyatSonuc
{
    public string Barkod { get; init; } = string.Empty;
    public string UrunAdi { get; init; } = string.Empty;
    public bool Veritabanindan { get; init; }
    public DateTime SorguTarihi { get; init; }
    public List<UrunFiyatModel> KaynakFiyatlari { get; init; } = [];
}

public static class UrunGorunenAdSecici
{
    /// <summary>
    /// Kaynakların verdiği kullanılabilir adlardan en çok tekrarlananı (eşitlikte ilk geleni);
    /// hiçbiri yoksa null.
    /// </summary>
    public static string? PickFromFiyatlar(List<UrunFiyatModel> fiyatlar, string barkod) =>
        fiyatlar
            .Select(f => f.UrunAdi?.Trim())
            .Where(ad => ProductDisplayName.IsUsable(ad, barkod))
            .GroupBy(ad => ad!, StringComparer.CurrentCultureIgnoreCase)
            .OrderByDescending(g => g.Count())
            .Select(g => g.First())
            .FirstOrDefault();
}
