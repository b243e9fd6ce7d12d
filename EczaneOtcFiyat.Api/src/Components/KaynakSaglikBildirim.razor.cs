/*
 * Renders a stack of banners for unread rule-update announcements and unreachable sources, plus an
 * optional drawer with each source's status. It redraws when any of four injected services raises
 * its change event. Each event is routed through InvokeAsync onto the component's dispatcher, and
 * Dispose detaches all four handlers. The static helpers map announcement severity and source
 * status to the CSS classes and Turkish labels used by the markup.
 */
using System.Globalization;
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Services.Common;
using EczaneOtcFiyat.Shared.ScraperHealth;
using Microsoft.AspNetCore.Components;

namespace EczaneOtcFiyat.Api.Components;

public partial class KaynakSaglikBildirim : ComponentBase, IDisposable
{
    /// <summary>
    /// A fixed Turkish culture makes the drawer's timestamps format the same way on every machine.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    [Inject] private DepoKartGorunumService Gorunum { get; set; } = null!;
    [Inject] private ScraperConfigSyncService ScraperSync { get; set; } = null!;
    [Inject] private ScraperRuntimeConfigStore ConfigStore { get; set; } = null!;
    [Inject] private KaynakSaglikServisi Saglik { get; set; } = null!;

    /// <summary>
    /// When this is true, the markup also builds the full status list and the last five
    /// announcements. It also keeps the stack visible when nothing is unread or failing.
    /// </summary>
    private bool _detayAcik;

    protected override void OnInitialized()
    {
        Saglik.Changed += OnStateChanged;
        ConfigStore.AnnouncementsChanged += OnStateChanged;
        ScraperSync.StateChanged += OnStateChanged;
        Gorunum.Changed += OnStateChanged;
    }

    private void OnStateChanged()
        => _ = InvokeAsync(StateHasChanged);

    private void DetayAcKapat()
        => _detayAcik = !_detayAcik;

    private void DuyuruKapat(string id)
        => ConfigStore.MarkAnnouncementSeen(id);

    /// <summary>
    /// The refresh is awaited before the redraw is requested. While it runs, the markup disables
    /// both refresh buttons through IsRefreshing.
    /// </summary>
    private async Task DurumuYenileAsync()
    {
        await ScraperSync.RefreshNowAsync();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Warning uses the same style as the outage banner, and any unlisted severity falls through to
    /// the fix style.
    /// </summary>
    private static string DuyuruSinifi(ScraperAnnouncementSeverity severity)
        => severity switch
        {
            ScraperAnnouncementSeverity.Info => "ff-health-info",
            ScraperAnnouncementSeverity.Warning => "ff-health-outage",
            _ => "ff-health-fix",
        };

    private static string DurumNoktaSinifi(ScraperSourceStatus status)
        => status switch
        {
            ScraperSourceStatus.Available => "is-ok",
            ScraperSourceStatus.Degraded or ScraperSourceStatus.AuthRequired => "is-warn",
            ScraperSourceStatus.Unavailable or ScraperSourceStatus.SelectorBroken or ScraperSourceStatus.Maintenance => "is-error",
            _ => "is-unknown",
        };

    private static string DurumEtiketi(SourceHealthSnapshotDto item)
    {
        // A source's own message replaces the generic label only when the source is not Available.
        // An available source therefore always shows the plain "Erişilebilir" text.
        if (!string.IsNullOrWhiteSpace(item.UserMessage)
            && item.Status != ScraperSourceStatus.Available)
            return item.UserMessage!;

        return item.Status switch
        {
            ScraperSourceStatus.Available => "Erişilebilir",
            ScraperSourceStatus.Degraded => "Yavaş veya geçici sınırlı",
            ScraperSourceStatus.Unavailable => "Web sitesine erişim yok",
            ScraperSourceStatus.SelectorBroken => "Site yapısı değişti — güncelleme bekleniyor",
            ScraperSourceStatus.Maintenance => "Bakımda",
            ScraperSourceStatus.AuthRequired => "Giriş bilgilerini kontrol edin",
            _ => "Henüz sorgulanmadı",
        };
    }

    public void Dispose()
    {
        Saglik.Changed -= OnStateChanged;
        ConfigStore.AnnouncementsChanged -= OnStateChanged;
        ScraperSync.StateChanged -= OnStateChanged;
        Gorunum.Changed -= OnStateChanged;
    }
}
