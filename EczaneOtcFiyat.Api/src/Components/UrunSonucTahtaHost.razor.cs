/*
 * Renders a product result board by hand-building the render tree: an optional page bar, a strip
 * of open tabs, and one slot per item with a result panel inside it. The board state lives in the
 * injected board service. Yenile copies page numbers, the active page, the items, the visible
 * order and the tab order into local lists, and it runs again whenever the service raises Changed
 * or the parent sets the parameters (a new Sayfa category).
 * Slots for items on other pages, or items shown only as tabs, stay in the tree with a hiding
 * class, so their panels persist. Script drives dragging and the width watch by calling back
 * through a DotNetObjectReference. DisposeAsync unhooks the events, stops the script watchers and
 * releases that reference.
 */
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Desktop.FiyatKoprusu;
using EczaneOtcFiyat.Catalog;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace EczaneOtcFiyat.Api.Components;

/// <summary>
/// Ürün sonuç tahtası: çalışma sayfaları, açık sekmeler ve sürüklenerek sıralanan
/// <see cref="UrunSonucPaneli"/> panelleri. Tahta durumu
/// <see cref="UrunSonucTahtaService"/> üzerinden sinyalleştirilir.
/// </summary>
public class UrunSonucTahtaHost : ComponentBase, IAsyncDisposable
{
    /// <summary>Tahtada hiç ürün yokken boş tahta istemini gösterir.</summary>
    [Parameter]
    public bool ShowEmptyHint { get; set; }

    /// <summary>
    /// When true, BuildRenderTree draws the page bar with one pill per page and a new-page button.
    /// </summary>
    [Parameter]
    public bool ShowPageBar { get; set; }

    [Inject]
    private EczaneYazilimService EczaneYazilim { get; set; } = null!;

    /// <summary>
    /// Error text from the last failed attempt to bring the pharmacy program forward; null hides
    /// the notice, and clicking the notice sets it back to null.
    /// </summary>
    private string? _donMesaj;

    /// <summary>
    /// Asks the service to bring the program forward. Success clears any earlier message; failure
    /// keeps the returned message to show below the board.
    /// </summary>
    private void EczanePrograminaDon()
    {
        var (ok, mesaj) = EczaneYazilim.OneGetir();
        _donMesaj = ok ? null : mesaj;
    }

    /// <summary>Yalnızca bu kategorideki sonuçlar; null = tüm sonuçlar.</summary>
    [Parameter]
    public AramaKayitKategori? Sayfa { get; set; }

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Inject]
    private TevziUrunlerService Tevziler { get; set; } = null!;

    [Inject]
    private UrunSonucTahtaService Tahta { get; set; } = null!;

    /// <summary>
    /// Local copies filled by Yenile; the render reads board lists only from these, so what is
    /// drawn matches the last refresh.
    /// </summary>
    private List<int> _sayfaNumaralari = new();
    private int _aktifSayfa = 1;
    /// <summary>
    /// Every item of the chosen category (or all items when Sayfa is null) across all pages, so
    /// slots for other pages are still rendered, only hidden.
    /// </summary>
    private List<UrunSonucTahtaKalemi> _items = new();
    /// <summary>
    /// Ids shown as panels on the active page in display order, capped at the board's visible
    /// limit; an id's index becomes its CSS order.
    /// </summary>
    private List<string> _gorunenSira = new();
    /// <summary>
    /// Items in tab order that are not currently visible panels.
    /// </summary>
    private List<UrunSonucTahtaKalemi> _sekmeler = new();
    /// <summary>
    /// Id being dragged, and the slot currently hovered as a drop target (never the dragged one);
    /// both drive the is-dragging and is-drop-target classes.
    /// </summary>
    private string? _suruklenen;
    private string? _dropHedef;
    /// <summary>Son kopyalanan alanın anahtarı (kopyalandı vurgusu için).</summary>
    private string? _kopyalanan;
    /// <summary>
    /// Created in OnInitialized and handed to script for the drag and width callbacks; drag start
    /// is refused while it is null, and DisposeAsync disposes and clears it.
    /// </summary>
    private DotNetObjectReference<UrunSonucTahtaHost>? _jsRef;
    /// <summary>
    /// Id of the item whose rescan button spins; only one item at a time, and a newer rescan takes
    /// it over.
    /// </summary>
    private string? _taramaAnim;
    /// <summary>
    /// Set first in DisposeAsync so the delayed rescan continuation stops before touching state.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Unique per instance and passed both when starting and when stopping the width watch, tying
    /// the two calls to this instance.
    /// </summary>
    private readonly string _izlemeSahibi = string.Concat("ff-", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The icon and hint constants are inserted verbatim with AddMarkupContent, not escaped as
    /// text.
    /// </summary>
    private const string KapatIkonu =
        "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.4\" stroke-linecap=\"round\" aria-hidden=\"true\">"
        + "<path d=\"M6 6l12 12M18 6L6 18\"></path></svg>";

    private const string EkleIkonu =
        "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.4\" stroke-linecap=\"round\" aria-hidden=\"true\">"
        + "<path d=\"M12 5v14M5 12h14\"></path></svg> ";

    private const string YenidenTaraIkonu =
        "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">"
        + "<path d=\"M21 12a9 9 0 1 1-2.64-6.36\"></path> <path d=\"M21 3v6h-6\"></path></svg>";

    private const string BosTahtaIcerigi =
        "<div class=\"ff-empty-board\">"
        + "<div class=\"ff-empty-icon\" aria-hidden=\"true\">"
        + "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\">"
        + "<path d=\"M3 7V5a2 2 0 0 1 2-2h2M17 3h2a2 2 0 0 1 2 2v2M21 17v2a2 2 0 0 1-2 2h-2M7 21H5a2 2 0 0 1-2-2v-2\"></path> "
        + "<path d=\"M7 12h10\"></path></svg></div> "
        + "<h3>Fiyat sorgulamaya hazır</h3> "
        + "<p>Yukarıdan barkod okutun, karekod tarayın veya ürün adı yazın. Sonuçlar anında bu sayfada açılır.</p></div>";

    /// <summary>
    /// Shown in a slot header only when the item has a Bulgu value.
    /// </summary>
    private const string GoogleBulguCipi =
        "<span class=\"product-board-bulgu-chip\" title=\"Bu barkod Google'dan bulundu. Depoların bildirdiği ürün adlarının aradığınız ürünle uyuştuğunu kontrol edin.\">"
        + " Google barkodu · kontrol edin </span>";

    /// <summary>CSS kolon sınıfı; görünen panel sayısına göre seçilir.</summary>
    private string KolonSinifi => _gorunenSira.Count switch
    {
        > 2 => "cols-3",
        2 => "cols-2",
        _ => "cols-1"
    };

    /// <summary>
    /// Sequence numbers are fixed per source position, and each helper owns its own range (page bar
    /// 2–33, empty hint 34, tabs 35–60, board 61–62, slots 63–139, notice 140–143), so diffing
    /// stays stable whichever branches run.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "product-board-embed ff-board-embed");

        if (ShowPageBar)
        {
            SayfaCubugunuCiz(builder);
        }

        // The hint needs no visible panels and no tabs; items on other pages do not count, so a
        // board whose items are all on another page still shows it.
        if (_gorunenSira.Count == 0 && _sekmeler.Count == 0 && ShowEmptyHint)
        {
            builder.AddMarkupContent(34, BosTahtaIcerigi);
        }

        if (_sekmeler.Count > 0)
        {
            SekmeleriCiz(builder);
        }

        // The board container is always rendered; is-idle is added when nothing is visible. For
        // example, two visible panels give "product-board cols-2".
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", $"product-board {KolonSinifi} {(_gorunenSira.Count == 0 ? "is-idle" : null)}");
        // Every item is emitted, not just the visible ones; KalemiCiz decides which to hide.
        foreach (var kalem in _items)
        {
            KalemiCiz(builder, kalem);
        }
        builder.CloseElement();

        builder.CloseElement();

        // The notice sits outside the embed wrapper and appears only for non-blank text.
        if (!string.IsNullOrWhiteSpace(_donMesaj))
        {
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "fk-bildirim hata");
            builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _donMesaj = null));
            builder.AddContent(143, _donMesaj);
            builder.CloseElement();
        }
    }

    private void SayfaCubugunuCiz(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ff-page-bar ff-page-bar-standalone");
        builder.AddAttribute(4, "role", "tablist");
        builder.AddAttribute(5, "aria-label", "Çalışma sayfaları");

        // sayfaNo is the loop variable, so each click lambda captures its own page number.
        foreach (var sayfaNo in _sayfaNumaralari)
        {
            var aktif = _aktifSayfa == sayfaNo;

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "ff-page-pill " + (aktif ? "is-active" : null));
            builder.AddAttribute(8, "role", "presentation");

            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "type", "button");
            builder.AddAttribute(11, "class", "ff-page-pill-btn");
            builder.AddAttribute(12, "role", "tab");
            builder.AddAttribute(13, "aria-selected", aktif);
            // _aktifSayfa is not set here; it changes only when Yenile re-reads the service.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tahta.SayfaSec(sayfaNo)));
            builder.AddMarkupContent(15, "<span class=\"ff-page-dot\" aria-hidden=\"true\"></span> ");
            builder.OpenElement(16, "span");
            builder.AddContent(17, "Sayfa ");
            builder.AddContent(18, sayfaNo);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(19, " ");

            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "type", "button");
            builder.AddAttribute(22, "class", "ff-page-pill-close");
            builder.AddAttribute(23, "title", "Sayfayı kapat");
            builder.AddAttribute(24, "aria-label", $"Sayfa {sayfaNo} kapat");
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tahta.SayfaKapat(sayfaNo)));
            // Stops the close click from bubbling to outer elements.
            builder.AddEventStopPropagationAttribute(26, "onclick", true);
            builder.AddMarkupContent(27, KapatIkonu);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "type", "button");
        builder.AddAttribute(30, "class", "ff-page-new-btn");
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tahta.YeniSayfa()));
        builder.AddMarkupContent(32, EkleIkonu);
        builder.AddMarkupContent(33, "<span>Yeni Sayfa</span>");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void SekmeleriCiz(RenderTreeBuilder builder)
    {
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "ff-tab-strip");
        builder.AddAttribute(37, "role", "tablist");
        builder.AddAttribute(38, "aria-label", "Bu sayfadaki diğer ürünler");
        builder.AddMarkupContent(39, "<span class=\"ff-tab-strip-label\">Açık Sekmeler</span> ");

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "ff-tab-strip-list");
        foreach (var sekme in _sekmeler)
        {
            var baslik = Baslik(sekme);

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "ff-product-tab");
            builder.AddAttribute(44, "role", "presentation");
            // Keyed by item id so each tab keeps its DOM identity when the tab order changes.
            builder.SetKey(sekme.Id);

            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "type", "button");
            builder.AddAttribute(47, "class", "ff-product-tab-btn");
            builder.AddAttribute(48, "role", "tab");
            // Always false, because a tab exists only for items that are not visible panels.
            builder.AddAttribute(49, "aria-selected", "false");
            builder.AddAttribute(50, "title", baslik);
            // Hands the id to the service; the item becomes a panel here only after the next
            // Yenile.
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tahta.SekmeSec(sekme.Id)));
            builder.AddContent(52, baslik);
            builder.CloseElement();

            builder.AddMarkupContent(53, " ");

            builder.OpenElement(54, "button");
            builder.AddAttribute(55, "type", "button");
            builder.AddAttribute(56, "class", "ff-product-tab-close");
            builder.AddAttribute(57, "title", "Ürünü kapat");
            builder.AddAttribute(58, "aria-label", "Ürünü kapat");
            // Closing a tab removes the item from the board entirely, the same call as the panel
            // close button.
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tahta.Kaldir(sekme.Id)));
            builder.AddMarkupContent(60, KapatIkonu);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void KalemiCiz(RenderTreeBuilder builder, UrunSonucTahtaKalemi kalem)
    {
        // Hiding rules: with active page 1, an item on page 2 gets index -1 and is-hidden-page; an
        // item on page 1 missing from _gorunenSira gets is-hidden-tab; an item at index 2 gets no
        // hiding class and style order:2.
        var baskaSayfada = kalem.SayfaNo != _aktifSayfa;
        var sira = baskaSayfada ? -1 : _gorunenSira.IndexOf(kalem.Id);
        var gizlemeSinifi = baskaSayfada ? "is-hidden-page" : sira < 0 ? "is-hidden-tab" : null;
        var baslik = Baslik(kalem);

        builder.OpenElement(63, "div");
        // Exposes the item id on the slot element.
        builder.AddAttribute(64, "data-board-id", kalem.Id);
        builder.AddAttribute(65, "class",
            $"product-board-slot {gizlemeSinifi} {(_suruklenen == kalem.Id ? "is-dragging" : null)} {(_dropHedef == kalem.Id ? "is-drop-target" : null)}");
        // Hidden slots get no style attribute at all.
        builder.AddAttribute(66, "style", sira >= 0 ? $"order:{sira}" : null);
        // The whole slot listens for pointerdown; the buttons inside stop pointerdown propagation,
        // so pressing them never starts a drag.
        builder.AddAttribute(67, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, e => OnSlotPointerDown(e, kalem.Id)));
        // Keying by id keeps each slot, and the panel inside it, across reorders instead of
        // recreating them.
        builder.SetKey(kalem.Id);

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "product-board-handle is-face ff-board-header");
        builder.AddAttribute(70, "title", "Boş alandan sürükleyerek yerini değiştir");

        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "ff-board-header-top");

        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "ff-board-identity");

        builder.OpenElement(75, "button");
        builder.AddAttribute(76, "type", "button");
        // copied-flash stays on the last copied field until another copy succeeds; the keys differ
        // per field, so an item's name and barcode flash separately.
        builder.AddAttribute(77, "class", "product-board-ad is-copyable " + (_kopyalanan == AdAnahtar(kalem) ? "copied-flash" : null));
        builder.AddAttribute(78, "title", "Ürün adını kopyala");
        // The title is worked out again at click time, so the copy matches the current item data.
        builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => KopyalaAsync(Baslik(kalem), AdAnahtar(kalem))));
        builder.AddEventStopPropagationAttribute(80, "onclick", true);
        builder.AddEventStopPropagationAttribute(81, "onpointerdown", true);
        builder.AddContent(82, baslik);
        builder.CloseElement();

        // The barcode button appears only for a non-blank barcode.
        if (!string.IsNullOrWhiteSpace(kalem.Barkod))
        {
            builder.OpenElement(83, "button");
            builder.AddAttribute(84, "type", "button");
            builder.AddAttribute(85, "class", "product-board-barkod is-copyable " + (_kopyalanan == BarkodAnahtar(kalem) ? "copied-flash" : null));
            builder.AddAttribute(86, "title", "Barkodu kopyala");
            builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => KopyalaAsync(kalem.Barkod!, BarkodAnahtar(kalem))));
            builder.AddEventStopPropagationAttribute(88, "onclick", true);
            builder.AddEventStopPropagationAttribute(89, "onpointerdown", true);
            builder.AddMarkupContent(90, "<span>Barkod</span> ");
            builder.AddContent(91, kalem.Barkod);
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.AddMarkupContent(92, " ");

        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "ff-board-actions");

        // Every action except close needs a barcode; an item without one shows only the close
        // button.
        if (!string.IsNullOrWhiteSpace(kalem.Barkod))
        {
            // Read during render; OnTevziChanged re-renders when the distribution list changes.
            var tevzide = Tevziler.IsTevzi(kalem.Barkod);

            builder.OpenElement(95, "button");
            builder.AddAttribute(96, "type", "button");
            builder.AddAttribute(97, "class", "ff-board-btn eczane-don-btn");
            // The tooltip and button label come from the currently selected pharmacy software
            // info.
            builder.AddAttribute(98, "title", EczaneYazilim.SeciliBilgi.Ad + " penceresini öne getir");
            builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EczanePrograminaDon));
            builder.AddEventStopPropagationAttribute(100, "onclick", true);
            builder.AddEventStopPropagationAttribute(101, "onpointerdown", true);
            builder.AddContent(102, EczaneYazilim.SeciliBilgi.DonEtiketi);
            builder.CloseElement();

            builder.AddMarkupContent(103, " ");

            builder.OpenElement(104, "button");
            builder.AddAttribute(105, "type", "button");
            builder.AddAttribute(106, "class", "ff-board-btn product-board-tevzi-btn " + (tevzide ? "is-on" : null));
            builder.AddAttribute(107, "title", tevzide ? "Tevziden çıkar" : "Tevziye ekle");
            builder.AddAttribute(108, "aria-pressed", tevzide ? "true" : "false");
            builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TevziToggleAsync(kalem)));
            builder.AddEventStopPropagationAttribute(110, "onclick", true);
            builder.AddEventStopPropagationAttribute(111, "onpointerdown", true);
            builder.AddContent(112, tevzide ? "✓ Tevzi" : "Tevzi");
            builder.CloseElement();

            builder.AddMarkupContent(113, " ");

            builder.OpenElement(114, "button");
            builder.AddAttribute(115, "type", "button");
            // Spins only for the item named in _taramaAnim.
            builder.AddAttribute(116, "class", "ff-board-btn ff-board-icon-btn " + (_taramaAnim == kalem.Id ? "is-spinning" : null));
            builder.AddAttribute(117, "title", "Depo fiyatlarını yeniden tara");
            builder.AddAttribute(118, "aria-label", "Depo fiyatlarını yeniden tara");
            builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => YenidenTaraAsync(kalem)));
            builder.AddEventStopPropagationAttribute(120, "onclick", true);
            builder.AddEventStopPropagationAttribute(121, "onpointerdown", true);
            builder.AddMarkupContent(122, YenidenTaraIkonu);
            builder.CloseElement();
        }

        builder.OpenElement(123, "button");
        builder.AddAttribute(124, "type", "button");
        builder.AddAttribute(125, "class", "ff-board-btn ff-board-icon-btn is-close");
        builder.AddAttribute(126, "title", "Paneli kapat");
        builder.AddAttribute(127, "aria-label", "Paneli kapat");
        // Removes the item from the board through the service; the slot disappears after the next
        // Yenile.
        builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tahta.Kaldir(kalem.Id)));
        builder.AddEventStopPropagationAttribute(129, "onclick", true);
        builder.AddEventStopPropagationAttribute(130, "onpointerdown", true);
        builder.AddMarkupContent(131, KapatIkonu);
        builder.CloseElement();

        builder.CloseElement();

        builder.CloseElement();

        if (kalem.Bulgu != null)
        {
            builder.AddMarkupContent(132, GoogleBulguCipi);
        }

        builder.CloseElement();

        builder.AddMarkupContent(133, " ");

        // The panel receives only the barcode and category; its own close, distribution and
        // idle-banner parts are turned off because the slot header supplies them.
        builder.OpenComponent<UrunSonucPaneli>(134);
        builder.AddComponentParameter(135, "Barkod", kalem.Barkod);
        builder.AddComponentParameter(136, "KayitKategori", kalem.Kategori);
        builder.AddComponentParameter(137, "ShowClose", false);
        builder.AddComponentParameter(138, "ShowTevzi", false);
        builder.AddComponentParameter(139, "ShowIdleBanner", false);
        // The component is keyed by item id too, so a reorder moves the existing panel instead of
        // rebuilding it.
        builder.SetKey(kalem.Id);
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Created before the first render so OnAfterRenderAsync can pass it to script.
        _jsRef = DotNetObjectReference.Create(this);
        // OnParametersSet, which follows, fills the local lists before the first render; later
        // service changes refresh them.
        Tahta.Changed += OnChanged;
        Tevziler.Changed += OnTevziChanged;
    }

    /// <summary>
    /// Reads the lists for the first parameters, and again for a parent that changes Sayfa.
    /// </summary>
    protected override void OnParametersSet() => Yenile();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            // Only on the first render: start the name-chip watch and the width watch (threshold
            // 1280, with this instance's owner key). The chips are refitted after every render.
            if (firstRender)
            {
                await JS.InvokeVoidAsync("otcFiyat.watchProductNameChips");
                if (_jsRef is not null)
                {
                    await JS.InvokeVoidAsync("otcFiyat.watchBoardWidth", _jsRef, 1280, _izlemeSahibi);
                }
            }

            await JS.InvokeVoidAsync("otcFiyat.fitProductNameChips");
        }
        catch
        {
            /* prerender */
        }
    }

    /// <summary>
    /// The service event can fire outside the renderer's context, so InvokeAsync moves the work
    /// back onto it. Yenile runs before StateHasChanged so the render sees fresh lists.
    /// </summary>
    private void OnChanged() => InvokeAsync(() =>
    {
        Yenile();
        StateHasChanged();
    });

    /// <summary>
    /// Distribution changes do not alter the board lists, so only a re-render is needed.
    /// </summary>
    private void OnTevziChanged() => InvokeAsync(StateHasChanged);

    [JSInvokable]
    public void GenisEkranDegisti(bool genis) => Tahta.GorunenLimitiAyarla(genis ? 2 : 1);

    /// <summary>Sayfa, görünen panel ve sekme listelerini tahtadan yeniden okur.</summary>
    private void Yenile()
    {
        // Page numbers and the active page are copied first, because the candidate filter below
        // depends on _aktifSayfa.
        _sayfaNumaralari = Tahta.SayfaNumaralari().ToList();
        _aktifSayfa = Tahta.AktifSayfaNo;

        _items = Sayfa is null
            ? Tahta.GetItems().ToList()
            : Tahta.GetItems(Sayfa.Value).ToList();
        // Candidates are items of the filtered set that sit on the active page.
        var gorunenAdaylari = _items.Where(x => x.SayfaNo == _aktifSayfa).Select(x => x.Id).ToHashSet();
        // Takes the service's visible order, keeps only candidates, and cuts it to the limit. For
        // example, with order [a, b, c], all on the active page, and a limit of 2, the result is
        // [a, b], and c can only appear as a tab.
        _gorunenSira = Tahta.GetGorunenSirasi().Where(gorunenAdaylari.Contains).Take(Tahta.GorunenLimit).ToList();
        // Tabs follow the service's tab order minus the visible ids. Ids with no matching item in
        // _items yield null from FirstOrDefault and are dropped by OfType.
        _sekmeler = Tahta.GetSekmeSirasi()
            .Where(id => !_gorunenSira.Contains(id))
            .Select(id => _items.FirstOrDefault(x => x.Id == id))
            .OfType<UrunSonucTahtaKalemi>()
            .ToList();
    }

    /// <summary>Barkodu yeniden taratır; düğmede kısa bir dönme animasyonu gösterir.</summary>
    private async Task YenidenTaraAsync(UrunSonucTahtaKalemi kalem)
    {
        // The rescan is requested first; the spin then runs for 800 ms regardless of how long the
        // scan takes.
        Tahta.YenidenTara(kalem.Barkod);
        _taramaAnim = kalem.Id;
        StateHasChanged();
        await Task.Delay(TimeSpan.FromMilliseconds(800));
        // Stops here if the component was disposed during the delay.
        if (_disposed)
        {
            return;
        }
        // Clears the spin only if no later rescan took it over, so a newer spin is not cut short.
        if (_taramaAnim == kalem.Id)
        {
            _taramaAnim = null;
        }
        // The render is requested through InvokeAsync because the code now runs after an await.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Uses the trimmed title when ProductDisplayName accepts it, otherwise the barcode, and "Ürün"
    /// when the barcode is null too.
    /// </summary>
    private static string Baslik(UrunSonucTahtaKalemi kalem) =>
        ProductDisplayName.IsUsable(kalem.Baslik, kalem.Barkod)
            ? kalem.Baslik!.Trim()
            : kalem.Barkod ?? "Ürün";

    /// <summary>
    /// Prefixed keys keep an item's name and barcode highlight keys distinct, e.g. "ad:x" versus
    /// "barkod:x".
    /// </summary>
    private static string AdAnahtar(UrunSonucTahtaKalemi kalem) => "ad:" + kalem.Id;

    private static string BarkodAnahtar(UrunSonucTahtaKalemi kalem) => "barkod:" + kalem.Id;

    private async Task KopyalaAsync(string metin, string anahtar)
    {
        // Blank text is neither copied nor highlighted.
        if (string.IsNullOrWhiteSpace(metin))
        {
            return;
        }

        try
        {
            // If the script call throws, _kopyalanan is left unchanged and no highlight appears.
            await JS.InvokeVoidAsync("otcFiyat.copyText", metin);
            _kopyalanan = anahtar;
            StateHasChanged();
        }
        catch
        {
            /* kopyalanamazsa sessizce geç */
        }
    }

    private async Task TevziToggleAsync(UrunSonucTahtaKalemi kalem)
    {
        // Distribution is keyed by barcode, so an item without one is ignored.
        if (string.IsNullOrWhiteSpace(kalem.Barkod))
        {
            return;
        }

        await Tevziler.ToggleAsync(kalem.Barkod!, Baslik(kalem));
    }

    /// <summary>Sol tuşla sürükleme kaynağına basılınca panelin sürüklenmesini başlatır.</summary>
    private async Task OnSlotPointerDown(PointerEventArgs e, string id)
    {
        // Only the primary button (0) starts a drag, and only while the script reference exists.
        if (e.Button != 0 || _jsRef is null)
        {
            return;
        }

        // Script decides from the pointer coordinates whether the press landed on a drag-source
        // area; otherwise nothing starts.
        if (!await JS.InvokeAsync<bool>("otcFiyat.isBoardDragSource", e.ClientX, e.ClientY))
        {
            return;
        }

        // Local drag state is set before script starts tracking, so the callbacks see the dragged
        // id.
        _suruklenen = id;
        _dropHedef = null;
        await JS.InvokeVoidAsync("otcFiyat.startBoardDrag", _jsRef);
    }

    [JSInvokable]
    public void BoardDragOver(string? hedefId)
    {
        // Hovering nothing, or the dragged slot itself, clears the target. Returning early when
        // the target is unchanged avoids a re-render on every pointer move.
        var dropHedef = hedefId is not null && hedefId != _suruklenen ? hedefId : null;
        if (_dropHedef == dropHedef)
        {
            return;
        }

        _dropHedef = dropHedef;
        // Called from script, so the render goes through InvokeAsync.
        InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public void BoardDrop(string? hedefId)
    {
        // A drop with no dragged id or no target only resets the drag state.
        if (_suruklenen is not null && hedefId is not null)
        {
            Tahta.Tasi(_suruklenen, hedefId);
        }

        _suruklenen = null;
        _dropHedef = null;
        // Refreshes explicitly, so the moved order shows even before any Changed event arrives.
        Yenile();
        InvokeAsync(StateHasChanged);
    }

    public async ValueTask DisposeAsync()
    {
        // Set before anything else so a pending rescan continuation returns early.
        _disposed = true;
        Tahta.Changed -= OnChanged;
        Tevziler.Changed -= OnTevziChanged;
        try
        {
            // Both calls share one try, so if stopping the drag fails, the width watch is not
            // removed.
            await JS.InvokeVoidAsync("otcFiyat.stopBoardDrag");
            await JS.InvokeVoidAsync("otcFiyat.unwatchBoardWidth", _izlemeSahibi);
        }
        catch
        {
            /* prerender / bağlantı kapanmış */
        }

        // Released only after the script calls, because script holds this reference for its
        // callbacks.
        _jsRef?.Dispose();
        _jsRef = null;
    }
}
