/*
 * Renders the settings about page by hand with a RenderTreeBuilder: a hero card with logo, title,
 * tagline and an optional version pill, then a grid holding a developer card and a static licence
 * card. Only two values change the output: the developer constant, used in three places, and the
 * version string, read once from assembly metadata by the static initializer. The page takes no
 * parameters or services, so every render produces the same tree.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace EczaneOtcFiyat.Api.Components.Pages;

[Route("/ayarlar/hakkinda")]
[Layout(typeof(EczaneOtcFiyat.Api.Components.Layout.SettingsLayout))]
public class AyarlarHakkinda : ComponentBase
{
    private const string Gelistirici = "Deniz Arslan";

    // Surum bir kez okunur ve statik alanda tutulur.
    private static readonly string? Surum = SurumOku();

    private static string? SurumOku()
    {
        var assembly = System.Reflection.Assembly.GetEntryAssembly() ?? typeof(EczaneOtcFiyat.Shared.UrunBilgisi).Assembly;
        var version = assembly.GetName().Version;
        return version is null ? null : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    /// <summary>
    /// Sequence numbers are fixed literals tied to each source position so the diffing algorithm
    /// can match frames between renders. New frames need their own unused numbers, and no number
    /// may change from one render to the next.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The lambda is the PageTitle's ChildContent fragment. It writes through its own builder,
        // so number 2 there does not clash with the outer numbers.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Hakkında")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "settings-section ff-about-page");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "settings-body");

        // Ust kart: logo, baslik ve surum
        builder.OpenElement(8, "article");
        builder.AddAttribute(9, "class", "settings-card ff-about-hero");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "ff-about-brand");
        // AddMarkupContent inserts its string as raw HTML without escaping, which is why the
        // static texts spell ampersands as &amp;. Values from fields go through AddContent
        // instead, which escapes them.
        builder.AddMarkupContent(12, "<img src=\"_content/EczaneOtcFiyat.Api/images/brand-mark.png?v=6\" alt=\"FarmaFiyat\" class=\"ff-about-logo\">\n                ");
        builder.OpenElement(13, "div");
        builder.AddMarkupContent(14, "<h2 class=\"ff-about-title\"><span class=\"brand-title-farma\">Farma</span><span class=\"brand-title-fiyat\">Fiyat</span></h2>\n                    ");
        builder.AddMarkupContent(15, "<p class=\"ff-about-sub\">Eczane Depo &amp; Pazaryeri Fiyat Karşılaştırma Platformu</p>");
        // Skipped when SurumOku found no version, so the hero then shows only the logo, title and
        // tagline.
        if (Surum != null)
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "ff-version-pill");
            builder.AddMarkupContent(18, "Sürüm ");
            builder.AddContent(19, Surum);
            builder.CloseElement();
        }
        // Closes, in order, the inner title div, the brand div and the hero article.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n\n        ");

        // Gelistirici ve lisans kartlari
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "ff-about-grid");

        builder.OpenElement(23, "article");
        builder.AddAttribute(24, "class", "settings-card ff-about-card");
        builder.AddMarkupContent(25, "<h3>Geliştirici &amp; Yapımcı</h3>\n                ");
        builder.OpenElement(26, "p");
        builder.AddAttribute(27, "class", "ff-about-maker");
        builder.AddContent(28, Gelistirici);
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n                ");
        builder.OpenElement(30, "p");
        builder.AddAttribute(31, "class", "ff-about-text");
        builder.AddMarkupContent(32, "\n                    FarmaFiyat; Windows masaüstü uygulaması, canlı fiyat sunucusu, iOS &amp; Android mobil uygulaması,\n                    yönetim paneli ve Chrome eklentisiyle birlikte ");
        builder.OpenElement(33, "strong");
        builder.AddContent(34, Gelistirici);
        builder.CloseElement();
        builder.AddMarkupContent(35, " tarafından\n                    eczanelerin günlük operasyonlarını hızlandırmak için geliştirilmiştir.\n                ");
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n                ");
        builder.OpenElement(37, "p");
        builder.AddAttribute(38, "class", "ff-about-copy");
        // Built as one string and passed to AddContent, so the symbol and the name render as
        // escaped text rather than markup.
        builder.AddContent(39, "© 2026 " + Gelistirici + ". Tüm hakları saklıdır.");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n\n            ");

        // The licence card has no changing parts, so it is emitted as a single markup frame
        // instead of element-by-element calls.
        builder.AddMarkupContent(41, "<article class=\"settings-card ff-about-card\"><h3>Lisans ve Kullanım Hakları</h3>\n                <p class=\"ff-about-text\">\n                    Bu yazılım tescilli bir yazılımdır ve 5846 sayılı Fikir ve Sanat Eserleri Kanunu ile korunur.\n                    Yazılım satılmaz; yalnızca geçerli lisansı bulunan eczanelere, kendi işlerinde kullanmaları için\n                    kullanım hakkı verilir.\n                </p>\n                <p class=\"ff-about-text\">\n                    Hak sahibinin yazılı izni olmadan yazılımı kopyalamak, dağıtmak, satmak, kiralamak, kaynak koda\n                    dönüştürmek, değiştirmek, lisans ve oturum denetimlerini aşmak ya da telif ve yapımcı bilgilerini\n                    kaldırmak yasaktır.\n                </p>\n                <p class=\"ff-about-text\">\n                    Lisans sözleşmesinin tam metni uygulama klasöründeki <code>LICENSE.txt</code> dosyasında yer alır.\n                </p></article>");

        // Closes the grid, the settings body and the outer section opened at the top.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
