/*
 * Drives the first-run depot setup wizard against a central server host. A signed-in owner is
 * registered, and the desktop services are wired to that server's in-memory handler, with a
 * credential cache in a temp folder that belongs to one test instance. One test fills in the Ecza1
 * step, checks that the credentials reach the account on the server, and then checks that the
 * Ecza1 depot service signs in and prices a barcode with them. The other test checks that skipping
 * keeps the wizard closed, even after a credential sync re-renders it.
 */
using System.Net.Http.Json;
using Bunit;
using EczaneOtcFiyat.Api.Components;
using EczaneOtcFiyat.Api.Configuration;
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Services.Pazaryeri;
using EczaneOtcFiyat.Shared.Auth;
using EczaneOtcFiyat.Tests.Account;
using EczaneOtcFiyat.Tests.Pricing;
using EczaneOtcFiyat.Tests.TestSupport;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace EczaneOtcFiyat.Tests.Depots;

public sealed class KurulumSihirbaziTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own temp folder, so the cache and settings files of different
    /// tests never collide; DisposeAsync deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly FakeLicenseAuth _auth = new();
    private readonly BunitContext _ctx = new();
    private WebApplication _app = null!;

    public async Task InitializeAsync()
    {
        _app = await CentralServerHost.StartAsync();
        _auth.SignIn(FakeLicenseAuth.Owner("sihirbaz"));
        // AddDesktopOn takes the started server's handler factory, so the desktop services call
        // that server in memory; registrations must precede Baslat, whose first GetRequiredService
        // builds the provider.
        _ctx.Services.AddDesktopOn(_app.GetTestServer().CreateHandler, _auth);
        _ctx.Services.AddSingleton<IDepotCredentialCache>(new DepotCredentialCache(Path.Combine(_dir, "onbellek.bin")));
    }

    public async Task DisposeAsync()
    {
        // The context is disposed before the app, so desktop services shut down while the server
        // they call still exists.
        await _ctx.DisposeAsync();
        await _app.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    private IRenderedComponent<KurulumSihirbaziHost> Baslat()
    {
        // The settings path must be set before StartBackgroundServices, so the started services
        // read and write only inside the temp folder.
        _ctx.Services.GetRequiredService<DepotCredentialService>().LocalSettingsPath = Path.Combine(_dir, "depo-ayarlari.json");
        DesktopAppBootstrap.StartBackgroundServices(_ctx.Services);
        var cut = _ctx.Render<KurulumSihirbaziHost>();
        // The wizard opens asynchronously; up to 15 seconds are allowed for its active step to
        // become the depot step.
        cut.WaitForAssertion(() => Assert.Contains("Ana Ecza Depoları", cut.Find(".ff-wizard-step.is-active").TextContent), TimeSpan.FromSeconds(15));
        return cut;
    }

    /// <summary>Finds and acts in one dispatcher turn, since sync events re-render the wizard meanwhile.</summary>
    private static Task Tikla(IRenderedComponent<KurulumSihirbaziHost> cut, string metin) =>
        cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent.Contains(metin)).Click());

    [Fact]
    public async Task The_wizard_saves_to_the_account_and_Ecza1_then_signs_in_with_those_values()
    {
        await using var site = await Ecza1SiteHost.BaslatAsync();
        // Routes the Ecza1 HTTP client to the test site, and the configured BaseUrl is the address
        // its requests use.
        site.Ecza1Istemcisi(_ctx.Services);
        _ctx.Services.Configure<DepoAyarlari>(o => o.Ecza1.BaseUrl = "http://localhost");
        var cut = Baslat();

        await Tikla(cut, "Pazaryerlerine Geç");
        await cut.InvokeAsync(() => cut.Find("#wiz-ecza1-user").Input("gln"));
        await cut.InvokeAsync(() => cut.Find("#wiz-ecza1-pass").Input("sifre"));
        await Tikla(cut, "Kaydet ve Tamamla");

        // The done page counting one depot confirms that the save finished before the server is
        // queried.
        cut.WaitForAssertion(() => Assert.Equal("1 depo / pazaryeri", cut.Find(".ff-wizard-done-desc strong").TextContent), TimeSpan.FromSeconds(15));
        var http = _app.GetTestServer().CreateClient();
        // The bearer token matches the owner signed in during InitializeAsync, so the listed
        // depots are that account's.
        http.DefaultRequestHeaders.Authorization = new("Bearer", "sihirbaz");
        var kayit = Assert.Single((await http.GetFromJsonAsync<DepotCredentialListDto>("api/account/depots"))!.Items);
        Assert.Equal(("Ecza1", "gln", "sifre"), (kayit.DepotKey, kayit.Username, kayit.Password));

        // SyncNowAsync pulls the saved account credentials into the local services, so after it
        // the Ecza1 service reports configured credentials.
        await _ctx.Services.GetRequiredService<DepotCredentialService>().SyncNowAsync();
        var ecza1 = _ctx.Services.GetRequiredService<Ecza1DepoService>();
        // Drops the minimum gap between requests, so the price lookup is not delayed.
        ecza1.MinIstekAraligiTest = TimeSpan.Zero;
        Assert.True(ecza1.HasConfiguredCredentials());
        Assert.Equal("C Vitamini 1000 mg 30 Efervesan Tablet", (await ecza1.GetFiyatAsync("8690000001019"))!.UrunAdi);
        // At least one login reached the site, showing that the lookup used the wizard's values.
        Assert.True(site.GirisSayisi >= 1);
    }

    [Fact]
    public async Task Skipping_keeps_the_wizard_closed_for_that_account()
    {
        var cut = Baslat();

        await Tikla(cut, "Şimdilik Atla");
        Assert.Empty(cut.FindAll(".ff-wizard-dialog"));

        // The sync forces a re-render; waiting for the render count to rise makes the check below
        // run on the post-sync markup, so it shows the skip holds for the account.
        var renders = cut.RenderCount;
        await _ctx.Services.GetRequiredService<DepotCredentialService>().SyncNowAsync();
        cut.WaitForState(() => cut.RenderCount > renders);
        Assert.Empty(cut.FindAll(".ff-wizard-dialog"));
    }
}
