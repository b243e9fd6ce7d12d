/*
 * Carries a request to open the catalogue issue-report dialog from wherever it is made (the
 * window's caption, the layout's header) to HataBildirPencere. RequestOpen marks the request
 * pending and raises OpenRequested; the dialog takes the pending mark when it opens, so a request
 * made before the dialog subscribed is still honoured once, at its start, and never twice.
 */
namespace EczaneOtcFiyat.Api.Desktop;

/// <summary>
/// "Katalog hatası bildir" penceresini açma isteğini taşır.
/// </summary>
public sealed class IssueReportUiService
{
    private int _pending;

    public event Action? OpenRequested;

    public void RequestOpen()
    {
        Interlocked.Exchange(ref _pending, 1);
        OpenRequested?.Invoke();
    }

    /// <summary>Bekleyen bir açma isteği varsa alır (yalnızca bir kez true döner).</summary>
    public bool TakePending() => Interlocked.Exchange(ref _pending, 0) == 1;
}
