/*
 * Tests the Ecza1 depot service against an in-process Ecza1 site stub, which IAsyncLifetime starts
 * fresh for each test. Saglayici builds a provider with the given credentials. Araya lets a test
 * answer chosen site requests itself, and GirisSayisi counts logins. The tests cover a successful
 * scan, missing credentials, a refused login, an expired session, classified search failures and a
 * per-source timeout.
 */
using System.Net;
using EczaneOtcFiyat.Api.Models;
using EczaneOtcFiyat.Api.Services.Common;
using EczaneOtcFiyat.Api.Services.Orchestration;
using EczaneOtcFiyat.Api.Services.Pazaryeri;
using EczaneOtcFiyat.Shared.ScraperHealth;
using Microsoft.Extensions.DependencyInjection;

namespace EczaneOtcFiyat.Tests.Pricing;

public sealed class Ecza1DepoServiceTests : IAsyncLifetime
{
    private const string Barkod = "8690000001019";
    private Ecza1SiteHost _site = null!;

    public async Task InitializeAsync() => _site = await Ecza1SiteHost.BaslatAsync();
    public async Task DisposeAsync() => await _site.DisposeAsync();

    /// <summary>
    /// Each scan gets its own scope and collects every part the orchestration streams, so a test
    /// can assert how many parts came.
    /// </summary>
    private static async Task<List<DepoFiyatParcasi>> TaraAsync(IServiceProvider sp, string barkod)
    {
        using var scope = sp.CreateScope();
        var parcalar = new List<DepoFiyatParcasi>();
        await foreach (var p in scope.ServiceProvider.GetRequiredService<IFiyatOrchestrationService>().StreamKonsolideFiyatAsync(barkod))
            parcalar.Add(p);
        return parcalar;
    }

    [Fact]
    public async Task Scan_returns_the_sites_product_and_listings()
    {
        using var sp = _site.Saglayici("gln", "sifre");

        // A single part comes back, and it is also the final one for all sources.
        var parca = Assert.Single(await TaraAsync(sp, Barkod));

        Assert.True(parca.TumKaynaklarTamamlandi);
        Assert.Equal((FiyatKaynak.Ecza1, DepoSorguDurumu.Bulundu), (parca.Kaynak, parca.Durum));
        var fiyat = parca.Fiyat!;
        Assert.Equal("C Vitamini 1000 mg 30 Efervesan Tablet", fiyat.UrunAdi);
        Assert.Equal("http://localhost/Shop/SiteProductListUserProducts?id=4101", fiyat.UrunSayfaUrl);
        Assert.Equal(StokDurumu.Var, fiyat.StokDurumu);
        // The zero-stock listing is dropped; the rest come cheapest first.
        Assert.Collection(fiyat.PazaryeriIlanlari!,
            i => Assert.Equal(("merkezdepo", PazaryeriSaticiTipi.Depo, 138.90m, 250, new DateTime(2028, 1, 15), (string?)null),
                (i.SaticiAdi, i.SaticiTipi, i.Fiyat!.Value, i.StokAdedi!.Value, i.Miad!.Value, i.Ek)),
            i => Assert.Equal(("Yıldız Eczanesi", PazaryeriSaticiTipi.Eczane, 142.50m, "5+1 MF"),
                (i.SaticiAdi, i.SaticiTipi, i.Fiyat!.Value, i.Ek)));
        // A successful scan leaves the Ecza1 health entry Healthy.
        Assert.Equal(ScraperSourceStatus.Healthy, sp.GetRequiredService<KaynakSaglikServisi>().GetDurum(FiyatKaynak.Ecza1).Status);
    }

    [Fact]
    public async Task Scan_without_credentials_reports_them_missing()
    {
        using var sp = _site.Saglayici(null, null);

        var parca = Assert.Single(await TaraAsync(sp, Barkod));

        Assert.Equal(DepoSorguDurumu.KimlikBilgisiEksik, parca.Durum);
        Assert.True(parca.TumKaynaklarTamamlandi);
        // Without credentials the site is never logged into.
        Assert.Equal(0, _site.GirisSayisi);
    }

    [Fact]
    public async Task Refused_login_is_reported_and_bans_further_logins()
    {
        using var sp = _site.Saglayici("gln", "yanlis");

        var parca = Assert.Single(await TaraAsync(sp, Barkod));
        // After the refusal, a direct second call fails as Disabled without another login; the
        // login count stays at one.
        var ikinci = await Assert.ThrowsAsync<DepoGeciciHataException>(
            () => sp.GetRequiredService<Ecza1DepoService>().GetFiyatAsync(Barkod));

        Assert.Equal(DepoSorguDurumu.Hata, parca.Durum);
        Assert.Contains("reddedildi", parca.HataMesaji);
        Assert.Equal(ScraperErrorKind.Disabled, ikinci.HataTuru);
        Assert.Equal(1, _site.GirisSayisi);
    }

    [Fact]
    public async Task Expired_session_logs_in_again_and_retries()
    {
        using var sp = _site.Saglayici("gln", "sifre");
        var servis = sp.GetRequiredService<Ecza1DepoService>();
        // Logs in first, so the first search runs with an existing session.
        await servis.EnsureAuthenticatedAsync();
        var dustu = false;
        // Only the first product-list request is redirected to the login page: the assignment
        // inside the condition sets dustu, so later requests get null and reach the site. The
        // service then logs in again and retries, making two logins in all.
        _site.Araya = r => r.RequestUri!.AbsolutePath == "/Product/GetProductList" && !dustu && (dustu = true)
            ? new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri("/Home/Login", UriKind.Relative) } }
            : null;

        var fiyat = await servis.GetFiyatAsync(Barkod);

        Assert.Equal("C Vitamini 1000 mg 30 Efervesan Tablet", fiyat!.UrunAdi);
        Assert.Equal(2, _site.GirisSayisi);
    }

    [Theory]
    [InlineData(429, "", ScraperErrorKind.RateLimited)]
    [InlineData(503, "", ScraperErrorKind.TerminalServerError)]
    [InlineData(200, "{\"Data\": [", ScraperErrorKind.StructureChange)]
    public async Task Search_failures_are_classified(int durum, string govde, ScraperErrorKind beklenen)
    {
        using var sp = _site.Saglayici("gln", "sifre");
        var servis = sp.GetRequiredService<Ecza1DepoService>();
        var arama = 0;
        // Every product-list request gets the test's status and body plus a 30-second Retry-After,
        // and is counted. Other paths pass through to the site.
        _site.Araya = r =>
        {
            if (r.RequestUri!.AbsolutePath != "/Product/GetProductList") return null;
            arama++;
            var y = new HttpResponseMessage((HttpStatusCode)durum) { Content = new StringContent(govde, null, "application/json") };
            y.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(30));
            return y;
        };

        var hata = await Assert.ThrowsAsync<DepoGeciciHataException>(() => servis.GetFiyatAsync(Barkod));
        var tekrar = await Assert.ThrowsAsync<DepoGeciciHataException>(() => servis.GetFiyatAsync(Barkod));

        Assert.Equal(beklenen, hata.HataTuru);
        // Only the rate limit holds back the next request; other failures are retried.
        Assert.Equal(beklenen == ScraperErrorKind.RateLimited ? 1 : 2, arama);
        // The second call reports the same kind; in the rate-limit case it does so without
        // reaching the site.
        Assert.Equal(beklenen, tekrar.HataTuru);
    }

    [Fact]
    public async Task A_search_past_the_sources_timeout_is_a_timeout_error()
    {
        using var sp = _site.Saglayici("gln", "sifre");
        var manifest = new ScraperConfigManifestDto();
        // The manifest sets Ecza1's timeout to one second, while the intercepted search blocks for
        // 1.5 seconds, so the search runs past the limit.
        manifest.Sources["Ecza1"] = new ScraperSourceRuleDto { SourceKey = "Ecza1", TimeoutSecondsOverride = 1 };
        sp.GetRequiredService<ScraperRuntimeConfigStore>().Apply(manifest);
        _site.Araya = r =>
        {
            if (r.RequestUri!.AbsolutePath == "/Product/GetProductList") Thread.Sleep(1500);
            return null;
        };

        var hata = await Assert.ThrowsAsync<DepoGeciciHataException>(() => sp.GetRequiredService<Ecza1DepoService>().GetFiyatAsync(Barkod));

        Assert.Equal(ScraperErrorKind.Timeout, hata.HataTuru);
    }
}
