/*
 * Runs the root search screen. One text box takes typed names, scanned barcodes or GS1 codes.
 * Typed names go to a debounced remote catalog search that fills a suggestion list. Barcodes go to
 * local handling that can complete partial codes from the local catalog. Chosen products are added
 * to the shared multi-page board in Tahta. Tahta's Changed event, like the favourites and
 * quick-access events, is turned into a re-render through InvokeAsync. The private fields are the
 * only state the render tree reads: handlers change them and Blazor re-renders after each UI
 * event. Subscriptions made in OnInitialized are removed in Dispose, which also cancels any
 * pending catalog search.
 */
namespace EczaneOtcFiyat.Api.Components.Pages;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Services.Auth;
using EczaneOtcFiyat.Api.Services.Catalog;
using EczaneOtcFiyat.Catalog;
using EczaneOtcFiyat.Shared.Catalog;

/// <summary>
/// The page answers at the site root. Two optional query values, go and barkod, let other screens
/// or an external launcher send the user on to another page or start a barcode lookup here. Each is
/// acted on once per component instance.
/// </summary>
[Route("/")]
public class Home : ComponentBase, IDisposable
{
    [Inject] private FavoriFiyatIzlemeService FavoriIzleme { get; set; } = default!;
    [Inject] private FavoriUrunlerService FavorilerSvc { get; set; } = default!;
    [Inject] private GecmisMenuService GecmisMenu { get; set; } = default!;
    [Inject] private ICatalogSearchClient CatalogSearch { get; set; } = default!;
    [Inject] private IDesktopQuickAccessService QuickAccess { get; set; } = default!;
    [Inject] private ILocalCatalogService YerelKatalog { get; set; } = default!;
    [Inject] private ILicenseAuthService Auth { get; set; } = default!;
    [Inject] private UserAccessService UserAccess { get; set; } = default!;
    /// <summary>
    /// Tahta holds the board's pages and products, so it outlives this component. Its Changed event
    /// is the only way board edits made elsewhere reach this screen's page bar.
    /// </summary>
    [Inject] private UrunSonucTahtaService Tahta { get; set; } = default!;
    [Inject] private IDesktopBarcodeLookupService BarkodBul { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// A short route key read once in OnParametersSet. It is mapped to a page path, or to opening
    /// the history menu; unknown keys are ignored.
    /// </summary>
    [SupplyParameterFromQuery(Name = "go")]
    public string? Go { get; set; }

    /// <summary>
    /// A raw barcode or GS1 text that is fed through BaslatBarkod once. The address is then
    /// replaced with the bare root.
    /// </summary>
    [SupplyParameterFromQuery(Name = "barkod")]
    public string? BarkodQuery { get; set; }

    private ElementReference _aramaInput;
    /// <summary>
    /// The search box text. The input is bound one way from this field and updated in OnSorguInput,
    /// so clearing it here clears the box on the next render.
    /// </summary>
    private string _sorgu = string.Empty;
    private string? _hataMesaji;
    /// <summary>
    /// Guards that keep OnParametersSet from acting on the same go or barkod value again when
    /// parameters are set a second time.
    /// </summary>
    private bool _goHandled;
    private bool _barkodQueryHandled;
    private bool _favoriKontrolBasladi;
    private List<FavoriFiyatDegisiklik> _favoriUyarilari = [];
    private List<FavoriUrunKayit> _favoriler = [];
    /// <summary>
    /// Owns the token of the latest catalog search. Each keystroke cancels and replaces it, so only
    /// the newest request may write results.
    /// </summary>
    private CancellationTokenSource? _catalogCts;
    private IReadOnlyList<CatalogSearchHitDto> _catalogSonuclar = Array.Empty<CatalogSearchHitDto>();
    private string? _catalogHata;
    /// <summary>
    /// Highlighted row in the suggestion list. -1 means nothing is highlighted; Enter then falls
    /// back to the single-result or barcode rules.
    /// </summary>
    private int _catalogIndex = -1;
    private bool _catalogPanelAcik;
    private bool _catalogAraniyor;
    /// <summary>
    /// True when the list holds partial-barcode matches rather than name results. It changes the
    /// header, shows each row's barcode, and makes a selection open the product and close the
    /// panel.
    /// </summary>
    private bool _eksikBarkodListesi;
    /// <summary>
    /// The catalog hit that had no barcode when selected. Its presence switches the error area's
    /// button to the product-based web search.
    /// </summary>
    private CatalogSearchHitDto? _barkodsuzUrun;
    /// <summary>
    /// Image URLs that failed to load, compared case-insensitively. Listed URLs get an empty
    /// placeholder instead of an img tag on later renders.
    /// </summary>
    private readonly HashSet<string> _gizliGorseller = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The trimmed name query that found nothing on Enter. BarkoduSorgudanBulAsync falls back to it
    /// when the box has since been emptied.
    /// </summary>
    private string? _barkodSorgusu;
    /// <summary>
    /// Set while a barcode web lookup is running. It disables both lookup buttons, and the lookup
    /// methods also return early on it, so a second click cannot start a parallel lookup.
    /// </summary>
    private bool _barkodAraniyor;

    /// <summary>
    /// Builds the whole page from the fields on every render. The sequence numbers are fixed per
    /// source position, and items in a loop reuse the same numbers, so Blazor's diffing can match
    /// elements between renders. When adding markup, give it new numbers and keep them in
    /// increasing order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "FarmaFiyat")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "search-page is-workspace ff-home-workspace");

        // The favourite price alert block exists only while the list has entries. Kapat clears the
        // list in place, which removes the block on the next render.
        if (_favoriUyarilari.Count > 0)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "favori-fiyat-uyari");
            builder.AddAttribute(8, "role", "status");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "favori-fiyat-uyari-head");
            builder.AddMarkupContent(11, "<strong>Favori fiyat değişikliği</strong>\n");
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "settings-link");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _favoriUyarilari.Clear()));
            builder.AddContent(16, "Kapat");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(17, "\n");

            builder.OpenElement(18, "ul");
            foreach (var uyari in _favoriUyarilari)
            {
                builder.OpenElement(19, "li");
                builder.OpenElement(20, "button");
                builder.AddAttribute(21, "type", "button");
                builder.AddAttribute(22, "class", "settings-link");
                // Each alert button opens the product through the same barcode path as a scan.
                // Foreach gives a fresh uyari per iteration, so each closure keeps its own item.
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BaslatBarkod(uyari.Barkod)));
                builder.AddContent(24, uyari.UrunAdi);
                builder.CloseElement();
                builder.AddMarkupContent(25, "\n");
                builder.OpenElement(26, "span");
                // N2 formats with the current culture, e.g. 12.5 shows as 12,50 under a Turkish
                // culture.
                builder.AddContent(27, uyari.OncekiPtsf.ToString("N2"));
                builder.AddMarkupContent(28, " ₺ → ");
                builder.AddContent(29, uyari.YeniPtsf.ToString("N2"));
                builder.AddMarkupContent(30, " ₺");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "ff-home-topbar");

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "ff-search-shell catalog-search-wrap");
        builder.AddMarkupContent(35,
            "<span class=\"ff-search-icon\" aria-hidden=\"true\"><svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.1\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><circle cx=\"11\" cy=\"11\" r=\"7\"></circle>\n<path d=\"m21 21-4.3-4.3\"></path></svg></span>\n");

        builder.OpenElement(36, "input");
        builder.AddAttribute(37, "id", "barkod-input");
        builder.AddAttribute(38, "class", "barkod-input isim-input ff-search-input");
        builder.AddAttribute(39, "placeholder", "İsim, barkod veya karekod okutun…");
        builder.AddAttribute(40, "value", _sorgu);
        builder.AddAttribute(41, "autocomplete", "off");
        builder.AddAttribute(42, "spellcheck", "false");
        // Input, focus and key handlers together drive the suggestion panel: typing schedules
        // searches, focus can reopen the last results, and keys move the highlight or submit.
        builder.AddAttribute(43, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSorguInput));
        builder.AddAttribute(44, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, OnAramaFocus));
        builder.AddAttribute(45, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKeyDown));
        builder.AddElementReferenceCapture(46, reference => _aramaInput = reference);
        builder.CloseElement();

        if (!string.IsNullOrEmpty(_sorgu))
        {
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "type", "button");
            builder.AddAttribute(49, "class", "ff-search-clear");
            builder.AddAttribute(50, "title", "Aramayı temizle");
            builder.AddAttribute(51, "aria-label", "Aramayı temizle");
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TemizleSorguAsync));
            builder.AddMarkupContent(53,
                "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.3\" stroke-linecap=\"round\" aria-hidden=\"true\"><path d=\"M6 6l12 12M18 6L6 18\"></path></svg>");
            builder.CloseElement();
        }

        // The panel body shows one state in priority order: searching, then error text, then the
        // no-match message, then the result rows. A pending search therefore hides stale rows even
        // when results exist.
        if (_catalogPanelAcik)
        {
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "id", "catalog-suggest-list");
            builder.AddAttribute(56, "class", "catalog-suggest");
            builder.AddAttribute(57, "role", "listbox");

            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "catalog-suggest-bar");
            builder.OpenElement(60, "span");
            builder.AddContent(61, _eksikBarkodListesi ? "Eşleşen barkodlar" : "Katalog");
            builder.CloseElement();
            builder.AddMarkupContent(62, "\n");
            builder.OpenElement(63, "button");
            builder.AddAttribute(64, "type", "button");
            builder.AddAttribute(65, "class", "catalog-suggest-close");
            builder.AddAttribute(66, "title", "Listeyi kapat");
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideCatalogSuggest));
            builder.AddEventStopPropagationAttribute(68, "onclick", true);
            builder.AddMarkupContent(69, "\nKapat\n");
            builder.CloseElement();
            builder.CloseElement();

            if (_catalogAraniyor)
            {
                builder.AddMarkupContent(70, "<div class=\"catalog-suggest-empty\">Katalog aranıyor…</div>");
            }
            else if (!string.IsNullOrWhiteSpace(_catalogHata))
            {
                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "catalog-suggest-empty");
                builder.AddContent(73, _catalogHata);
                builder.CloseElement();
            }
            else if (_catalogSonuclar.Count == 0)
            {
                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "catalog-suggest-empty");
                builder.AddMarkupContent(76, "<span>Eşleşen ürün yok.</span>");
                // The web-search button appears only when there is text to search with; it sends
                // the current query.
                if (!string.IsNullOrWhiteSpace(_sorgu))
                {
                    builder.OpenElement(77, "button");
                    builder.AddAttribute(78, "type", "button");
                    builder.AddAttribute(79, "class", "catalog-suggest-google");
                    builder.AddAttribute(80, "title", "Chrome'da bu ürün adıyla Google araması açar; eklenti sonuç sayfasındaki barkod adaylarını gösterir, siz doğru olanı seçersiniz.");
                    builder.AddAttribute(81, "disabled", _barkodAraniyor);
                    builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BarkoduSorgudanBulAsync));
                    builder.AddEventStopPropagationAttribute(83, "onclick", true);
                    builder.AddMarkupContent(84, "\nBarkodu Google'da ara\n");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                for (var sira = 0; sira < _catalogSonuclar.Count; sira++)
                {
                    var hit = _catalogSonuclar[sira];
                    // The for-loop variable is shared by all iterations, so the index is copied
                    // into a per-iteration local before any use that could be captured.
                    var index = sira;
                    var aktif = _catalogIndex == index;

                    builder.OpenElement(85, "button");
                    builder.AddAttribute(86, "type", "button");
                    builder.AddAttribute(87, "data-catalog-index", index);
                    // Concatenating null yields a trailing space on inactive rows, which the class
                    // list ignores.
                    builder.AddAttribute(88, "class", "catalog-suggest-item " + (aktif ? "is-active" : null));
                    builder.AddAttribute(89, "role", "option");
                    builder.AddAttribute(90, "aria-selected", aktif);
                    builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCatalogHit(hit)));

                    // A row without a URL, or with one that already failed, gets an empty span
                    // instead. Rows keep the same layout with or without a photo.
                    if (CanShowPhoto(hit.ImageUrl))
                    {
                        builder.OpenElement(92, "img");
                        builder.AddAttribute(93, "src", hit.ImageUrl);
                        builder.AddAttribute(94, "alt", "");
                        builder.AddAttribute(95, "class", "catalog-suggest-photo");
                        // A failed load adds the URL to the hidden set. The image is replaced by
                        // the placeholder on the next render and stays hidden for the rest of this
                        // component's life.
                        builder.AddAttribute(96, "onerror",
                            EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, () => HidePhoto(hit.ImageUrl)));
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(97, "<span class=\"catalog-suggest-photo is-empty\" aria-hidden=\"true\"></span>");
                    }

                    builder.OpenElement(98, "span");
                    builder.AddAttribute(99, "class", "catalog-suggest-copy");
                    builder.OpenElement(100, "strong");
                    builder.AddContent(101, hit.Brand);
                    builder.CloseElement();
                    builder.AddMarkupContent(102, "\n");
                    builder.OpenElement(103, "span");
                    builder.AddContent(104, hit.ProductName);
                    builder.CloseElement();
                    // In the partial-barcode list the completed barcode is shown, so staff can
                    // check which completion they are confirming.
                    if (_eksikBarkodListesi && !string.IsNullOrWhiteSpace(hit.Barcode))
                    {
                        builder.OpenElement(105, "span");
                        builder.AddContent(106, hit.Barcode);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(107, "\n\n");

        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "ff-page-bar");
        builder.AddAttribute(110, "role", "tablist");
        builder.AddAttribute(111, "aria-label", "Çalışma sayfaları");

        // One pill per board page. Selecting and closing a page go straight to Tahta, and its
        // Changed event brings the re-render.
        foreach (var sayfaNo in Tahta.SayfaNumaralari())
        {
            var secili = Tahta.AktifSayfaNo == sayfaNo;

            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "ff-page-pill " + (secili ? "is-active" : null));
            builder.AddAttribute(114, "role", "presentation");

            builder.OpenElement(115, "button");
            builder.AddAttribute(116, "type", "button");
            builder.AddAttribute(117, "class", "ff-page-pill-btn");
            builder.AddAttribute(118, "role", "tab");
            builder.AddAttribute(119, "aria-selected", secili);
            // sayfaNo is a per-iteration foreach variable, so each pill's select and close
            // closures target their own page number.
            builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tahta.SayfaSec(sayfaNo)));
            builder.AddMarkupContent(121, "<span class=\"ff-page-dot\" aria-hidden=\"true\"></span>\n");
            builder.OpenElement(122, "span");
            builder.AddContent(123, "Sayfa ");
            builder.AddContent(124, sayfaNo);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(125, "\n");

            builder.OpenElement(126, "button");
            builder.AddAttribute(127, "type", "button");
            builder.AddAttribute(128, "class", "ff-page-pill-close");
            builder.AddAttribute(129, "title", "Sayfayı temizle / kapat");
            builder.AddAttribute(130, "aria-label", "Sayfa " + sayfaNo + " kapat");
            builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tahta.SayfaKapat(sayfaNo)));
            builder.AddEventStopPropagationAttribute(132, "onclick", true);
            builder.AddMarkupContent(133,
                "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.4\" stroke-linecap=\"round\" aria-hidden=\"true\"><path d=\"M6 6l12 12M18 6L6 18\"></path></svg>");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(134, "button");
        builder.AddAttribute(135, "type", "button");
        builder.AddAttribute(136, "class", "ff-page-new-btn");
        builder.AddAttribute(137, "title", "Yeni çalışma sayfası aç");
        builder.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tahta.YeniSayfa()));
        builder.AddMarkupContent(139,
            "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.4\" stroke-linecap=\"round\" aria-hidden=\"true\"><path d=\"M12 5v14M5 12h14\"></path></svg>\n");
        builder.AddMarkupContent(140, "<span>Yeni Sayfa</span>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Favourite chips start the barcode path for their product, just like a scan. The list is
        // reloaded whenever the favourites service raises Changed.
        if (_favoriler.Count > 0)
        {
            builder.OpenElement(141, "div");
            builder.AddAttribute(142, "class", "favori-chip-row toolbar-favori-row");
            foreach (var fav in _favoriler)
            {
                builder.OpenElement(143, "button");
                builder.AddAttribute(144, "type", "button");
                builder.AddAttribute(145, "class", "favori-chip");
                builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BaslatBarkod(fav.Barkod)));
                builder.AddContent(147, fav.UrunAdi);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The error area can offer a barcode web search. A catalog hit without a barcode takes
        // precedence and uses its richer product data. Otherwise a saved name query that found
        // nothing is used.
        if (!string.IsNullOrWhiteSpace(_hataMesaji))
        {
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "alert alert-error search-toolbar-alert");
            builder.OpenElement(150, "span");
            builder.AddContent(151, _hataMesaji);
            builder.CloseElement();

            if (_barkodsuzUrun is not null)
            {
                builder.OpenElement(152, "button");
                builder.AddAttribute(153, "type", "button");
                builder.AddAttribute(154, "class", "settings-link");
                builder.AddAttribute(155, "title", "Chrome'da Google araması açar; eklenti sonuç sayfasındaki barkod adaylarını gösterir, siz doğru olanı seçersiniz.");
                builder.AddAttribute(156, "disabled", _barkodAraniyor);
                builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BarkoduBulAsync));
                builder.AddMarkupContent(158, "\nBarkodu bul (Google)\n");
                builder.CloseElement();
            }
            else if (!string.IsNullOrWhiteSpace(_barkodSorgusu))
            {
                builder.OpenElement(159, "button");
                builder.AddAttribute(160, "type", "button");
                builder.AddAttribute(161, "class", "settings-link");
                builder.AddAttribute(162, "title", "Chrome'da bu ürün adıyla Google araması açar; eklenti sonuç sayfasındaki barkod adaylarını gösterir, siz doğru olanı seçersiniz.");
                builder.AddAttribute(163, "disabled", _barkodAraniyor);
                builder.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BarkoduSorgudanBulAsync));
                builder.AddMarkupContent(165, "\nBarkodu Google'da ara\n");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Clicking anywhere on the board hides the suggestion panel without dropping its results.
        // The board host's own page bar is switched off because the pills above already render it.
        builder.OpenElement(166, "div");
        builder.AddAttribute(167, "class", "search-workspace-board");
        builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideCatalogSuggest));
        builder.OpenComponent<UrunSonucTahtaHost>(169);
        builder.AddComponentParameter(170, "ShowPageBar", false);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Loads favourites once and subscribes to three services. Every subscription here has a
    /// matching removal in Dispose; a handler added without one would keep this instance alive and
    /// re-rendering after navigation away.
    /// </summary>
    protected override void OnInitialized()
    {
        _favoriler = FavorilerSvc.GetAll().ToList();
        FavorilerSvc.Changed += OnFavoriChanged;
        QuickAccess.Activated += OnQuickAccessActivated;
        Tahta.Changed += OnTahtaChanged;
    }

    /// <summary>
    /// Tahta may raise Changed outside the renderer's context, so the re-render is marshalled
    /// through InvokeAsync and the task is discarded.
    /// </summary>
    private void OnTahtaChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Clears the query and error and hides the panel, then returns focus to the box. Hiding keeps
    /// the last results, so OnAramaFocus can show them again.
    /// </summary>
    private async Task TemizleSorguAsync()
    {
        _sorgu = string.Empty;
        _hataMesaji = null;
        HideCatalogSuggest();
        await FocusAramaAsync();
    }

    /// <summary>
    /// The go value is trimmed of spaces and slashes, so "/ayarlar/" maps to the first settings
    /// path the user may open. "gecmis" opens the history menu instead of navigating. Any other key
    /// does nothing but is still marked handled.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!_goHandled && !string.IsNullOrWhiteSpace(Go))
        {
            _goHandled = true;
            var g = Go.Trim().Trim('/');
            var hedef = g switch
            {
                "siparislerim" => "/siparislerim",
                "tevzilerim" => "/tevzilerim",
                "ayarlar" => UserAccess.FirstSettingsPath,
                "ayarlar/depo" => "/ayarlar/depo",
                _ => null
            };

            if (g == "gecmis")
                GecmisMenu.Open();
            else if (hedef is not null)
                Navigation.NavigateTo(hedef, replace: true);
        }

        // After the barcode is started, the address is replaced with the root. The query string is
        // not kept, so a refresh does not add the product again.
        if (_barkodQueryHandled || string.IsNullOrWhiteSpace(BarkodQuery))
            return;

        _barkodQueryHandled = true;
        BaslatBarkod(BarkodQuery);
        Navigation.NavigateTo("/", replace: true);
    }

    /// <summary>
    /// On the first render only, the daily favourite check is started without being awaited, and
    /// focus moves to the search box. The flag keeps the check from starting twice even if
    /// first-render handling repeats.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;

        if (!_favoriKontrolBasladi)
        {
            _favoriKontrolBasladi = true;
            _ = InvokeAsync(FavoriGunlukKontrolAsync);
        }

        await FocusAramaAsync();
    }

    /// <summary>
    /// A quick-access activation from the desktop side brings focus back to the search box.
    /// </summary>
    private void OnQuickAccessActivated() => _ = InvokeAsync(FocusAramaAsync);

    /// <summary>
    /// Favourites are re-read inside the renderer's context, so the field swap and the re-render
    /// happen together.
    /// </summary>
    private void OnFavoriChanged()
    {
        _ = InvokeAsync(() =>
        {
            _favoriler = FavorilerSvc.GetAll().ToList();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Runs the daily favourite price check. An empty result leaves the alerts untouched, and any
    /// exception is swallowed so the search screen keeps working. The list is copied into a new
    /// list that the Kapat button can clear.
    /// </summary>
    private async Task FavoriGunlukKontrolAsync()
    {
        try
        {
            var degisiklikler = await FavoriIzleme.CheckDailyIfNeededAsync();
            if (degisiklikler.Count == 0)
                return;

            _favoriUyarilari = [.. degisiklikler];
            await InvokeAsync(StateHasChanged);
        }
        catch
        {
            // Arka plan kontrolü, arama ekranını bloklamaz.
        }
    }

    /// <summary>
    /// Each keystroke drops the previous error and any pending web-search target. Barcode-like or
    /// blank text cancels a pending catalog search and fully closes the panel. Scanner input
    /// therefore never reaches the remote catalog and waits for Enter instead.
    /// </summary>
    private async Task OnSorguInput(ChangeEventArgs e)
    {
        _sorgu = e.Value?.ToString() ?? string.Empty;
        _hataMesaji = null;
        _barkodsuzUrun = null;
        _barkodSorgusu = null;

        if (SearchIntent.LooksLikeBarcodeInput(_sorgu) || string.IsNullOrWhiteSpace(_sorgu))
        {
            _catalogCts?.Cancel();
            CloseCatalogPanel();
            return;
        }

        await ScheduleCatalogSuggestAsync(_sorgu);
    }

    /// <summary>
    /// Enter is resolved in order. A highlighted row is chosen first. A single result is chosen
    /// without a highlight. Barcode-like text goes to BaslatBarkod. A finished empty search saves
    /// the query for web lookup. Anything else shows guidance.
    /// </summary>
    private async Task OnSearchKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            if (_catalogPanelAcik && _catalogIndex >= 0 && _catalogIndex < _catalogSonuclar.Count)
            {
                SelectCatalogHit(_catalogSonuclar[_catalogIndex]);
                return;
            }

            if (_catalogPanelAcik && _catalogSonuclar.Count == 1)
            {
                SelectCatalogHit(_catalogSonuclar[0]);
                return;
            }

            if (SearchIntent.LooksLikeBarcodeInput(_sorgu))
            {
                BaslatBarkod(_sorgu);
                return;
            }

            // This only counts as "no match" when a search finished without error and is not still
            // running. Pressing Enter mid-search gets the guidance message instead.
            if (_catalogSonuclar.Count == 0 &&
                string.IsNullOrWhiteSpace(_catalogHata) &&
                !_catalogAraniyor &&
                !string.IsNullOrWhiteSpace(_sorgu))
            {
                _hataMesaji = "Katalogda eşleşen ürün yok.";
                _barkodSorgusu = _sorgu.Trim();
                return;
            }

            // When there is a catalog error text, it is shown again; with no error text, a generic
            // prompt to pick from the list is shown.
            _hataMesaji = _catalogSonuclar.Count > 0
                ? "Lütfen listeden bir ürün varyantı seçin."
                : _catalogHata ?? "İsimle arama için listeden bir ürün seçin.";
            return;
        }

        // Navigation keys only act while the panel is open with rows. All other keys return early
        // without re-rendering.
        if (!_catalogPanelAcik || _catalogSonuclar.Count == 0)
            return;

        var count = _catalogSonuclar.Count;
        // With 10 rows: ArrowDown from -1 goes to 0 and stops at 9. ArrowUp from -1 jumps to 9.
        // PageDown from -1 goes to 6. PageUp from 3 goes to 0. Every result stays within 0 to
        // count minus 1.
        if (e.Key == "ArrowDown")
            _catalogIndex = _catalogIndex < 0 ? 0 : Math.Min(count - 1, _catalogIndex + 1);
        else if (e.Key == "ArrowUp")
            _catalogIndex = _catalogIndex < 0 ? count - 1 : Math.Max(0, _catalogIndex - 1);
        else if (e.Key == "PageDown")
            _catalogIndex = Math.Min(count - 1, Math.Max(0, _catalogIndex) + 6);
        else if (e.Key == "PageUp")
            _catalogIndex = Math.Max(0, (_catalogIndex < 0 ? 0 : _catalogIndex) - 6);
        else if (e.Key == "Escape")
        {
            HideCatalogSuggest();
            return;
        }
        else
        {
            return;
        }

        // The re-render comes first so the highlighted row exists in the page before the script is
        // asked to scroll it into view.
        await InvokeAsync(StateHasChanged);
        try
        {
            await JS.InvokeVoidAsync("otcFiyat.scrollCatalogActive", _catalogIndex);
        }
        catch
        {
            // İlk render'dan önce çağrılırsa yok sayılır.
        }
    }

    /// <summary>
    /// The intent is classified before anything else. The previous search is cancelled and its
    /// source disposed whether or not a new one starts, so a non-catalog intent also ends any
    /// pending request. A fresh source is created for this call.
    /// </summary>
    private async Task ScheduleCatalogSuggestAsync(string raw)
    {
        var intent = SearchIntent.Classify(raw);
        _catalogCts?.Cancel();
        _catalogCts?.Dispose();
        _catalogCts = new CancellationTokenSource();
        var token = _catalogCts.Token;

        if (!CatalogSearchCoordinator.ShouldQueryCatalog(intent))
        {
            CloseCatalogPanel();
            return;
        }

        // Opening the panel in the searching state replaces old rows with the "searching" line
        // right away. The partial-barcode mode is switched off, so this list behaves as name
        // results. The old rows and highlight are dropped, so Enter cannot pick a row of the
        // previous query.
        _eksikBarkodListesi = false;
        _catalogPanelAcik = true;
        _catalogAraniyor = true;
        _catalogHata = null;
        _catalogSonuclar = Array.Empty<CatalogSearchHitDto>();
        _catalogIndex = -1;

        try
        {
            // The 250 ms delay is the debounce. A keystroke within that time cancels this token,
            // the delay throws, and only the last pause in typing reaches the server.
            await Task.Delay(250, token);
            var (hits, hata) = await CatalogSearch.SearchAsync(intent.Raw, token);

            // A response can arrive after a newer keystroke without throwing. Checking the token
            // here drops such stale results so they never overwrite newer state.
            if (token.IsCancellationRequested)
                return;

            _catalogSonuclar = hits;
            _catalogHata = hata;
            // New results start with nothing highlighted, so Enter needs an explicit choice unless
            // there is exactly one row.
            _catalogIndex = -1;
            _catalogAraniyor = false;
        }
        catch (OperationCanceledException)
        {
            // Yeni yazılan tuş daha yeni arama başlattı.
        }
        catch
        {
            // Failures of a search that has already been superseded are ignored. Only the current
            // search may show the connection error.
            if (!token.IsCancellationRequested)
            {
                _catalogHata = "Katalog sunucusuna ulaşılamadı.";
                _catalogAraniyor = false;
            }
        }
    }

    /// <summary>
    /// Focus reopens a hidden panel only when there is something to show: old rows, a running
    /// search or an error text.
    /// </summary>
    private void OnAramaFocus()
    {
        if (_catalogPanelAcik)
            return;

        if (_catalogSonuclar.Count > 0 || _catalogAraniyor || !string.IsNullOrWhiteSpace(_catalogHata))
            _catalogPanelAcik = true;
    }

    /// <summary>
    /// Handles scans, typed barcodes and favourite clicks. A complete code, possibly taken out of
    /// GS1 text, is opened at once with the local catalog name if known. Otherwise the digits must
    /// look like a partial code. The user must be allowed to search and the local catalog must be
    /// loaded. The partial code is then resolved and either applied directly or offered as a list
    /// to confirm.
    /// </summary>
    private void BaslatBarkod(string raw)
    {
        HideCatalogSuggest();

        var extracted = Gs1Karekod.TryExtractBarcode(raw);
        if (!string.IsNullOrWhiteSpace(extracted) &&
            IncompleteBarcodeResolver.IsCompleteBarcode(extracted))
        {
            AcUrun(extracted, KatalogUrunAdi(extracted));
            return;
        }

        // When GS1 extraction gives nothing, the raw text's digits are used instead; an incomplete
        // extracted code is used in place of the raw text.
        var payload = IncompleteBarcodeResolver.Digits(extracted ?? raw);
        if (!IncompleteBarcodeResolver.LooksIncomplete(payload))
        {
            _hataMesaji = "Lütfen geçerli bir barkod veya karekod girin.";
            return;
        }

        if (!CatalogAccessRules.CanSearch(Auth.IsAuthenticated, Auth.Current?.CanUseApp ?? false))
        {
            _hataMesaji = Auth.IsAuthenticated
                ? "Lisansınız katalog araması için geçerli değil."
                : "Oturum bulunamadı. Lütfen tekrar giriş yapın.";
            return;
        }

        if (!YerelKatalog.IsReady)
        {
            _hataMesaji = "Yerel katalog henüz hazır değil. Tam barkodu okutun.";
            return;
        }

        var matches = YerelKatalog.ResolveIncompleteBarcode(payload);
        if (matches.Count == 0)
        {
            _hataMesaji = "Bu kısmi barkod katalogda bulunamadı.";
            return;
        }

        // ShouldAutoApply decides from the payload and the matches whether the first match can be
        // opened without confirmation; otherwise the matches are listed.
        if (IncompleteBarcodeResolver.ShouldAutoApply(payload, matches))
        {
            var match = matches[0];
            AcUrun(match.Barcode, match.Product.ProductName);
            return;
        }

        _hataMesaji = matches.Count == 1
            ? "Eksik barkod tamamlandı. Onaylamak için listeden seçin."
            : "Birden fazla ürün eşleşti. Listeden seçin.";
        // Matches are turned into hits so the normal suggestion list can show them. A single match
        // is pre-highlighted, so Enter confirms it. The box is emptied so the next scan starts
        // clean.
        _catalogSonuclar = matches.Select(ToHit).ToList();
        _catalogIndex = _catalogSonuclar.Count == 1 ? 0 : -1;
        _eksikBarkodListesi = true;
        _catalogPanelAcik = true;
        _catalogAraniyor = false;
        _catalogHata = null;
        _sorgu = string.Empty;
        // Focus is started without awaiting, because this method is synchronous and is also called
        // from click and parameter handlers.
        _ = FocusAramaAsync();
    }

    /// <summary>
    /// Builds the web query from the saved hit. The brand is added only when the product name does
    /// not already contain it; e.g. brand "Abc", name "Abc Krem", package "50 ml" gives "Abc Krem
    /// 50 ml". The service's message replaces the error text. The saved hit is dropped, and finally
    /// resets the busy flag even when the call throws.
    /// </summary>
    private async Task BarkoduBulAsync()
    {
        if (_barkodsuzUrun is not { } urun || _barkodAraniyor) return;
        _barkodAraniyor = true;
        try
        {
            var parcalar = new List<string>();
            if (!string.IsNullOrWhiteSpace(urun.Brand) &&
                !urun.ProductName.Contains(urun.Brand, StringComparison.CurrentCultureIgnoreCase))
                parcalar.Add(urun.Brand.Trim());
            parcalar.Add(urun.ProductName.Trim());
            if (!string.IsNullOrWhiteSpace(urun.PackageDisplay))
                parcalar.Add(urun.PackageDisplay.Trim());

            var sonuc = await BarkodBul.BaslatAsync(
                string.Join(' ', parcalar),
                urun.ProductName,
                urun.VariantId);
            _hataMesaji = sonuc.Mesaj;
            _barkodsuzUrun = null;
        }
        finally { _barkodAraniyor = false; }
    }

    /// <summary>
    /// The current box text is preferred. The text saved on a failed Enter is used only when the
    /// box has been emptied. The same text is passed as both query and name, with no variant id. On
    /// return the panel is hidden and both saved targets are cleared.
    /// </summary>
    private async Task BarkoduSorgudanBulAsync()
    {
        var sorgu = _sorgu.Trim();
        if (string.IsNullOrWhiteSpace(sorgu))
            sorgu = _barkodSorgusu?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(sorgu) || _barkodAraniyor) return;

        _barkodAraniyor = true;
        try
        {
            var sonuc = await BarkodBul.BaslatAsync(sorgu, sorgu);
            _hataMesaji = sonuc.Mesaj;
            _barkodSorgusu = null;
            _barkodsuzUrun = null;
            HideCatalogSuggest();
        }
        finally { _barkodAraniyor = false; }
    }

    /// <summary>
    /// Opens a product by barcode. All error and lookup state is reset, the panel is fully closed,
    /// the box is emptied, and the product goes onto the active board page. The category defaults
    /// to Barkod.
    /// </summary>
    private void AcUrun(string barkod, string urunAdi, AramaKayitKategori kategori = AramaKayitKategori.Barkod)
    {
        _hataMesaji = null;
        _barkodsuzUrun = null;
        _barkodSorgusu = null;
        CloseCatalogPanel();
        _sorgu = string.Empty;
        Tahta.EkleUrun(barkod, kategori, urunAdi);
        _ = FocusAramaAsync();
    }

    /// <summary>
    /// Adds a name-search result with the Isim category but keeps the panel open and the query in
    /// place, so several variants can be added one after another. SelectCatalogHit has already
    /// ensured the barcode is present, which is what the null-forgiving operator relies on.
    /// </summary>
    private void EkleIsimden(CatalogSearchHitDto hit)
    {
        _hataMesaji = null;
        Tahta.EkleUrun(
            hit.Barcode!,
            AramaKayitKategori.Isim,
            hit.ProductName);
        _catalogPanelAcik = true;
    }

    /// <summary>
    /// Finds a display name for a full barcode. It gives null when the local catalog is not loaded,
    /// when there are fewer than 8 digits, or when no search hit has exactly the same digits. This
    /// keeps a fuzzy search hit from naming the wrong product.
    /// </summary>
    private string? KatalogUrunAdi(string barkod)
    {
        if (!YerelKatalog.IsReady)
            return null;

        var digits = IncompleteBarcodeResolver.Digits(barkod);
        if (digits.Length < IncompleteBarcodeResolver.MinLength)
            return null;

        var kayit = YerelKatalog.Search(barkod)
            .FirstOrDefault(h => IncompleteBarcodeResolver.Digits(h.Barcode) == digits);

        return string.IsNullOrWhiteSpace(kayit?.ProductName) ? null : kayit.ProductName;
    }

    /// <summary>
    /// A hit with no barcode shows a message and is remembered for the barcode web search. A hit
    /// whose barcode status forbids a live scan shows a different message and is not remembered.
    /// Otherwise partial-barcode rows open and close the panel, while name rows are added and keep
    /// it open.
    /// </summary>
    private void SelectCatalogHit(CatalogSearchHitDto hit)
    {
        if (string.IsNullOrWhiteSpace(hit.Barcode) || !CatalogSearchCoordinator.CanStartLiveScan(hit.BarcodeStatus))
        {
            var barkodYok = string.IsNullOrWhiteSpace(hit.Barcode);
            _hataMesaji = barkodYok
                ? "Bu ürünün barkodu katalogda yok."
                : "Bu ürünün barkodu çakışmalı veya reddedilmiş. Depo taraması yapılmadı.";
            _barkodsuzUrun = barkodYok ? hit : null;
            return;
        }

        if (_eksikBarkodListesi)
            AcUrun(hit.Barcode, hit.ProductName);
        else
            EkleIsimden(hit);
    }

    /// <summary>
    /// Only hides the panel and clears the highlight. Rows, error and mode are kept, so focus can
    /// reopen the same list.
    /// </summary>
    private void HideCatalogSuggest()
    {
        _catalogPanelAcik = false;
        _catalogIndex = -1;
    }

    /// <summary>
    /// Fully resets the panel, dropping rows, error, searching state and partial-barcode mode. It
    /// is used when the old list must not come back on focus.
    /// </summary>
    private void CloseCatalogPanel()
    {
        HideCatalogSuggest();
        _catalogAraniyor = false;
        _eksikBarkodListesi = false;
        _catalogSonuclar = Array.Empty<CatalogSearchHitDto>();
        _catalogHata = null;
    }

    /// <summary>
    /// Copies the product fields of a partial match into a search-hit shape for the suggestion
    /// list. The barcode comes from the match, not the product, because it is the completed code
    /// being confirmed.
    /// </summary>
    private static CatalogSearchHitDto ToHit(IncompleteBarcodeMatch match) => new()
    {
        VariantId = match.Product.VariantId,
        FamilyId = match.Product.FamilyId,
        Brand = match.Product.Brand,
        ProductName = match.Product.ProductName,
        DosageForm = match.Product.DosageForm,
        PackageDisplay = match.Product.PackageDisplay,
        UnitCount = match.Product.UnitCount,
        Barcode = match.Barcode,
        BarcodeStatus = match.Product.BarcodeStatus,
        RegulatoryType = match.Product.RegulatoryType,
        OfficialProductUrl = match.Product.OfficialProductUrl,
        ImageUrl = match.Product.ImageUrl,
        HasProductFacts = match.Product.HasProductFacts
    };

    /// <summary>
    /// A blank URL or one that already failed to load gets the placeholder instead of an image.
    /// </summary>
    private bool CanShowPhoto(string url) =>
        !string.IsNullOrWhiteSpace(url) && !_gizliGorseller.Contains(url);

    /// <summary>
    /// Blank URLs are ignored, and adding one already in the set changes nothing.
    /// </summary>
    private void HidePhoto(string url)
    {
        if (!string.IsNullOrWhiteSpace(url))
            _gizliGorseller.Add(url);
    }

    /// <summary>
    /// Tries focusing the box up to six times, first after 60 ms and then every 140 ms, up to about
    /// 760 ms in all. It stops as soon as the script reports success. Script errors, such as before
    /// the page is interactive, are swallowed and the next try runs.
    /// </summary>
    private async Task FocusAramaAsync()
    {
        for (var deneme = 0; deneme < 6; deneme++)
        {
            await Task.Delay(deneme == 0 ? 60 : 140);
            try
            {
                if (await JS.InvokeAsync<bool>("otcFiyat.focusBarkodInput"))
                    break;
            }
            catch
            {
                // İlk render'dan önce çağrılırsa yok sayılır.
            }
        }
    }

    /// <summary>
    /// Removes the three handlers added in OnInitialized and cancels and disposes any pending
    /// catalog search, so a late response cannot touch this instance.
    /// </summary>
    public void Dispose()
    {
        FavorilerSvc.Changed -= OnFavoriChanged;
        QuickAccess.Activated -= OnQuickAccessActivated;
        Tahta.Changed -= OnTahtaChanged;
        _catalogCts?.Cancel();
        _catalogCts?.Dispose();
    }
}
