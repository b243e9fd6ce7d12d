/*
 * Renders the appearance settings page as three cards of buttons, for theme mode, accent palette
 * and layout density, and marks the option that matches the current AppThemeState. A click never
 * edits the page's state directly: it calls a setter on the injected AppThemeService. The page's
 * own _state is replaced only when the service's Changed event delivers a new state, and then the
 * page re-renders. OnInitialized must run before the first render to seed the state and subscribe,
 * and Dispose removes that subscription.
 */
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Components.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace EczaneOtcFiyat.Api.Components.Pages
{
    // /ayarlar/gorunum — tema (açık/karanlık), renk ve kart boyutu seçimi.
    // Tüm değişiklikler AppThemeService üzerinden anında tüm bileşenlere yansır.
    [Route("/ayarlar/gorunum")]
    [Layout(typeof(SettingsLayout))]
    public class DepoKartGorunum : ComponentBase, IDisposable
    {
        /// <summary>
        /// Shared source of the current theme and of the setters the buttons call; its Changed
        /// event is the only path by which _state is replaced after initialization.
        /// </summary>
        [Inject] private AppThemeService Theme { get; set; } = default!;
        /// <summary>
        /// Snapshot read by BuildRenderTree; it stays null until OnInitialized assigns it, so
        /// rendering depends on that method having run first.
        /// </summary>
        private AppThemeState _state = default!;

        /// <summary>
        /// Fixed decorative markup for the dark card's miniature layout; aria-hidden keeps screen
        /// readers on the text label instead.
        /// </summary>
        private const string ModeDarkPreview =
            "<div class=\"ff-mode-preview is-dark\" aria-hidden=\"true\"><span class=\"ff-mp-bar\"></span>\n                        <div class=\"ff-mp-body\"><span class=\"ff-mp-rail\"></span>\n                            <div class=\"ff-mp-cards\"><span class=\"ff-mp-card is-accent\"></span>\n                                <span class=\"ff-mp-card\"></span></div></div></div>\n                    ";

        private const string ModeLightPreview =
            "<div class=\"ff-mode-preview is-light\" aria-hidden=\"true\"><span class=\"ff-mp-bar\"></span>\n                        <div class=\"ff-mp-body\"><span class=\"ff-mp-rail\"></span>\n                            <div class=\"ff-mp-cards\"><span class=\"ff-mp-card is-accent\"></span>\n                                <span class=\"ff-mp-card\"></span></div></div></div>\n                    ";

        /// <summary>
        /// Badge added only inside whichever mode card is currently selected.
        /// </summary>
        private const string SelectedPill = "<span class=\"ff-selected-pill\">Seçili</span>";

        /// <summary>
        /// Builds the page directly against the render tree. The integer in each call is a sequence
        /// number that Blazor uses to match nodes between renders, so it must stay constant for a
        /// given position. The accent buttons reuse the same numbers on every loop pass.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Görünüm ve Tema")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "settings-section ff-appearance-page");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "settings-body");
            builder.AddMarkupContent(8, "<div class=\"ff-section-head\"><h3>Görünüm ve Tema</h3>\n            <p class=\"settings-section-desc\">\n                Eczane ortamınızın ışığına göre <strong>Açık</strong> veya <strong>Karanlık</strong> temayı, kurumsal renk paletini ve dokunmatik ekran boyutunu seçin. Tüm değişiklikler anında uygulanır.\n            </p></div>\n\n        ");

            // Tema modu
            builder.OpenElement(9, "article");
            builder.AddAttribute(10, "class", "settings-card");
            builder.AddMarkupContent(11, "<h3>Tema Modu</h3>\n            ");
            builder.AddMarkupContent(12, "<p class=\"settings-card-desc\">Üst pencere çubuğu, yan menü ve tüm fiyat ekranları seçtiğiniz moda göre anında güncellenir.</p>\n\n            ");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "ff-mode-grid");

            // Dark is taken as the opposite of IsLight, so exactly one of the two mode cards is
            // ever marked selected.
            var isDark = !_state.IsLight;
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            // Concatenating null leaves only the base class and a trailing space when this card is
            // not selected.
            builder.AddAttribute(17, "class", "ff-mode-card " + (isDark ? "is-selected" : null));
            // The callback is created against this component, so Blazor re-renders this page after
            // the handler runs; the shown selection still changes only once Changed supplies the
            // new state.
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Theme.SetMode("dark")));
            builder.AddMarkupContent(19, ModeDarkPreview);
            builder.AddMarkupContent(20, "<div class=\"ff-mode-meta\"><strong>Karanlık Tema</strong>\n                        <span>Göz yormayan derin gece mavisi çalışma alanı</span></div>");
            if (isDark)
            {
                builder.AddMarkupContent(21, SelectedPill);
            }
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n\n                ");

            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "class", "ff-mode-card " + (_state.IsLight ? "is-selected" : null));
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Theme.SetMode("light")));
            builder.AddMarkupContent(27, ModeLightPreview);
            builder.AddMarkupContent(28, "<div class=\"ff-mode-meta\"><strong>Açık Tema</strong>\n                        <span>Aydınlık eczaneler için ferah, yüksek kontrastlı görünüm</span></div>");
            if (_state.IsLight)
            {
                builder.AddMarkupContent(29, SelectedPill);
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n\n        ");

            // Renk teması
            builder.OpenElement(31, "article");
            builder.AddAttribute(32, "class", "settings-card");
            builder.AddMarkupContent(33, "<h3>Renk Teması</h3>\n            ");
            builder.AddMarkupContent(34, "<p class=\"settings-card-desc\">Aktif menü, vurgu düğmeleri ve piyasa tavanı rozetlerinde kullanılacak ana renk paleti.</p>\n\n            ");
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "ff-accent-grid");
            // One button per preset, in the order AppThemeService.Accents yields them.
            foreach (var preset in AppThemeService.Accents)
            {
                // The comparison ignores case, so a stored accent that differs from a preset key
                // only in letter case still marks that preset. An accent that matches no preset
                // leaves every card unselected.
                var selected = string.Equals(_state.Accent, preset.Key, StringComparison.OrdinalIgnoreCase);
                // Copied on each pass so each button's lambda passes its own preset key to
                // SetAccent.
                var key = preset.Key;

                builder.OpenElement(37, "button");
                builder.AddAttribute(38, "type", "button");
                builder.AddAttribute(39, "class", "ff-accent-card " + (selected ? "is-selected" : null));
                builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Theme.SetAccent(key)));

                builder.OpenElement(41, "span");
                builder.AddAttribute(42, "class", "ff-accent-swatch");
                // The swatch is a diagonal gradient from the preset's primary colour to its
                // secondary one; for example, values #111 and #222 give linear-gradient(135deg,
                // #111, #222).
                builder.AddAttribute(43, "style", "background: linear-gradient(135deg, " + preset.PrimaryHex + ", " + preset.SecondaryHex + ");");
                builder.AddAttribute(44, "aria-hidden", "true");
                builder.CloseElement();
                builder.AddMarkupContent(45, "\n                        ");

                builder.OpenElement(46, "span");
                builder.AddAttribute(47, "class", "ff-accent-copy");
                builder.OpenElement(48, "strong");
                // AddContent writes the label as text, so it is encoded rather than parsed as
                // markup, unlike the AddMarkupContent strings.
                builder.AddContent(49, preset.Label);
                builder.CloseElement();
                builder.AddMarkupContent(50, "\n                            ");
                builder.OpenElement(51, "span");
                builder.AddContent(52, preset.Description);
                builder.CloseElement();
                builder.CloseElement();

                if (selected)
                {
                    // The check mark appears only on the selected preset, after its text.
                    builder.AddMarkupContent(53, "<span class=\"ff-accent-check\" aria-hidden=\"true\">✓</span>");
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(54, "\n\n        ");

            // Dokunmatik ekran ölçeği
            builder.OpenElement(55, "article");
            builder.AddAttribute(56, "class", "settings-card");
            builder.AddMarkupContent(57, "<h3>Dokunmatik Ekran Ölçeği</h3>\n            ");
            builder.AddMarkupContent(58, "<p class=\"settings-card-desc\">Dokunmatik monitörlü tezgâh bilgisayarları için butonları ve metinleri daha geniş ve rahat dokunulabilir hale getirir.</p>\n\n            ");
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "ff-density-row");

            builder.OpenElement(61, "button");
            builder.AddAttribute(62, "type", "button");
            // Density is a two-way choice on IsTouch: touch is marked when it is true, standard
            // when it is false.
            builder.AddAttribute(63, "class", "ff-density-btn " + (_state.IsTouch ? "is-selected" : null));
            // Density is sent as a string key; this page only ever passes touch or normal.
            builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Theme.SetDensity("touch")));
            builder.AddMarkupContent(65, "<strong>Dokunmatik (Büyük)</strong>\n                    ");
            builder.AddMarkupContent(66, "<span>48–58 px parmak dostu büyük butonlar ve ferah kartlar</span>");
            builder.CloseElement();
            builder.AddMarkupContent(67, "\n                ");

            builder.OpenElement(68, "button");
            builder.AddAttribute(69, "type", "button");
            builder.AddAttribute(70, "class", "ff-density-btn " + (!_state.IsTouch ? "is-selected" : null));
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Theme.SetDensity("normal")));
            builder.AddMarkupContent(72, "<strong>Standart (Kompakt)</strong>\n                    ");
            builder.AddMarkupContent(73, "<span>Fare ve klavye ağırlıklı kullanım için daha sıkı yerleşim</span>");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Closes settings-body and then the outer settings-section div opened at the top of
            // the page.
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            // Seeds the snapshot so the first render has state to read, then subscribes so later
            // changes reach this instance.
            _state = Theme.Current;
            Theme.Changed += OnThemeChanged;
        }

        private void OnThemeChanged(AppThemeState next)
        {
            // The event may be raised outside this component's render context, so InvokeAsync
            // moves both the assignment and StateHasChanged onto the renderer's dispatcher.
            // Replacing _state there keeps it from changing in the middle of a render.
            InvokeAsync(() => { _state = next; StateHasChanged(); });
        }

        public void Dispose()
        {
            // Unsubscribing stops the service's event from keeping a reference to this disposed
            // page and trying to re-render it.
            Theme.Changed -= OnThemeChanged;
        }
    }
}
