/*
 * Tests the main layout, the settings pages and the permission gate component with bUnit. The
 * class is the bUnit context; its constructor registers the services these components need
 * directly. File-backed services write to a temp folder, which is deleted after the context is
 * disposed. Theme tests wrap themselves in a ThemeFileGuard.
 */
using Bunit;
using Bunit.TestDoubles;
using EczaneOtcFiyat.Api.Components;
using EczaneOtcFiyat.Api.Components.Layout;
using EczaneOtcFiyat.Api.Components.Pages;
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Services.Auth;
using EczaneOtcFiyat.Tests.Shell;
using EczaneOtcFiyat.Api.Services.Catalog;
using EczaneOtcFiyat.Tests.TestSupport;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace EczaneOtcFiyat.Tests.Pages;

/// <summary>
/// xUnit never runs tests of the same named collection in parallel with each other.
/// </summary>
[Collection("app-theme.json")]
public class SettingsPagesTests : BunitContext
{
    private readonly FakeLicenseAuth _auth = new();
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public SettingsPagesTests()
    {
        Services.AddSingleton<ILicenseAuthService>(_auth);
        Services.AddSingleton<UserAccessService>();
        Services.AddSingleton<AppThemeService>();
        Services.AddSingleton<IDesktopQuickAccessService, DesktopQuickAccessService>();
        Services.AddSingleton<GecmisMenuService>();
        Services.AddSingleton<IssueReportUiService>();
        Services.AddSingleton<IEczaneOtomasyonFiyatService>(new EczaneOtomasyonFiyatService(Path.Combine(_dir, "otomasyon.json")));
        Services.AddSingleton(new AramaKayitService(Path.Combine(_dir, "arama-gecmisi.json")));
        Services.AddSingleton<UrunSonucTahtaService>();
        Services.AddHttpClient();
        Services.AddSingleton<ICatalogSearchClient, CatalogSearchClient>();
    }

    /// <summary>
    /// The base context is disposed first, then the folder its services wrote into is removed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void Main_layout_goes_where_the_window_asks_and_its_header_opens_history_and_issue_report()
    {
        // The two child components are stubbed, so the layout renders without their dependencies.
        ComponentFactories.AddStub<KaynakSaglikBildirim>();
        ComponentFactories.AddStub<KurulumSihirbaziHost>();
        var cut = Render<MainLayout>(p => p.Add(x => x.Body, "<p>sayfa</p>"));

        // A navigation asked for through the quick access service must move the NavigationManager
        // to that path.
        Services.GetRequiredService<IDesktopQuickAccessService>().RequestNavigate("/ayarlar/hakkinda");
        cut.WaitForAssertion(() => Assert.EndsWith("/ayarlar/hakkinda", Services.GetRequiredService<NavigationManager>().Uri));

        // Both header buttons are clicked in turn; the history menu is still open afterwards, and
        // the issue report dialog shows too.
        cut.FindAll("button").Single(b => b.TextContent == "Geçmiş").Click();
        cut.FindAll("button").Single(b => b.TextContent == "Hata Bildir").Click();
        Assert.True(Services.GetRequiredService<GecmisMenuService>().IsOpen);
        cut.WaitForAssertion(() => Assert.Contains("Henüz arama yapılmadı.", cut.Find(".gecmis-menu").TextContent));
        cut.WaitForAssertion(() => Assert.Contains("Katalog hatası bildir", cut.Find("#issue-report-title").TextContent));
    }

    [Fact]
    public void Main_layout_puts_the_chosen_theme_on_the_shell()
    {
        using var guard = new ThemeFileGuard();
        ComponentFactories.AddStub<KaynakSaglikBildirim>();
        ComponentFactories.AddStub<KurulumSihirbaziHost>();
        var cut = Render<MainLayout>(p => p.Add(x => x.Body, "<p>sayfa</p>"));
        var theme = Services.GetRequiredService<AppThemeService>();

        // The "ocean" accent puts "--accent: #0EA5E9;" into the shell's inline style, and the mode
        // becomes a theme-light or theme-dark class.
        theme.SetMode("light");
        theme.SetAccent("ocean");
        cut.WaitForAssertion(() =>
        {
            Assert.Contains("theme-light", cut.Find(".app-shell").ClassName);
            Assert.Contains("--accent: #0EA5E9;", cut.Find(".app-shell").GetAttribute("style"));
        });

        theme.SetMode("dark");
        cut.WaitForAssertion(() => Assert.Contains("theme-dark", cut.Find(".app-shell").ClassName));
    }

    [Fact]
    public void Settings_root_replaces_itself_with_the_first_page_the_user_may_open()
    {
        Render<AyarlarIndex>();

        // Rendering the settings root makes exactly one navigation, to the first settings path the
        // user may open. It replaces the history entry, so Back does not return to the root.
        var nav = (BunitNavigationManager)Services.GetRequiredService<NavigationManager>();
        Assert.EndsWith(Services.GetRequiredService<UserAccessService>().FirstSettingsPath, nav.Uri);
        Assert.True(nav.History.Single().Options.ReplaceHistoryEntry);
    }

    [Fact]
    public void Theme_page_marks_the_choice_the_service_reports_after_a_click()
    {
        using var guard = new ThemeFileGuard();
        var cut = Render<DepoKartGorunum>();

        // The second mode card and the second accent card are "light" and "ocean", as the service
        // state asserted next shows.
        cut.FindAll(".ff-mode-card")[1].Click();
        cut.FindAll(".ff-accent-card")[1].Click();

        var theme = Services.GetRequiredService<AppThemeService>();
        Assert.Equal(("light", "ocean"), (theme.Current.Mode, theme.Current.Accent));
        cut.WaitForAssertion(() =>
        {
            Assert.Contains("is-selected", cut.FindAll(".ff-mode-card")[1].ClassName);
            Assert.Contains("is-selected", cut.FindAll(".ff-accent-card")[1].ClassName);
            Assert.DoesNotContain("is-selected", cut.FindAll(".ff-mode-card")[0].ClassName);
        });
    }

    [Fact]
    public void Automation_page_lists_the_supported_types_and_keeps_the_one_chosen()
    {
        var cut = Render<AyarlarOtomasyon>();
        var radios = cut.FindAll("input[type=radio]");
        Assert.Equal(3, radios.Count);

        // The second of the three radios selects Botanik, and the choice is kept in the automation
        // price service.
        radios[1].Change(true);

        Assert.Equal(EczaneOtomasyonTipi.Botanik, Services.GetRequiredService<IEczaneOtomasyonFiyatService>().SeciliTip);
        Assert.Contains("Şu an: <strong>Botanik</strong>", cut.Markup);
    }

    [Fact]
    public void About_page_shows_the_version()
    {
        var cut = Render<AyarlarHakkinda>();

        // The version pill must show three dot-separated numbers after "Sürüm".
        Assert.Matches(@"Sürüm \d+\.\d+\.\d+", cut.Find(".ff-version-pill").TextContent);
    }

    [Fact]
    public void Settings_layout_links_every_settings_page_around_the_body()
    {
        var cut = Render<SettingsLayout>(p => p.Add(x => x.Body, "<p id=\"govde\">sayfa</p>"));

        // The links must match AyarSayfalari in the same order, with each href the page path
        // without its leading slash.
        Assert.Equal(UserAccessService.AyarSayfalari.Select(s => s.Path.TrimStart('/')),
            cut.FindAll(".settings-nav a").Select(a => a.GetAttribute("href")));
        Assert.NotNull(cut.Find("#govde"));
    }

    [Fact]
    public void Gate_shows_the_explanation_without_the_permission_and_the_content_once_granted()
    {
        // Asks for the "orders.view" permission; nobody is signed in yet, so only the explanation
        // renders.
        var cut = Render<YetkiBekcisi>(p => p
            .Add(x => x.Izin, "orders.view")
            .Add(x => x.Aciklama, "Siparişleri görme izniniz yok.")
            .AddChildContent("<p id=\"icerik\">siparişler</p>"));

        Assert.Contains("Siparişleri görme izniniz yok.", cut.Find(".yetki-yok").TextContent);
        Assert.Empty(cut.FindAll("#icerik"));

        _auth.SignIn(FakeLicenseAuth.Owner());

        // After sign-in the gate shows its child content without another Render call;
        // WaitForAssertion allows for the re-render.
        cut.WaitForAssertion(() => Assert.NotNull(cut.Find("#icerik")));
    }
}
