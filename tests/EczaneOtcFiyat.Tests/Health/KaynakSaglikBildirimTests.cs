/*
 * Tests the source-health notice component and the KaynakSaglikServisi behind it. Failures and
 * successes recorded on the service drive the outage banner. A config manifest posted to a central
 * server host supplies the info announcement and a source's maintenance state once
 * ScraperConfigSyncService has synced. The last test checks that a structure-change failure is
 * reported to the server, and that the server's summary comes back through a refresh.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Bunit;
using EczaneOtcFiyat.Api.Components;
using EczaneOtcFiyat.Api.Models;
using EczaneOtcFiyat.Api.Services.Common;
using EczaneOtcFiyat.Shared.ScraperHealth;
using EczaneOtcFiyat.Tests.Account;
using EczaneOtcFiyat.Tests.TestSupport;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace EczaneOtcFiyat.Tests.Health;

public class KaynakSaglikBildirimTests
{
    /// <summary>
    /// Polls every 50 ms for at most 200 tries, roughly ten seconds, then asserts once more, so a
    /// timeout fails as an assertion instead of passing silently.
    /// </summary>
    private static async Task Bekle(Func<Task<bool>> kosul)
    {
        for (var i = 0; i < 200 && !await kosul(); i++)
            await Task.Delay(50);
        Assert.True(await kosul());
    }

    [Fact]
    public void A_failing_source_shows_in_the_outage_banner_until_a_success_and_signed_out_nothing_is_sent()
    {
        // Every request is answered with 200 and recorded; since this FakeLicenseAuth is never
        // signed in, the final check proves that nothing was sent.
        var handler = new FakeHttpHandler(_ => new HttpResponseMessage(HttpStatusCode.OK));
        using var ctx = new BunitContext();
        ctx.Services.AddDesktopOn(() => handler, new FakeLicenseAuth());
        var cut = ctx.Render<KaynakSaglikBildirim>();
        var saglik = ctx.Services.GetRequiredService<KaynakSaglikServisi>();
        Assert.Empty(cut.FindAll(".ff-health-banner"));

        // A TerminalServerError with status 503 yields an outage title that names the source and
        // the HTTP code.
        saglik.KaydetHata(FiyatKaynak.Ecza1, ScraperErrorKind.TerminalServerError, null, 503);
        cut.WaitForAssertion(() => Assert.Equal("Ecza1 sunucusu şu anda geçici hata veriyor (HTTP 503).",
            cut.Find(".ff-health-outage .ff-health-title").TextContent.Trim()));
        cut.FindAll(".ff-health-outage button")[0].Click();

        // One recorded success on the same source clears its outage entry.
        saglik.KaydetBasari(FiyatKaynak.Ecza1, 80);
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".ff-health-outage")));
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task The_servers_announcement_shows_until_Anladim_and_its_maintenance_rule_marks_the_source()
    {
        await using var app = await CentralServerHost.StartAsync();
        // The manifest version 2.0.0 later shows as the rule version in the meta line, and its
        // announcement supplies the info title.
        var manifest = new ScraperConfigManifestDto
        {
            Version = "2.0.0",
            LatestAnnouncement = new() { Id = "d1", Version = "2.0.0", Title = "Capsule kuralı", Severity = ScraperAnnouncementSeverity.Info },
        };
        // Disabling Capsule with a maintenance message makes the client show that message as an
        // outage and mark the source's dot as an error.
        manifest.Sources["capsule"] = new() { SourceKey = "Capsule", Enabled = false, MaintenanceMessage = "Capsule bakımda." };
        var server = app.GetTestClient();
        // The post uses the operator bearer token; EnsureSuccessStatusCode fails the test if the
        // server refuses the config.
        server.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "operator");
        (await server.PostAsJsonAsync("api/scraper/config", manifest)).EnsureSuccessStatusCode();

        var auth = new FakeLicenseAuth();
        auth.SignIn(FakeLicenseAuth.Owner());
        await using var ctx = new BunitContext();
        ctx.Services.AddDesktopOn(app.GetTestServer().CreateHandler, auth);
        var cut = ctx.Render<KaynakSaglikBildirim>();
        // The component is rendered before the sync starts, so the synced announcement must reach
        // it through a re-render.
        ctx.Services.GetRequiredService<ScraperConfigSyncService>().Start();

        cut.WaitForAssertion(() =>
        {
            Assert.Equal("Capsule kuralı", cut.Find(".ff-health-info .ff-health-title").TextContent);
            Assert.Equal("Capsule bakımda.", cut.Find(".ff-health-outage .ff-health-title").TextContent.Trim());
        }, TimeSpan.FromSeconds(10));
        // Clicks go through InvokeAsync so they run on the renderer's dispatcher, since the sync
        // service updates the component from elsewhere.
        cut.InvokeAsync(() => cut.Find(".ff-health-info button").Click());
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".ff-health-info")));

        // The second outage button opens the per-source list, whose rows must match
        // ScraperSourceCatalog.All in the same order.
        cut.InvokeAsync(() => cut.FindAll(".ff-health-outage button")[1].Click());
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll(".ff-health-item")));
        var satirlar = cut.FindAll(".ff-health-item");
        Assert.Equal(ScraperSourceCatalog.All.Select(k => k.DisplayName), satirlar.Select(s => s.QuerySelector(".ff-health-item-name")!.TextContent));
        var capsule = satirlar.Single(s => s.TextContent.Contains("Capsule bakımda."));
        Assert.Contains("is-error", capsule.QuerySelector(".ff-health-dot")!.ClassName);
        Assert.Contains("Kural sürümü: v2.0.0", cut.Find(".ff-health-meta").TextContent);
    }

    [Fact]
    public async Task A_structure_change_refreshes_and_its_report_reaches_the_server()
    {
        await using var app = await CentralServerHost.StartAsync();
        var auth = new FakeLicenseAuth();
        auth.SignIn(FakeLicenseAuth.Owner());
        await using var sp = new ServiceCollection().AddDesktopOn(app.GetTestServer().CreateHandler, auth).BuildServiceProvider();
        var sync = sp.GetRequiredService<ScraperConfigSyncService>();
        var saglik = sp.GetRequiredService<KaynakSaglikServisi>();

        saglik.KaydetHata(FiyatKaynak.Farmazon, ScraperErrorKind.StructureChange, null);

        // Waits for the first sync to finish before forcing refreshes.
        await Bekle(() => Task.FromResult(sync.LastSyncedUtc is not null));
        // The server's summary counts the client's report, and without the local record shows its state.
        await Bekle(async () =>
        {
            // Each poll refreshes from the server until its 15-minute count of client failure
            // reports for Farmazon reaches 1, meaning the report from KaydetHata arrived.
            await sync.RefreshNowAsync();
            return saglik.GetDurum(FiyatKaynak.Farmazon).ClientFailureReportsLast15Min == 1;
        });
        saglik.SifirlaKaynak(FiyatKaynak.Farmazon);
        Assert.Equal(ScraperSourceStatus.StructureError, saglik.GetDurum(FiyatKaynak.Farmazon).Status);
    }
}
