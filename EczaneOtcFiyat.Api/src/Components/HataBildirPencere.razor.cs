/*
 * Shows a modal dialog for reporting a catalog issue. It opens when the injected UI service raises
 * its open request, or at start-up if that service already reports a pending request. A request
 * that exists before this component subscribes is caught by TakePending in OnInitialized, and
 * later ones arrive through the event. Opening resets the kind, note and message. Sending needs a
 * non-blank note, passes it to the catalog client and shows the returned result. Dispose detaches
 * the handler.
 */
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Services.Catalog;
using EczaneOtcFiyat.Shared.Catalog;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace EczaneOtcFiyat.Api.Components;

public partial class HataBildirPencere : ComponentBase, IDisposable
{
    [Inject] private IssueReportUiService HataBildirUi { get; set; } = null!;
    [Inject] private ICatalogSearchClient CatalogSearch { get; set; } = null!;

    private bool _acik;
    private CatalogIssueKind _tur = CatalogIssueKind.General;
    private string _not = string.Empty;
    private string? _mesaj;
    private bool _gonderiliyor;

    protected override void OnInitialized()
    {
        HataBildirUi.OpenRequested += OnIste;
        if (HataBildirUi.TakePending())
            Ac();
    }

    private void OnIste()
    {
        // The event can be raised from outside the component's dispatcher, so the reset and
        // re-render are queued through InvokeAsync.
        _ = InvokeAsync(() =>
        {
            _ = HataBildirUi.TakePending();
            Ac();
            StateHasChanged();
        });
    }

    private void Ac()
    {
        _tur = CatalogIssueKind.General;
        _not = string.Empty;
        _mesaj = null;
        _gonderiliyor = false;
        _acik = true;
    }

    private void Kapat()
    {
        _acik = false;
        _mesaj = null;
        _gonderiliyor = false;
    }

    private void OnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape")
            Kapat();
    }

    private async Task GonderAsync()
    {
        if (string.IsNullOrWhiteSpace(_not))
        {
            _mesaj = "Lütfen kısa bir not yazın.";
            return;
        }

        _gonderiliyor = true;
        _mesaj = null;
        try
        {
            var (ok, err) = await CatalogSearch.ReportIssueAsync(
                new CatalogIssueReportRequest { Kind = _tur, Note = _not });

            _mesaj = ok
                ? "Bildiriminiz alındı. Teşekkürler."
                : err ?? "Bildirim gönderilemedi.";

            // The note is kept after a failed send so the user can retry without retyping it.
            if (ok)
                _not = string.Empty;
        }
        finally
        {
            _gonderiliyor = false;
        }
    }

    public void Dispose()
        => HataBildirUi.OpenRequested -= OnIste;
}
