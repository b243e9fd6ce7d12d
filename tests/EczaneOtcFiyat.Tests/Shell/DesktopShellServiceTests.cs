/*
 * Tests three small shell services: quick access relays navigation and activation to subscribers,
 * the issue-report request leaves a pending mark that can be taken once, and the history menu
 * raises Changed only when its state actually flips.
 */
using EczaneOtcFiyat.Api.Desktop;

namespace EczaneOtcFiyat.Tests.Shell;

public class DesktopShellServiceTests
{
    [Fact]
    public void Quick_access_passes_the_window_requests_to_the_page()
    {
        IDesktopQuickAccessService quick = new DesktopQuickAccessService();
        string? gidilen = null;
        var aktif = 0;
        quick.NavigateRequested += p => gidilen = p;
        quick.Activated += () => aktif++;

        quick.RequestNavigate("/siparislerim");
        quick.NotifyActivated();

        Assert.Equal("/siparislerim", gidilen);
        Assert.Equal(1, aktif);
    }

    [Fact]
    public void Issue_report_request_is_raised_and_its_pending_mark_taken_once()
    {
        var ui = new IssueReportUiService();
        var istek = 0;
        ui.OpenRequested += () => istek++;

        // There is no pending mark before any request; RequestOpen sets it, and taking it clears
        // it.
        Assert.False(ui.TakePending());
        ui.RequestOpen();

        Assert.Equal(1, istek);
        Assert.True(ui.TakePending());
        Assert.False(ui.TakePending());
    }

    [Fact]
    public void History_menu_raises_Changed_only_when_its_state_flips()
    {
        var menu = new GecmisMenuService();
        var degisim = 0;
        menu.Changed += () => degisim++;

        // The second Open changes nothing, so only it and the Toggle that closes the menu count,
        // giving 2.
        menu.Open();
        menu.Open();
        Assert.True(menu.IsOpen);
        menu.Toggle();

        Assert.False(menu.IsOpen);
        Assert.Equal(2, degisim);
    }
}
