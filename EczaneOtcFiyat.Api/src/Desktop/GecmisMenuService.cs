/*
 * Holds whether the search-history menu is open. The window's caption toggles it, the home page's
 * ?go=gecmis link opens it, and the menu reads IsOpen and closes itself. Each change that flips
 * the state raises Changed, outside the lock, so the menu re-renders through InvokeAsync.
 */
namespace EczaneOtcFiyat.Api.Desktop;

/// <summary>
/// Geçmiş (arama kayıtları) menüsünün açık/kapalı durumu.
/// </summary>
public sealed class GecmisMenuService
{
    private readonly object _gate = new();
    private bool _isOpen;

    public event Action? Changed;

    public bool IsOpen
    {
        get
        {
            lock (_gate)
            {
                return _isOpen;
            }
        }
    }

    public void Open() => Set(_ => true);

    public void Close() => Set(_ => false);

    public void Toggle() => Set(acik => !acik);

    private void Set(Func<bool, bool> yeni)
    {
        lock (_gate)
        {
            var deger = yeni(_isOpen);
            if (deger == _isOpen)
                return;
            _isOpen = deger;
        }

        Changed?.Invoke();
    }
}
