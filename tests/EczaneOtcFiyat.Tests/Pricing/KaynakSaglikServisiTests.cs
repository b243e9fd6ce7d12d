/*
 * Tests the source health service. It covers how a failure kind maps to a status and a default
 * user message, how a success resets the failure streak and is reported through telemetry, and how
 * a config rule and a server summary feed the status read back.
 */
using EczaneOtcFiyat.Api.Models;
using EczaneOtcFiyat.Api.Services.Common;
using EczaneOtcFiyat.Shared.ScraperHealth;

namespace EczaneOtcFiyat.Tests.Pricing;

public sealed class KaynakSaglikServisiTests
{
    /// <summary>
    /// Each row gives the error kind, an optional HTTP code, the expected status and default
    /// message, and whether the source should count as problematic. AuthExpired is the one case
    /// expected not to count.
    /// </summary>
    [Theory]
    [InlineData(ScraperErrorKind.TerminalServerError, 503, ScraperSourceStatus.Unavailable, "Ecza1 sunucusu şu anda geçici hata veriyor (HTTP 503).", true)]
    [InlineData(ScraperErrorKind.StructureChange, null, ScraperSourceStatus.StructureError, "Ecza1 web sitesinde yapı değişikliği algılandı. Otomatik güncelleme kontrol ediliyor.", true)]
    [InlineData(ScraperErrorKind.AuthExpired, null, ScraperSourceStatus.AuthExpired, "Ecza1 oturumu açılamadı. Depo Ayarları'ndaki giriş bilgilerini kontrol edin.", false)]
    [InlineData(ScraperErrorKind.RateLimited, 429, ScraperSourceStatus.Degraded, "Ecza1 istekleri geçici olarak sınırladı. Kısa süre sonra tekrar deneyin.", true)]
    public void A_failure_maps_to_its_status_and_default_message(ScraperErrorKind tur, int? kod, ScraperSourceStatus beklenen, string mesaj, bool sorunlu)
    {
        // An empty config store means no rule affects the recorded status.
        var saglik = new KaynakSaglikServisi(new ScraperRuntimeConfigStore());

        // With a null message the default text is expected, and it embeds the HTTP code when one
        // is given.
        saglik.KaydetHata(FiyatKaynak.Ecza1, tur, null, kod);

        var durum = saglik.GetDurum(FiyatKaynak.Ecza1);
        Assert.Equal((beklenen, mesaj, 1), (durum.Status, durum.UserMessage, durum.ConsecutiveFailures));
        // SorunluKaynaklar filters the sources it is given, so a count of 1 means Ecza1 was judged
        // problematic.
        Assert.Equal(sorunlu, saglik.SorunluKaynaklar([FiyatKaynak.Ecza1]).Count == 1);
    }

    [Fact]
    public void Recovery_is_reported_and_resets_the_streak()
    {
        var saglik = new KaynakSaglikServisi(new ScraperRuntimeConfigStore());
        var raporlar = new List<ClientScraperHealthReportDto>();
        // Every report the service emits is collected so the test can check which outcomes were
        // sent.
        saglik.TelemetryReady += raporlar.Add;

        // Two timeouts followed by a success at 120 ms: only the first timeout and the recovery
        // are expected to be reported.
        saglik.KaydetHata(FiyatKaynak.Capsule, ScraperErrorKind.Timeout, null);
        saglik.KaydetHata(FiyatKaynak.Capsule, ScraperErrorKind.Timeout, null);
        saglik.KaydetBasari(FiyatKaynak.Capsule, 120);

        // The second timeout falls inside the two-minute gap; the recovery is forced through.
        Assert.Equal([false, true], raporlar.Select(r => r.Success));
        // The first report carries the streak as it stood then, one failure.
        Assert.Equal("consec:1", raporlar[0].DiagnosticCode);
        var durum = saglik.GetDurum(FiyatKaynak.Capsule);
        // The success clears the streak to 0, marks the source Healthy and keeps the 120 ms
        // latency.
        Assert.Equal((ScraperSourceStatus.Healthy, 0, 120), (durum.Status, durum.ConsecutiveFailures, durum.LatencyMs));
    }

    [Fact]
    public void A_disabled_rule_wins_and_the_server_summary_fills_in()
    {
        var store = new ScraperRuntimeConfigStore();
        var saglik = new KaynakSaglikServisi(store);
        // Novadan succeeds before the rule disabling it is applied. The later rule is still
        // expected to win when the status is read.
        saglik.KaydetBasari(FiyatKaynak.Novadan, 50);
        // The server summary uses the lowercase key "farmazon", and it is expected to match
        // FiyatKaynak.Farmazon.
        saglik.UygulaSunucuDurumu(new GlobalSourceHealthResponse
        {
            Sources = [new SourceHealthSnapshotDto { SourceKey = "farmazon", Status = ScraperSourceStatus.Degraded, UserMessage = "Yavaş" }],
        });
        var manifest = new ScraperConfigManifestDto();
        manifest.Sources["Novadan"] = new ScraperSourceRuleDto { SourceKey = "Novadan", Enabled = false };
        store.Apply(manifest);

        var novadan = saglik.GetDurum(FiyatKaynak.Novadan);
        Assert.Equal((ScraperSourceStatus.Maintenance, ScraperErrorKind.DisabledByConfig, "Novadan şu anda geçici bakım nedeniyle devre dışı."),
            (novadan.Status, novadan.ErrorKind, novadan.UserMessage));
        Assert.Equal((ScraperSourceStatus.Degraded, "Yavaş"),
            (saglik.GetDurum(FiyatKaynak.Farmazon).Status, saglik.GetDurum(FiyatKaynak.Farmazon).UserMessage));
        // Capsule had nothing recorded locally or from the server, so it stays Unknown.
        Assert.Equal(ScraperSourceStatus.Unknown, saglik.GetDurum(FiyatKaynak.Capsule).Status);
    }
}
