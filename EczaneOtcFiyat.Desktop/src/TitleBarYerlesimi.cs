/*
 * Lays out the window's caption for its width: the brand (mark, title, subtitle), the pharmacy
 * block (logo, name, user line) and the spacing of the action panels. Everything follows from the
 * width alone, never from the measured sizes it changes, so a pass that resizes the caption grid
 * settles on the same result when it runs again. It changes no visibility that RefreshChrome owns
 * (the user line, the action panels); it only hides the brand texts and the logo when narrow and
 * caps the widths of the texts so they trim with an ellipsis.
 */
using System.Windows;
using System.Windows.Controls;

namespace EczaneOtcFiyat.Desktop;

/// <summary>
/// Başlık çubuğunun genişliğe göre dizilimi: marka, eczane bloğu ve işlem alanları.
/// </summary>
public sealed class TitleBarYerlesimi
{
    /// <summary>Yerleşimin düzenlediği başlık öğeleri.</summary>
    public sealed class Ogeler
    {
        public required Grid SolAlan { get; init; }
        public required Grid SagAlan { get; init; }
        public required StackPanel EczaneBlogu { get; init; }
        public required StackPanel SolDugmeler { get; init; }
        public required StackPanel SagDugmeler { get; init; }
        public required Image MarkaResmi { get; init; }
        public required TextBlock MarkaBaslik { get; init; }
        public required TextBlock MarkaAltBaslik { get; init; }
        public required Image EczaneLogo { get; init; }
        public required TextBlock EczaneAdi { get; init; }
        public required TextBlock KullaniciYazisi { get; init; }
    }

    /// <summary>Altında alt başlık ve eczane logosu gizlenen genişlik.</summary>
    private const double OrtaGenislik = 1100;
    /// <summary>Altında marka yazısı da gizlenen (yalnız marka resmi kalan) genişlik.</summary>
    private const double DarGenislik = 960;
    /// <summary>Sağdaki üç pencere düğmesi (3 × 46) ve boşluğu.</summary>
    private const double SagPay = 146;

    private readonly Ogeler _o;

    public TitleBarYerlesimi(Ogeler ogeler)
    {
        _o = ogeler;
    }

    public void Uygula(double genislik)
    {
        if (genislik <= 0)
            return;

        var orta = genislik >= OrtaGenislik;
        var dar = genislik < DarGenislik;

        // Brand: the subtitle goes first, then the title; the mark always stays.
        _o.MarkaAltBaslik.Visibility = orta ? Visibility.Visible : Visibility.Collapsed;
        _o.MarkaBaslik.Visibility = dar ? Visibility.Collapsed : Visibility.Visible;
        _o.MarkaResmi.Width = _o.MarkaResmi.Height = dar ? 24 : 28;

        // Action panels and the side areas sit closer together when narrow.
        var bosluk = orta ? 12 : 6;
        _o.SolDugmeler.Margin = new Thickness(bosluk, 0, 0, 0);
        _o.SagDugmeler.Margin = new Thickness(0, 0, bosluk - 4, 0);
        _o.SolAlan.Margin = new Thickness(0, 0, bosluk, 0);
        _o.SagAlan.Margin = new Thickness(bosluk, 0, 0, 0);

        // Pharmacy block: what is left between the brand and the caption buttons, less the
        // capsule's padding. The name takes about half, the user line a quarter; the rest is for
        // the logo, the divider and the licence badge.
        var solPay = (dar ? 30 : 36) + (dar ? 0 : 96) + bosluk;
        var kalan = Math.Max(0, genislik - solPay - SagPay - bosluk - 24);
        _o.EczaneLogo.Visibility = orta ? Visibility.Visible : Visibility.Collapsed;
        _o.EczaneBlogu.MaxWidth = kalan;
        _o.EczaneAdi.MaxWidth = Math.Max(60, kalan * 0.45);
        _o.KullaniciYazisi.MaxWidth = Math.Max(40, kalan * 0.25);
    }
}
