/*
 * Implements IDesktopQuickAccessService with no behaviour: event subscriptions are discarded, the
 * overlay always reads as closed, and every call returns at once.
 */
namespace EczaneOtcFiyat.Api.Desktop;

/// <summary>
/// Hiçbir şey yapmayan (null-object) bir hızlı erişim servisi.
/// </summary>
public sealed class NullDesktopQuickAccessService : IDesktopQuickAccessService
{
    public event Action? Activated { add { } remove { } }
    public event Action<string>? NavigateRequested { add { } remove { } }
    public bool IsOverlayOpen => false;

    public void NotifyActivated() { }
    public void RequestNavigate(string path) { }
    public void NotifyOverlayClosed() { }
}
