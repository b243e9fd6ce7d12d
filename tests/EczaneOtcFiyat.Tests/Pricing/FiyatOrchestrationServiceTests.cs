/*
 * Tests the price orchestration service against five fake sources. The streaming test checks four
 * things: one part arrives per source, only the last part is flagged complete, each source gets
 * the right status, and each query's outcome reaches the health service. A second test covers how
 * the display name is chosen from the found prices.
 */
using EczaneOtcFiyat.Api.Models;
using EczaneOtcFiyat.Api.Services.Common;
using EczaneOtcFiyat.Api.Services.Orchestration;
using EczaneOtcFiyat.Shared.ScraperHealth;
using Microsoft.Extensions.Logging.Abstractions;

namespace EczaneOtcFiyat.Tests.Pricing;

public sealed class FiyatOrchestrationServiceTests
{
    /// <summary>
    /// Fake source whose answer delegate runs on every GetFiyatAsync call. A case can therefore
    /// return a pending task or null, or throw from inside the call.
    /// </summary>
    private sealed class SahteKaynak(FiyatKaynak kaynak, bool kimlik, Func<Task<UrunFiyatModel?>> sonuc) : IDepoFiyatService
    {
        public FiyatKaynak Kaynak => kaynak;
        public bool HasConfiguredCredentials() => kimlik;
        public void ResetSession() { }
        public Task<UrunFiyatModel?> GetFiyatAsync(string barkod, CancellationToken cancellationToken = default) => sonuc();
    }

    [Fact]
    public async Task Streams_one_part_per_source_and_flags_the_last()
    {
        var store = new ScraperRuntimeConfigStore();
        var manifest = new ScraperConfigManifestDto();
        // SancakEcza is disabled in the manifest with a maintenance message. The expected
        // Devredisi status and "Bakımda." message come from this rule, not from the fake's
        // exception.
        manifest.Sources["SancakEcza"] = new ScraperSourceRuleDto { SourceKey = "SancakEcza", Enabled = false, MaintenanceMessage = "Bakımda." };
        store.Apply(manifest);
        var saglik = new KaynakSaglikServisi(store);
        var bulunan = new UrunFiyatModel { Barkod = "8690000001019", UrunAdi = "Ürün", Kaynak = FiyatKaynak.Capsule };
        // Capsule's answer stays pending until the test completes it. This makes Capsule's part
        // arrive last; if it were never completed, the Capsule query would never finish.
        var yavas = new TaskCompletionSource<UrunFiyatModel?>();
        // The five sources cover five outcomes: Capsule pending and then found, Farmazon not found
        // (null), Novadan without credentials, FarmaBorsa failing with HTTP 500, and SancakEcza
        // disabled by rule.
        var servis = new FiyatOrchestrationService(
        [
            new SahteKaynak(FiyatKaynak.Capsule, true, () => yavas.Task),
            new SahteKaynak(FiyatKaynak.Farmazon, true, () => Task.FromResult<UrunFiyatModel?>(null)),
            new SahteKaynak(FiyatKaynak.Novadan, false, () => throw new InvalidOperationException()),
            new SahteKaynak(FiyatKaynak.FarmaBorsa, true,
                () => throw new HttpRequestException("x", null, System.Net.HttpStatusCode.InternalServerError)),
            new SahteKaynak(FiyatKaynak.SancakEcza, true, () => throw new InvalidOperationException()),
        ], saglik, NullLogger<FiyatOrchestrationService>.Instance);

        var parcalar = new List<DepoFiyatParcasi>();
        await foreach (var p in servis.StreamKonsolideFiyatAsync("8690000001019"))
        {
            parcalar.Add(p);
            // By the fourth part the other four sources have reported, so releasing Capsule here
            // yields the fifth and final part.
            if (parcalar.Count == 4) yavas.SetResult(bulunan);
        }

        // Only the fifth part carries TumKaynaklarTamamlandi, which tells a reader the stream is
        // done.
        Assert.Equal([false, false, false, false, true], parcalar.Select(p => p.TumKaynaklarTamamlandi));
        Assert.Equal((FiyatKaynak.Capsule, DepoSorguDurumu.Bulundu), (parcalar[^1].Kaynak, parcalar[^1].Durum));
        Assert.Same(bulunan, parcalar[^1].Fiyat);
        var durum = parcalar.ToDictionary(p => p.Kaynak);
        Assert.Equal(DepoSorguDurumu.Bulunamadi, durum[FiyatKaynak.Farmazon].Durum);
        Assert.Equal(DepoSorguDurumu.KimlikBilgisiEksik, durum[FiyatKaynak.Novadan].Durum);
        Assert.Equal((DepoSorguDurumu.Devredisi, "Bakımda."), (durum[FiyatKaynak.SancakEcza].Durum, durum[FiyatKaynak.SancakEcza].HataMesaji));
        // The HTTP 500 is expected to become Hata with a user message that names the source and
        // the status code.
        Assert.Equal((DepoSorguDurumu.Hata, "Farmaborsa sunucusu şu anda geçici hata veriyor (HTTP 500)."),
            (durum[FiyatKaynak.FarmaBorsa].Durum, durum[FiyatKaynak.FarmaBorsa].HataMesaji));
        // Each query's outcome lands in the health service; sources not queried stay unknown.
        Assert.Equal(ScraperSourceStatus.Healthy, saglik.GetDurum(FiyatKaynak.Capsule).Status);
        // A null answer counts as a successful query, so Farmazon is expected to be Healthy even
        // though nothing was found.
        Assert.Equal(ScraperSourceStatus.Healthy, saglik.GetDurum(FiyatKaynak.Farmazon).Status);
        Assert.Equal(ScraperSourceStatus.Unavailable, saglik.GetDurum(FiyatKaynak.FarmaBorsa).Status);
        // Novadan lacks credentials, so no outcome is recorded and it stays Unknown.
        Assert.Equal(ScraperSourceStatus.Unknown, saglik.GetDurum(FiyatKaynak.Novadan).Status);
    }

    [Fact]
    public void Display_name_is_the_most_given_usable_name()
    {
        // The barcode itself is passed to the picker so it can be ruled out as a name. Ignoring
        // case, "Çinko 15 mg" appears twice against once for "Çinko Tablet", and the first
        // spelling is the one expected back.
        var fiyatlar = new[] { "8690000001019", "Çinko Tablet", "Çinko 15 mg", "çinko 15 mg" }
            .Select(ad => new UrunFiyatModel { UrunAdi = ad }).ToList();

        Assert.Equal("Çinko 15 mg", UrunGorunenAdSecici.PickFromFiyatlar(fiyatlar, "8690000001019"));
    }
}
