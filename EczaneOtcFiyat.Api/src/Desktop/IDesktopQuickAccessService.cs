/*
 * The quick-access channel between the desktop window and the Blazor components: the window asks
 * for a page (NavigateRequested) and tells the page it was brought forward (Activated). A host
 * with no desktop window registers NullDesktopQuickAccessService in its place.
 */
namespace EczaneOtcFiyat.Api.Desktop;

/// <summary>
/// Masaüstü penceresi ile Blazor bileşenleri arasındaki hızlı erişim kanalı.
/// </summary>
public interface IDesktopQuickAccessService
{
    /// <summary>Pencere öne getirildiğinde yayınlanır (ana sayfa arama kutusuna odaklanır).</summary>
    event Action? Activated;

    /// <summary>Pencere bir sayfa istediğinde yayınlanır (yerleşim bu yola gider).</summary>
    event Action<string>? NavigateRequested;

    /// <summary>Hızlı erişim katmanı açıkken pencereyi kapatmak onu gizler.</summary>
    bool IsOverlayOpen { get; }

    void NotifyActivated();
    void RequestNavigate(string path);
    void NotifyOverlayClosed();
}
