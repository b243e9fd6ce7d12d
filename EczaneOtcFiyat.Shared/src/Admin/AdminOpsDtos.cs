/*
 * Plain data carriers for the admin operations screen. An overview snapshot holds aggregate counts
 * and a list of online pharmacies, each nesting its connected desktop workers. A separate request
 * switches maintenance on or off for one source.
 */
namespace EczaneOtcFiyat.Shared.Admin;

public sealed class OnlineDesktopInfoDto
{
    public string MachineName { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public bool AllowsMobileRelay { get; set; }
    public DateTimeOffset ConnectedAtUtc { get; set; }
}

public sealed class OnlinePharmacyDto
{
    public Guid AccountId { get; set; }
    public string PharmacyName { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int OnlineMobileCount { get; set; }
    public List<OnlineDesktopInfoDto> DesktopWorkers { get; set; } = [];
}

public sealed class AdminOperationsOverviewDto
{
    public int TotalSourcesCount { get; set; }
    public int HealthySourcesCount { get; set; }
    public int UnhealthySourcesCount { get; set; }
    public int OpenIncidentsCount { get; set; }
    public int MultiPharmacyAlertCount { get; set; }
    public int OnlinePharmacyCount { get; set; }
    public int OnlineDesktopCount { get; set; }
    public int OnlineMobileCount { get; set; }
    /// <summary>
    /// Stays "1.0.0" when the producer sets no version.
    /// </summary>
    public string ActiveConfigVersion { get; set; } = "1.0.0";
    /// <summary>
    /// Stamped when the object is created, so an unset value shows construction time rather than
    /// when the counts were gathered.
    /// </summary>
    public DateTimeOffset GeneratedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public List<OnlinePharmacyDto> OnlinePharmacies { get; set; } = [];
}

public sealed class ToggleSourceMaintenanceRequest
{
    public string SourceKey { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public string? MaintenanceMessage { get; set; }
    /// <summary>
    /// Defaults to true, so with System.Text.Json a request that omits this field keeps the
    /// initialiser value and broadcasts.
    /// </summary>
    public bool BroadcastAnnouncement { get; set; } = true;
}
