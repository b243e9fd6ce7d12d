/*
 * Renders the home page and its parts against the desktop registrations, a central server host and
 * an Ecza1 site host. Every file-backed service writes into a temp folder owned by the test
 * instance. Tests scan barcodes through Okut, type names for catalogue suggestions, drive the
 * result board, follow deep links and send an issue report. They then check both the markup and
 * the services: board, price history, search log, favourites and local catalogue. Sign-in is
 * switched on mid-test through the shared FakeLicenseAuth, so several tests first see the
 * signed-out behaviour and then the signed-in one.
 */
using System.Net;
using Bunit;
using EczaneOtcFiyat.Api.Components;
using EczaneOtcFiyat.Api.Components.Pages;
using EczaneOtcFiyat.Api.Configuration;
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Desktop.FiyatKoprusu;
using EczaneOtcFiyat.Api.Models;
using EczaneOtcFiyat.Api.Services.Auth;
using EczaneOtcFiyat.Api.Services.Catalog;
using EczaneOtcFiyat.Api.Services.Pazaryeri;
using EczaneOtcFiyat.Shared.Workspace;
using EczaneOtcFiyat.Tests.Account;
using EczaneOtcFiyat.Tests.Pricing;
using EczaneOtcFiyat.Tests.TestSupport;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace EczaneOtcFiyat.Tests.Home;

/// <summary>The home screen on the program's registrations, the central stand-in and the Ecza1 stand-in.</summary>
public sealed class HomeTests : BunitContext, IAsyncLifetime
{
    /// <summary>
    /// Barcode for which these tests expect the Ecza1 site to return the C Vitamini product at
    /// 138.90.
    /// </summary>
    private const string Barkod = "8690000001019";
    private readonly FakeLicenseAuth _auth = new();
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private WebApplication _merkez = null!;
    private Ecza1SiteHost _ecza1 = null!;

    private string Yol(string ad) => Path.Combine(_dir, ad);
    /// <summary>
    /// Resolves from the bUnit provider; the first resolution builds it, so all registrations
    /// belong in InitializeAsync.
    /// </summary>
    private T Al<T>() where T : notnull => Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        _merkez = await CentralServerHost.StartAsync();
        _ecza1 = await Ecza1SiteHost.BaslatAsync();
        Services.AddDesktopOn(_merkez.GetTestServer().CreateHandler, _auth);
        // Credentials come straight from configuration, so the Ecza1 depot service can sign in at
        // the localhost address with gln and sifre.
        Services.Configure<DepoAyarlari>(d => (d.Ecza1.BaseUrl, d.Ecza1.Username, d.Ecza1.Password) = ("http://localhost", "gln", "sifre"));
        // The named client used by Ecza1DepoService sends its requests to the site host's handler.
        Services.AddHttpClient(nameof(Ecza1DepoService)).ConfigurePrimaryHttpMessageHandler(_ecza1.Isleyici);
        Services.AddSingleton<IDesktopQuickAccessService, NullDesktopQuickAccessService>();
        Services.AddSingleton(new AramaKayitService(Yol("arama.json")));
        Services.AddSingleton(new FiyatGecmisiService(Yol("fiyat.json")));
        Services.AddSingleton(new FavoriUrunlerService(Yol("favori.json")));
        Services.AddSingleton(new TevziUrunlerService(Yol("tevzi.json")));
        // ActivatorUtilities fills the remaining constructor parameters from the container and
        // takes the file path as the extra argument.
        Services.AddSingleton(sp => ActivatorUtilities.CreateInstance<LocalCatalogService>(sp, Yol("katalog.gz")));
        Services.AddSingleton(sp => ActivatorUtilities.CreateInstance<FavoriFiyatIzlemeService>(sp, Yol("izleme.json")));
        // Loose mode makes unplanned JS interop calls from the page return defaults instead of
        // failing.
        JSInterop.Mode = JSRuntimeMode.Loose;
    }

    public async Task DisposeAsync()
    {
        await _merkez.DisposeAsync();
        await _ecza1.DisposeAsync();
        // A background save may still be writing into the folder; a leftover temp folder is harmless.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Types the text into the barcode box and presses Enter, as a scan would.
    /// </summary>
    private static void Okut(IRenderedComponent<Api.Components.Pages.Home> cut, string metin)
    {
        cut.Find("#barkod-input").Input(metin);
        cut.Find("#barkod-input").KeyDown(new KeyboardEventArgs { Key = "Enter" });
    }

    [Fact]
    public void A_scanned_barcode_opens_its_panel_which_lists_the_ecza1_listings_and_records_the_scan()
    {
        var cut = Render<Api.Components.Pages.Home>();
        Okut(cut, Barkod);

        cut.WaitForAssertion(() =>
        {
            // The board must hold exactly one item for the scanned barcode, filed under the Barkod
            // category.
            var kalem = Assert.Single(Al<UrunSonucTahtaService>().GetItems());
            Assert.Equal((Barkod, AramaKayitKategori.Barkod), (kalem.Barkod, kalem.Kategori));
            var satir = cut.Find(".usp-row").TextContent;
            Assert.Contains("Ecza1", satir);
            Assert.Contains("merkezdepo", satir);
            // Formats with the running culture's N2 and the lira sign, so the check holds under
            // any test culture.
            Assert.Contains(138.90m.ToString("N2") + " ₺", satir);
            Assert.Contains("1 kaynak tarandı", cut.Find(".usp-progress").TextContent);
        }, TimeSpan.FromSeconds(10));
        Assert.Contains("C Vitamini 1000 mg", cut.Find(".usp-ad").TextContent);
        // The history's lowest PTSF is 138.90, the single Ecza1 listing price; it is awaited
        // because the record is written in the background.
        cut.WaitForAssertion(() => Assert.Equal(138.90m, Assert.Single(Al<FiyatGecmisiService>().Get(Barkod)).EnDusukPtsf));
        var kayit = Assert.Single(Al<AramaKayitService>().GetAll());
        // A SearchCount of 1 shows that the scan was logged exactly once.
        Assert.Equal((Barkod, WorkspaceHistoryKategori.Barkod, 1), (kayit.Barkod, kayit.Kategori, kayit.SearchCount));

        // Clicking the favourite star stores the barcode synchronously, and the chip appears after
        // the next render.
        cut.Find(".usp-favori").Click();
        Assert.Equal(Barkod, Assert.Single(Al<FavoriUrunlerService>().GetAll()).Barkod);
        cut.WaitForAssertion(() => Assert.Contains("C Vitamini", cut.Find(".favori-chip").TextContent));
    }

    [Fact]
    public void Typing_a_name_shows_the_servers_suggestions_behind_sign_in_and_picking_one_adds_it()
    {
        var cut = Render<Api.Components.Pages.Home>();
        cut.Find("#barkod-input").Input("vitamin");
        // Signed out, the suggestion list shows a sign-in prompt instead of results.
        cut.WaitForAssertion(() => Assert.Equal("Katalog araması için oturum açın.", cut.Find(".catalog-suggest-empty").TextContent));

        _auth.SignIn(FakeLicenseAuth.Owner());
        cut.Find("#barkod-input").Input("vitamini");
        // Signed in, the query returns two catalogue suggestions from the server.
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".catalog-suggest-item").Count));
        // A row highlighted under the previous query is not chosen once a newer search starts.
        cut.Find("#barkod-input").KeyDown(new KeyboardEventArgs { Key = "ArrowDown" });
        cut.WaitForAssertion(() => cut.Find(".catalog-suggest-item.is-active"));
        cut.Find("#barkod-input").Input("vitaminix");
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".catalog-suggest-item")));
        // Enter after the empty result shows a toolbar alert and adds nothing to the board, even
        // though a row was highlighted earlier.
        cut.Find("#barkod-input").KeyDown(new KeyboardEventArgs { Key = "Enter" });
        cut.WaitForAssertion(() => cut.Find(".search-toolbar-alert"));
        Assert.Empty(Al<UrunSonucTahtaService>().GetItems());
        cut.Find("#barkod-input").Input("vitamini");
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".catalog-suggest-item").Count));

        // Choosing the D3 suggestion adds barcode 8690000001040 under the Isim category, and the
        // suggestion list stays in the markup.
        cut.FindAll(".catalog-suggest-item").Single(e => e.TextContent.Contains("D3 Vitamini")).Click();
        cut.WaitForAssertion(() =>
        {
            var kalem = Assert.Single(Al<UrunSonucTahtaService>().GetItems());
            Assert.Equal(("8690000001040", AramaKayitKategori.Isim), (kalem.Barkod, kalem.Kategori));
            Assert.NotEmpty(cut.FindAll("#catalog-suggest-list"));
        });
    }

    [Fact]
    public void The_board_shows_the_category_its_parent_sets()
    {
        var tahta = Al<UrunSonucTahtaService>();
        tahta.EkleUrun(Barkod, AramaKayitKategori.Barkod, "C Vitamini");
        tahta.EkleUrun("8690000001040", AramaKayitKategori.Isim, "D3 Vitamini");
        // The Sayfa parameter picks the category the board renders; each category holds one item,
        // so the single slot's data-board-id tells which one was chosen.
        var cut = Render<UrunSonucTahtaHost>(p => p.Add(h => h.Sayfa, AramaKayitKategori.Barkod));
        string Kimlik() => Assert.Single(cut.FindAll(".product-board-slot")).GetAttribute("data-board-id")!;
        Assert.Equal(Assert.Single(tahta.GetItems(AramaKayitKategori.Barkod)).Id, Kimlik());

        // Re-rendering with Isim swaps the slot to the other item on the same host instance.
        cut.Render(p => p.Add(h => h.Sayfa, AramaKayitKategori.Isim));

        Assert.Equal(Assert.Single(tahta.GetItems(AramaKayitKategori.Isim)).Id, Kimlik());
    }

    /// <summary>
    /// A 12-digit prefix completes to the one matching barcode and goes straight to the board; an
    /// 11-digit prefix matches five catalogue barcodes, which are listed as suggestions instead.
    /// </summary>
    [Theory]
    [InlineData("869000000101", 0)]
    [InlineData("86900000010", 5)]
    public async Task A_partial_barcode_is_completed_from_the_local_catalogue_or_listed(string kismi, int listelenen)
    {
        var cut = Render<Api.Components.Pages.Home>();
        Okut(cut, kismi);
        // Before sign-in the local catalogue is empty, so the partial barcode ends in the session
        // alert.
        cut.WaitForAssertion(() => Assert.Contains("Oturum bulunamadı", cut.Find(".search-toolbar-alert").TextContent));

        _auth.SignIn(FakeLicenseAuth.Owner());
        // YenileAsync fills katalog.gz while signed in; the second scan resolves against it.
        await Al<LocalCatalogService>().YenileAsync();
        Okut(cut, kismi);

        cut.WaitForAssertion(() =>
        {
            Assert.Equal(listelenen, cut.FindAll(".catalog-suggest-item").Count);
            Assert.Equal(listelenen == 0 ? [Barkod] : [], Al<UrunSonucTahtaService>().GetItems().Select(k => k.Barkod).ToArray());
        });
        // A new LocalCatalogService on the same file with a signed-out auth is already ready,
        // showing the catalogue persisted to disk.
        var sonraki = new LocalCatalogService(Al<IHttpClientFactory>(), new FakeLicenseAuth(), NullLogger<LocalCatalogService>.Instance, Yol("katalog.gz"));
        Assert.True(sonraki.IsReady);
    }

    [Fact]
    public async Task A_favourite_whose_price_moved_is_shown_once_a_day()
    {
        Al<FavoriUrunlerService>().Toggle(Barkod, "C Vitamini");
        // The history holds 150 for the favourite while the Ecza1 site now gives 138.90, so the
        // page's daily check lists the move from 150 to 138.90.
        await Al<FiyatGecmisiService>().RecordAsync(Barkod, "C Vitamini", [new UrunFiyatModel { Kaynak = FiyatKaynak.Ecza1, Ptsf = 150m }]);

        var cut = Render<Api.Components.Pages.Home>();
        cut.WaitForAssertion(() => Assert.Equal($"C Vitamini{150m:N2} ₺ → {138.90m:N2} ₺",
            cut.Find(".favori-fiyat-uyari li").TextContent.Replace("\n", "")), TimeSpan.FromSeconds(10));

        // A second check on the same day returns nothing, because the page's load already ran it.
        Assert.Empty(await Al<FavoriFiyatIzlemeService>().CheckDailyIfNeededAsync());
    }

    [Theory]
    [InlineData("/?barkod=" + Barkod, "/", false, 1)]
    [InlineData("/?go=gecmis", "/?go=gecmis", true, 0)]
    [InlineData("/?go=siparislerim", "/siparislerim", false, 0)]
    public void Links_open_a_barcode_a_page_or_the_history_menu(string link, string sonra, bool menuAcik, int urun)
    {
        var nav = Al<NavigationManager>();
        nav.NavigateTo(link);

        Render<Api.Components.Pages.Home>();

        // Compares against BaseUri, so the check does not depend on the host's base address.
        Assert.Equal(nav.BaseUri + sonra.TrimStart('/'), nav.Uri);
        Assert.Equal(menuAcik, Al<GecmisMenuService>().IsOpen);
        Assert.Equal(urun, Al<UrunSonucTahtaService>().GetItems().Count());
    }

    [Fact]
    public void The_issue_dialog_refuses_an_empty_note_and_sends_a_filled_one()
    {
        string? govde = null;
        var handler = new FakeHttpHandler(r =>
        {
            // Captures the body when the request is sent, so its text can be checked after the
            // dialog reports success.
            govde = r.Content!.ReadAsStringAsync().Result;
            return new HttpResponseMessage(HttpStatusCode.OK);
        });
        // The LicenseServer named client is redirected to the recording handler; the signed-in
        // token tok-h must appear as its bearer parameter.
        Services.AddHttpClient("LicenseServer").ConfigurePrimaryHttpMessageHandler(() => handler);
        _auth.SignIn(FakeLicenseAuth.Owner("tok-h"));
        var cut = Render<HataBildirPencere>();
        Al<IssueReportUiService>().RequestOpen();

        // Submitting an empty note shows a prompt and sends no request.
        cut.WaitForAssertion(() => cut.Find(".issue-report-submit").Click());
        cut.WaitForAssertion(() => Assert.Equal("Lütfen kısa bir not yazın.", cut.Find(".issue-report-message").TextContent));
        Assert.Empty(handler.Requests);

        cut.Find("textarea").Change("Barkod yanlış görünüyor");
        cut.Find(".issue-report-submit").Click();
        cut.WaitForAssertion(() => Assert.Equal("Bildiriminiz alındı. Teşekkürler.", cut.Find(".issue-report-message").TextContent));
        var istek = Assert.Single(handler.Requests);
        Assert.Equal(("http://localhost/api/catalog/issues", "tok-h"), (istek.RequestUri!.ToString(), istek.Headers.Authorization?.Parameter));
        // Only the ASCII prefix is checked, so how the JSON body encodes the Turkish letters does
        // not matter.
        Assert.Contains("Barkod yanl", govde);
    }
}
