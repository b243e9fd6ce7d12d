/*
 * Shows a modal first-run dialog, built by hand with a RenderTreeBuilder, that collects usernames,
 * passwords and, for some sources, a pharmacy code, and then hands them to
 * Settings.SaveDepoAyarlariAsync. Whether the dialog is open is decided only in Degerlendir. That
 * method reruns whenever the auth, user, depot-credential or navigation services raise an event.
 * The dialog moves through three steps held in _adim: main depots, marketplaces, and a done page.
 * Every input card writes straight into one shared WizardForm through its WizardDepoEntry.
 * Skipping remembers the current account id so the dialog stays closed for that account, and
 * Dispose unhooks all five event handlers.
 */
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Services.Auth;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace EczaneOtcFiyat.Api.Components;

/// <summary>
/// İlk kurulum sihirbazı: kimlik doğrulaması geçtikten sonra depo bilgisi hiç yoksa açılır
/// ve admin'i 3 adımda yönlendirir: 1) Ana depolar 2) Pazaryerleri 3) Hazır.
/// </summary>
public class KurulumSihirbaziHost : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private UserAccessService User { get; set; } = default!;
    [Inject] private ILicenseAuthService Auth { get; set; } = default!;
    [Inject] private DepotCredentialService DepotSync { get; set; } = default!;
    [Inject] private DesktopSettingsService Settings { get; set; } = default!;

    /// <summary>
    /// Single backing store for every field. Both entry lists point at its sub-objects, so what the
    /// user types on a card and what the save call reads are the same instances.
    /// </summary>
    private readonly WizardForm _form = new();
    /// <summary>
    /// The order of this list is the order the cards render on step 1; the marketplace list below
    /// works the same way on step 2.
    /// </summary>
    private readonly List<WizardDepoEntry> _anaDepolar = new();
    private readonly List<WizardDepoEntry> _pazaryerleri = new();
    /// <summary>
    /// When false, BuildRenderTree emits nothing at all, so the component costs no markup while
    /// closed.
    /// </summary>
    private bool _acik;
    /// <summary>
    /// Ranges from 1 to 3. Step 3 is the done page, and while it is shown Degerlendir leaves the
    /// dialog alone.
    /// </summary>
    private int _adim = 1;
    /// <summary>
    /// True for the duration of a save; it disables the skip, back and save buttons and swaps the
    /// save label for a spinner.
    /// </summary>
    private bool _kaydediliyor;
    /// <summary>
    /// Snapshot of ToplamDoluSayisi taken at a successful save, shown on the done page.
    /// </summary>
    private int _kaydedilenSayi;
    private string? _hataMesaji;
    /// <summary>
    /// Account for which the user pressed skip. It is cleared only when Degerlendir sees the app
    /// not signed in, locked or not the desktop app.
    /// </summary>
    private Guid? _atlananHesapId;

    /// <summary>
    /// The entries are built here, not in field initializers, because C# does not let a field
    /// initializer read the instance field _form.
    /// </summary>
    protected override void OnInitialized()
    {
        // Entries with LinkCodeGoster true get an extra pharmacy code input, and HazirMi counts
        // them as ready only once that code is filled too. A null KullaniciAdiIpucu falls back to
        // the caller's generic placeholder.
        _anaDepolar.AddRange(new[]
        {
            new WizardDepoEntry("bek",     "BEK Depo",        _form.BekDepo,       KullaniciAdiIpucu: null),
            new WizardDepoEntry("selcuk",  "Selçuk Ecza",     _form.SelcukEcza,    KullaniciAdiIpucu: null),
            new WizardDepoEntry("nevzat",  "Nevzat Ecza",     _form.NevzatEcza,    LinkCodeGoster: true),
            new WizardDepoEntry("alliance","Alliance Depo",   _form.AllianceDepo,  LinkCodeGoster: true),
            new WizardDepoEntry("sancak",  "Sancak Ecza",     _form.SancakEcza,    KullaniciAdiIpucu: null),
        });

        _pazaryerleri.AddRange(new[]
        {
            new WizardDepoEntry("farmazon",   "Farmazon",   _form.Farmazon,   KullaniciAdiIpucu: null),
            new WizardDepoEntry("ecza1",      "Ecza1",      _form.Ecza1,      KullaniciAdiIpucu: "Kullanıcı adı, e-posta veya GLN"),
            new WizardDepoEntry("farmaborsa", "Farmaborsa", _form.FarmaBorsa, KullaniciAdiIpucu: "E-posta veya kullanıcı adı"),
            new WizardDepoEntry("capsule",    "Capsule",    _form.Capsule,    KullaniciAdiIpucu: "Kullanıcı adı veya GLN"),
            new WizardDepoEntry("novadan",    "Novadan",    _form.Novadan,    KullaniciAdiIpucu: "E-posta veya kullanıcı adı (GLN değil)"),
        });

        // All service events share OnStateChanged, so any sign-in, permission or credential change
        // re-evaluates visibility. Each subscription must have a matching removal in Dispose.
        Auth.StateChanged += OnStateChanged;
        User.Changed += OnStateChanged;
        DepotSync.Changed += OnStateChanged;
        DepotSync.SyncCompleted += OnStateChanged;
        Navigation.LocationChanged += OnLocationChanged;
        // Evaluates once at start so the dialog can already be open on the first render.
        Degerlendir();
    }

    /// <summary>
    /// Sequence numbers are fixed literals per call site, as Blazor's diffing expects. Helpers wrap
    /// their output in OpenRegion, so each helper can restart its own numbering at 0 without
    /// clashing with the caller.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (!_acik)
        {
            return;
        }

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "ff-wizard-backdrop");
        b.AddAttribute(2, "role", "dialog");
        b.AddAttribute(3, "aria-modal", "true");
        // Must match the id given to the h2 in RenderBaslik, or the dialog loses its accessible
        // name.
        b.AddAttribute(4, "aria-labelledby", "ff-wizard-title");

        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "ff-wizard-dialog");

        RenderBaslik(b, 7);
        RenderAdimlar(b, 8);

        b.AddMarkupContent(9,
            "<div class=\"ff-wizard-security-bar\">" +
            "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">" +
            "<path d=\"M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z\"></path>\n<path d=\"m9 12 2 2 4-4\"></path></svg>\n" +
            "<span><strong>Uçtan Uca Koruma:</strong> Depo şifreleriniz hesap bazlı <strong>AES-256-GCM</strong> anahtarlarıyla şifrelenerek saklanır; yalnızca eczanenizin yetkili bilgisayarlarında çözülür.\n</span></div>");

        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "ff-wizard-body");
        if (_adim == 1)
        {
            b.AddMarkupContent(12,
                "<div class=\"ff-wizard-section-intro\"><h3>Çalıştığınız Ecza Depolarını Girin</h3>\n" +
                "<p>Yalnızca kullandığınız depoları doldurmanız yeterlidir; diğerlerini boş bırakabilirsiniz.</p></div>");
            b.OpenElement(13, "div");
            b.AddAttribute(14, "class", "ff-wizard-grid");
            // Every card is emitted under the same sequence number 15 inside its own region. The
            // diff matches cards by position, which holds because the list order never changes.
            foreach (var depo in _anaDepolar)
            {
                RenderDepoKarti(b, 15, depo, "Depo kullanıcı adınız", "Depo şifreniz");
            }
            b.CloseElement();
        }
        else if (_adim == 2)
        {
            b.AddMarkupContent(16,
                "<div class=\"ff-wizard-section-intro\"><h3>Pazaryeri Hesaplarınız (İsteğe Bağlı)</h3>\n" +
                "<p>Kullandığınız pazaryerlerini ekleyebilir veya boş bırakıp doğrudan kaydı tamamlayabilirsiniz.</p></div>");
            b.OpenElement(17, "div");
            b.AddAttribute(18, "class", "ff-wizard-grid");
            foreach (var depo in _pazaryerleri)
            {
                RenderDepoKarti(b, 19, depo, "Kullanıcı adınız", "Şifreniz");
            }
            b.CloseElement();
        }
        else
        {
            RenderTamamlandi(b, 20);
        }
        b.CloseElement();

        // The error box sits outside the step branches, so a save error stays visible after moving
        // back and forth between steps 1 and 2.
        if (!string.IsNullOrWhiteSpace(_hataMesaji))
        {
            b.OpenElement(21, "div");
            b.AddAttribute(22, "class", "alert alert-error ff-wizard-error");
            b.AddContent(23, _hataMesaji);
            b.CloseElement();
        }

        RenderAltBilgi(b, 24);

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// The skip button is hidden on the done page and disabled while a save is running, so a skip
    /// cannot close the dialog mid-save.
    /// </summary>
    private void RenderBaslik(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "header");
        b.AddAttribute(1, "class", "ff-wizard-header");
        b.AddMarkupContent(2,
            "<div class=\"ff-wizard-head-left\"><div class=\"ff-wizard-brand-badge\" aria-hidden=\"true\">" +
            "<img src=\"_content/EczaneOtcFiyat.Api/images/brand-mark.png?v=6\" alt></div>\n" +
            "<div><h2 id=\"ff-wizard-title\" class=\"ff-wizard-title\">FarmaFiyat Hızlı Kurulum</h2>\n" +
            "<p class=\"ff-wizard-subtitle\">\nDepo bilgilerinizi bir kez girin; aynı hesapla kurduğunuz tüm bilgisayarlarda otomatik açılsın.\n</p></div></div>");
        if (_adim < 3)
        {
            b.OpenElement(3, "button");
            b.AddAttribute(4, "type", "button");
            b.AddAttribute(5, "class", "ff-wizard-skip-top");
            b.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Atla));
            b.AddAttribute(7, "disabled", _kaydediliyor);
            b.AddContent(8, "Şimdilik Atla");
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseRegion();
    }

    private void RenderAdimlar(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "ff-wizard-stepper");
        b.AddAttribute(2, "aria-label", "Kurulum adımları");
        // Each step gets a state class and a label. With _adim = 2, step one is "is-done" with a
        // check mark, step two is "is-active" showing "2", and step three has no state class and
        // shows "3". Only step 3 gets both classes at once.
        RenderAdim(b, 3, _adim == 1 ? "is-active" : _adim > 1 ? "is-done" : null, _adim > 1 ? "✓" : "1", "Ana Ecza Depoları");
        RenderAdimCizgisi(b, 4, _adim > 1);
        RenderAdim(b, 5, _adim == 2 ? "is-active" : _adim > 2 ? "is-done" : null, _adim > 2 ? "✓" : "2", "Pazaryerleri (İsteğe Bağlı)");
        RenderAdimCizgisi(b, 6, _adim > 2);
        RenderAdim(b, 7, _adim == 3 ? "is-active is-done" : null, _adim == 3 ? "✓" : "3", "Hazır");
        b.CloseElement();
        b.CloseRegion();
    }

    private static void RenderAdim(RenderTreeBuilder b, int seq, string? durum, string numara, string metin)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        // Concatenating a null durum gives "ff-wizard-step " with a trailing space, which is still
        // a valid class list.
        b.AddAttribute(1, "class", "ff-wizard-step " + durum);
        b.OpenElement(2, "span");
        b.AddAttribute(3, "class", "ff-wizard-step-num");
        b.AddContent(4, numara);
        b.CloseElement();
        b.OpenElement(5, "span");
        b.AddAttribute(6, "class", "ff-wizard-step-text");
        b.AddContent(7, metin);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    private static void RenderAdimCizgisi(RenderTreeBuilder b, int seq, bool tamam)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "span");
        b.AddAttribute(1, "class", "ff-wizard-step-line " + (tamam ? "is-done" : null));
        b.AddAttribute(2, "aria-hidden", "true");
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// HazirMi is read once and drives both the card's "is-ready" class and the ready pill. Element
    /// ids are built from Anahtar, so each label's for attribute points at its own input.
    /// </summary>
    private void RenderDepoKarti(RenderTreeBuilder b, int seq, WizardDepoEntry depo, string kullaniciIpucu, string sifreIpucu)
    {
        var doluMu = depo.HazirMi;
        b.OpenRegion(seq);
        b.OpenElement(0, "article");
        b.AddAttribute(1, "class", "ff-wizard-card " + (doluMu ? "is-ready" : null));

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "ff-wizard-card-head");
        b.OpenElement(4, "h4");
        b.AddContent(5, depo.Baslik);
        b.CloseElement();
        if (doluMu)
        {
            b.AddMarkupContent(6, "<span class=\"ff-wizard-ready-pill\">Hazır</span>");
        }
        b.CloseElement();

        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "ff-wizard-fields");

        if (depo.LinkCodeGoster)
        {
            var kodId = "wiz-" + depo.Anahtar + "-code";
            b.OpenElement(9, "div");
            b.AddAttribute(10, "class", "ff-wizard-field");
            RenderEtiket(b, 11, kodId, "Eczane Kodu");
            // The code field exists only for entries flagged with LinkCodeGoster; for every other
            // entry, LinkCode stays empty and is ignored by HazirMi.
            RenderGirdi(b, 12, kodId, null, "Örn: 1234", depo.Form.LinkCode, v => depo.Form.LinkCode = v);
            b.CloseElement();
        }

        var kullaniciId = "wiz-" + depo.Anahtar + "-user";
        b.OpenElement(13, "div");
        b.AddAttribute(14, "class", "ff-wizard-field");
        RenderEtiket(b, 15, kullaniciId, "Kullanıcı Adı");
        // A source-specific hint, such as one that mentions a GLN, takes priority over the generic
        // placeholder passed in by the step.
        RenderGirdi(b, 16, kullaniciId, null, depo.KullaniciAdiIpucu ?? kullaniciIpucu, depo.Form.Username, v => depo.Form.Username = v);
        b.CloseElement();

        var sifreId = "wiz-" + depo.Anahtar + "-pass";
        b.OpenElement(17, "div");
        b.AddAttribute(18, "class", "ff-wizard-field");
        RenderEtiket(b, 19, sifreId, "Şifre");
        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "ff-wizard-pass-wrap");
        // The input type flips between text and password on each render, based on the entry's
        // SifreGorunur flag.
        RenderGirdi(b, 22, sifreId, depo.SifreGorunur ? "text" : "password", sifreIpucu, depo.Form.Password, v => depo.Form.Password = v);
        b.OpenElement(23, "button");
        b.AddAttribute(24, "type", "button");
        b.AddAttribute(25, "class", "ff-wizard-eye-btn");
        b.AddAttribute(26, "title", depo.SifreGorunur ? "Şifreyi gizle" : "Şifreyi göster");
        // Toggling the flag on the entry object is enough: the EventCallback triggers a rerender,
        // which flips the input type and the button text.
        b.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { depo.SifreGorunur = !depo.SifreGorunur; }));
        b.AddContent(28, depo.SifreGorunur ? "Gizle" : "Göster");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    private static void RenderEtiket(RenderTreeBuilder b, int seq, string hedefId, string metin)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "label");
        b.AddAttribute(1, "for", hedefId);
        b.AddContent(2, metin);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Hand-written equivalent of binding on input. The value is formatted from the current string,
    /// and CreateBinder calls ata with each new keystroke value. SetUpdatesAttributeName marks
    /// value as browser-updated, so the diff does not overwrite what the user is typing. A null tur
    /// adds no type attribute, which leaves the browser default.
    /// </summary>
    private void RenderGirdi(RenderTreeBuilder b, int seq, string id, string? tur, string ipucu, string deger, Action<string> ata)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "input");
        b.AddAttribute(1, "id", id);
        b.AddAttribute(2, "class", "settings-input");
        if (tur is not null)
        {
            b.AddAttribute(3, "type", tur);
        }
        b.AddAttribute(4, "placeholder", ipucu);
        b.AddAttribute(5, "value", BindConverter.FormatValue(deger));
        b.AddAttribute(6, "oninput", EventCallback.Factory.CreateBinder(this, ata, deger));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseRegion();
    }

    private void RenderTamamlandi(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "ff-wizard-done");
        b.AddMarkupContent(2,
            "<div class=\"ff-wizard-done-icon\" aria-hidden=\"true\">" +
            "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.4\" stroke-linecap=\"round\" stroke-linejoin=\"round\">" +
            "<path d=\"M22 11.08V12a10 10 0 1 1-5.93-9.14\"></path>\n<polyline points=\"22 4 12 14.01 9 11.01\"></polyline></svg></div>\n" +
            "<h3>FarmaFiyat Kullanıma Hazır!</h3>\n");

        b.OpenElement(3, "p");
        b.AddAttribute(4, "class", "ff-wizard-done-desc");
        b.OpenElement(5, "strong");
        // Shows the snapshot taken at save time, not a live count.
        b.AddContent(6, _kaydedilenSayi);
        b.AddContent(7, " depo / pazaryeri");
        b.CloseElement();
        b.AddMarkupContent(8,
            " hesabınız şifreli olarak kaydedildi.\n" +
            "Eczanenizdeki diğer bilgisayarlarda aynı hesapla giriş yaptığınızda bu bilgiler otomatik olarak yüklenecek.\n");
        b.CloseElement();

        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "ff-wizard-shortcuts");
        // Both shortcuts go through BitirVeGit, so the dialog closes before navigation moves to
        // the target settings page.
        RenderKisayol(b, 11, "/ayarlar/mobil", "Telefon Bağla (QR Kod)", "Müşteri yanındayken telefon kamerasıyla barkod okutun.");
        RenderKisayol(b, 12, "/ayarlar/urune-git", "Google Chrome Eklentisi", "Depo sayfalarına tek tıkla geçiş ve otomatik oturum.");
        b.CloseElement();

        b.CloseElement();
        b.CloseRegion();
    }

    private void RenderKisayol(RenderTreeBuilder b, int seq, string yol, string baslik, string aciklama)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", "ff-wizard-shortcut-card");
        b.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { BitirVeGit(yol); }));
        b.OpenElement(4, "strong");
        b.AddContent(5, baslik);
        b.CloseElement();
        b.OpenElement(6, "span");
        b.AddContent(7, aciklama);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// The footer changes per step: step 1 shows a counter, a next button and save; step 2 shows
    /// back, a counter and save; step 3 shows only the finish button. The empty div on step 3 keeps
    /// the button in the same place in the footer layout.
    /// </summary>
    private void RenderAltBilgi(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "footer");
        b.AddAttribute(1, "class", "ff-wizard-footer");
        if (_adim == 1)
        {
            b.OpenElement(2, "div");
            b.AddAttribute(3, "class", "ff-wizard-counter");
            b.AddContent(4, "Doldurulan kaynak: ");
            b.OpenElement(5, "strong");
            b.AddContent(6, ToplamDoluSayisi);
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(7, "div");
            b.AddAttribute(8, "class", "ff-wizard-actions");
            b.OpenElement(9, "button");
            b.AddAttribute(10, "type", "button");
            b.AddAttribute(11, "class", "ff-wizard-btn-secondary");
            // Moving to step 2 needs no validation and loses nothing, because the entries keep
            // living in _form.
            b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _adim = 2; }));
            b.AddContent(13, "Pazaryerlerine Geç");
            b.CloseElement();
            RenderKaydetButonu(b, 14, "Kaydet ve Başla");
            b.CloseElement();
        }
        else if (_adim == 2)
        {
            b.OpenElement(15, "button");
            b.AddAttribute(16, "type", "button");
            b.AddAttribute(17, "class", "ff-wizard-btn-secondary");
            b.AddAttribute(18, "disabled", _kaydediliyor);
            // Back is disabled while saving, so the step cannot change under a running save.
            b.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _adim = 1; }));
            b.AddContent(20, "← Ana Depolara Dön");
            b.CloseElement();

            b.OpenElement(21, "div");
            b.AddAttribute(22, "class", "ff-wizard-actions");
            b.OpenElement(23, "span");
            b.AddAttribute(24, "class", "ff-wizard-counter");
            b.AddContent(25, "Doldurulan: ");
            b.OpenElement(26, "strong");
            b.AddContent(27, ToplamDoluSayisi);
            b.CloseElement();
            b.CloseElement();
            RenderKaydetButonu(b, 28, "Kaydet ve Tamamla");
            b.CloseElement();
        }
        else
        {
            b.AddMarkupContent(29, "<div></div>");
            b.OpenElement(30, "button");
            b.AddAttribute(31, "type", "button");
            b.AddAttribute(32, "class", "search-button ff-wizard-btn-primary");
            b.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { BitirVeGit("/"); }));
            b.AddContent(34, "Fiyat Sorgulamaya Başla");
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Both steps use the same handler, which always saves the main depots and the marketplaces
    /// together. The button stays disabled until at least one card is ready.
    /// </summary>
    private void RenderKaydetButonu(RenderTreeBuilder b, int seq, string metin)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", "search-button ff-wizard-btn-primary");
        b.AddAttribute(3, "disabled", _kaydediliyor || ToplamDoluSayisi == 0);
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KaydetVeTamamlaAsync));
        if (_kaydediliyor)
        {
            b.AddMarkupContent(5, "<span class=\"spinner\"></span>\n<span>Şifrelenip Kaydediliyor...</span>");
        }
        else
        {
            b.OpenElement(6, "span");
            b.AddContent(7, metin);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Counts ready cards across both lists, whichever step is shown. For example, two main depots
    /// with a username and password plus one marketplace with only a username give 2.
    /// </summary>
    private int ToplamDoluSayisi =>
        _anaDepolar.Count(d => d.HazirMi) + _pazaryerleri.Count(d => d.HazirMi);

    /// <summary>
    /// Service events can be raised off the renderer's dispatcher, so the re-evaluation and
    /// rerender are marshalled through InvokeAsync; the returned task is not awaited.
    /// </summary>
    private void OnStateChanged() => InvokeAsync(() =>
    {
        Degerlendir();
        StateHasChanged();
    });

    /// <summary>
    /// Navigation reruns the same check, so moving to the login or expired-license page hides the
    /// dialog.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e) => InvokeAsync(() =>
    {
        Degerlendir();
        StateHasChanged();
    });

    /// <summary>
    /// The checks run in order and the first match wins. Some cases close the dialog, some leave it
    /// exactly as it is, and only the last case opens it.
    /// </summary>
    private void Degerlendir()
    {
        // Once the done page is showing, or while a save runs, later events cannot close it. For
        // instance, the save applies the saved credentials (raising Changed) before it returns, and
        // HasAnyConfiguredDepot would otherwise close the dialog before the user sees the summary.
        if (_acik && (_adim == 3 || _kaydediliyor)) return;

        // Losing sign-in also forgets the skipped account, so a later sign-in can show the dialog
        // again.
        if (!Settings.IsDesktopApp || !Auth.IsAuthenticated || Auth.IsLocked)
        {
            _acik = false;
            _atlananHesapId = null;
            return;
        }

        // The path is normalised before comparing. For example, a base-relative "Login/" becomes
        // "login" and matches.
        var yol = Navigation.ToBaseRelativePath(Navigation.Uri).Trim('/').ToLowerInvariant();
        if (yol is "login" or "license-expired")
        {
            _acik = false;
            return;
        }

        if (!User.Has("depot.credentials"))
        {
            _acik = false;
            return;
        }

        // Until the initial sync is verified, _acik is left untouched. The dialog neither opens on
        // a store that may still be empty nor closes if it is already open.
        if (!DepotSync.InitialSyncVerified)
        {
            return;
        }

        if (DepotSync.HasAnyConfiguredDepot())
        {
            _acik = false;
            return;
        }

        // If the user skipped for this account, the state is left as it is. A null AccountId never
        // matches, so an account without an id can have the dialog reopen.
        var secilenHesap = Auth.Current?.AccountId;
        if (secilenHesap is not null && _atlananHesapId == secilenHesap)
        {
            return;
        }

        // The state is reset only on the transition to open. Re-evaluations while the dialog is
        // already open keep the current step, the typed values and any error.
        if (!_acik)
        {
            _adim = 1;
            _hataMesaji = null;
            _acik = true;
        }
    }

    /// <summary>
    /// No explicit StateHasChanged is needed, because this runs from an EventCallback, which
    /// rerenders afterwards.
    /// </summary>
    private void Atla()
    {
        _atlananHesapId = Auth.Current?.AccountId;
        _acik = false;
    }

    private async Task KaydetVeTamamlaAsync()
    {
        _hataMesaji = null;
        // Repeats the button's disabled rule for the case where the handler runs with nothing
        // filled in.
        if (ToplamDoluSayisi == 0)
        {
            _hataMesaji = "Devam etmek için en az bir depo veya pazaryeri bilgisi girin ya da 'Şimdilik Atla'yı seçin.";
            return;
        }

        // Blazor rerenders at the first await of an async EventCallback, so the spinner and the
        // disabled buttons appear while the calls below run.
        _kaydediliyor = true;
        try
        {
            // Waits up to six seconds for DepotSync to load, with no cancellation token, before
            // saving.
            await DepotSync.EnsureLoadedAsync(TimeSpan.FromSeconds(6), default);

            // All ten sources are sent on every save. Cards left blank go out as empty strings,
            // because WizardDepoFields never holds null.
            await Settings.SaveDepoAyarlariAsync(new DesktopSettingsService.DepoAyarlariKayit
            {
                SancakEcza = new DesktopSettingsService.DepoCredentialKayit { Username = _form.SancakEcza.Username, Password = _form.SancakEcza.Password },
                AllianceDepo = new DesktopSettingsService.AllianceCredentialKayit { LinkCode = _form.AllianceDepo.LinkCode, Username = _form.AllianceDepo.Username, Password = _form.AllianceDepo.Password },
                SelcukEcza = new DesktopSettingsService.DepoCredentialKayit { Username = _form.SelcukEcza.Username, Password = _form.SelcukEcza.Password },
                NevzatEcza = new DesktopSettingsService.AllianceCredentialKayit { LinkCode = _form.NevzatEcza.LinkCode, Username = _form.NevzatEcza.Username, Password = _form.NevzatEcza.Password },
                BekDepo = new DesktopSettingsService.DepoCredentialKayit { Username = _form.BekDepo.Username, Password = _form.BekDepo.Password },
                Farmazon = new DesktopSettingsService.DepoCredentialKayit { Username = _form.Farmazon.Username, Password = _form.Farmazon.Password },
                Ecza1 = new DesktopSettingsService.DepoCredentialKayit { Username = _form.Ecza1.Username, Password = _form.Ecza1.Password },
                FarmaBorsa = new DesktopSettingsService.DepoCredentialKayit { Username = _form.FarmaBorsa.Username, Password = _form.FarmaBorsa.Password },
                Capsule = new DesktopSettingsService.DepoCredentialKayit { Username = _form.Capsule.Username, Password = _form.Capsule.Password },
                Novadan = new DesktopSettingsService.DepoCredentialKayit { Username = _form.Novadan.Username, Password = _form.Novadan.Password },
            });

            // The count is taken before switching to step 3, and the done page shows that value.
            _kaydedilenSayi = ToplamDoluSayisi;
            _adim = 3;
        }
        catch (DepotCredentialException ex)
        {
            _hataMesaji = ex.Message;
        }
        catch (Exception)
        {
            _hataMesaji = "Depo bilgileri kaydedilemedi. İnternet bağlantınızı kontrol edip tekrar deneyin.";
        }
        finally
        {
            // Runs on success and failure alike, so the buttons are always re-enabled.
            _kaydediliyor = false;
        }
    }

    /// <summary>
    /// Resetting _adim to 1 releases the done-page lock in Degerlendir. The LocationChanged event
    /// raised by NavigateTo then re-evaluates visibility against the newly saved state.
    /// </summary>
    private void BitirVeGit(string yol)
    {
        _acik = false;
        _adim = 1;
        Navigation.NavigateTo(yol);
    }

    /// <summary>
    /// Removes exactly the five handlers added in OnInitialized. The services can outlive this
    /// component, so skipping a removal would keep the component alive and still handling events
    /// after disposal.
    /// </summary>
    public void Dispose()
    {
        Auth.StateChanged -= OnStateChanged;
        User.Changed -= OnStateChanged;
        DepotSync.Changed -= OnStateChanged;
        DepotSync.SyncCompleted -= OnStateChanged;
        Navigation.LocationChanged -= OnLocationChanged;
    }

    /// <summary>
    /// One field set per source. KaydetVeTamamlaAsync maps each property by name onto the save
    /// payload, so a new source needs an entry here, in one of the lists and in that mapping.
    /// </summary>
    private sealed class WizardForm
    {
        public WizardDepoFields SancakEcza { get; } = new();
        public WizardDepoFields AllianceDepo { get; } = new();
        public WizardDepoFields SelcukEcza { get; } = new();
        public WizardDepoFields NevzatEcza { get; } = new();
        public WizardDepoFields BekDepo { get; } = new();
        public WizardDepoFields Farmazon { get; } = new();
        public WizardDepoFields Ecza1 { get; } = new();
        public WizardDepoFields FarmaBorsa { get; } = new();
        public WizardDepoFields Capsule { get; } = new();
        public WizardDepoFields Novadan { get; } = new();
    }

    /// <summary>
    /// Defaulting to empty strings keeps HazirMi and the save payload free of null checks.
    /// </summary>
    private sealed class WizardDepoFields
    {
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string LinkCode { get; set; } = string.Empty;
    }

    /// <summary>
    /// A primary constructor whose capitalised parameter names serve as the named arguments used in
    /// OnInitialized. SifreGorunur is the only mutable part of an entry; everything else is fixed
    /// when the entry is built.
    /// </summary>
    private sealed class WizardDepoEntry(string anahtar, string baslik, WizardDepoFields form, bool LinkCodeGoster = false, string? KullaniciAdiIpucu = null)
    {
        public string Anahtar { get; } = anahtar;
        public string Baslik { get; } = baslik;
        public WizardDepoFields Form { get; } = form;
        public bool LinkCodeGoster { get; } = LinkCodeGoster;
        public string? KullaniciAdiIpucu { get; } = KullaniciAdiIpucu;
        public bool SifreGorunur { get; set; }
        /// <summary>
        /// Whitespace counts as empty. For example, username "a" with password " " is not ready,
        /// and a code-flagged entry also needs a non-blank LinkCode.
        /// </summary>
        public bool HazirMi => !string.IsNullOrWhiteSpace(Form.Username) && !string.IsNullOrWhiteSpace(Form.Password) && (!LinkCodeGoster || !string.IsNullOrWhiteSpace(Form.LinkCode));
    }
}
