/*
 * The desktop window's side of the quick-access channel. RequestNavigate raises NavigateRequested
 * with the path, which the main layout answers by navigating; NotifyActivated raises Activated,
 * which the home page answers by focusing its search box. IsOverlayOpen tells the window whether
 * the quick-access overlay is up (then closing the window conceals it instead); NotifyOverlayClosed
 * clears it. The WPF App registers one instance as itself and as IDesktopQuickAccessService.
 */
namespace EczaneOtcFiyat.Api.Desktop;

/// <summary>
/// WPF penceresinin hızlı erişim servisi: gezinme isteğini ve öne gelme bildirimini Blazor'a iletir.
/// </summary>
public sealed class DesktopQuickAccessService : IDesktopQuickAccessService
{
    private volatile bool _overlayOpen;

    public event Action? Activated;
    public event Action<string>? NavigateRequested;

    public bool IsOverlayOpen => _overlayOpen;

    public void RequestNavigate(string path) => NavigateRequested?.Invoke(path);

    public void NotifyActivated() => Activated?.Invoke();

    public void NotifyOverlayClosed() => _overlayOpen = false;
}
