/*
 * Defines data for source configuration and health: a manifest of per-source override rules and
 * announcements, health snapshots and client reports, incident records, and a fixed catalog of
 * known sources. Rules, snapshots, reports and incidents all name a source by SourceKey, which the
 * catalog and the manifest's Sources dictionary match without regard to case. Nested sections
 * start as empty objects and lists, so readers of a freshly built object need not test them for
 * null.
 */
using System.Text.Json.Serialization;

namespace EczaneOtcFiyat.Shared.ScraperHealth;

/// <summary>
/// Every override is nullable, so an unset value can be told apart from a set one; Enabled instead
/// defaults to true, so a rule built without it leaves the source on.
/// </summary>
public sealed class ScraperSourceRuleDto
{
    public string SourceKey { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public string? MaintenanceMessage { get; set; }

    public string? BaseUrlOverride { get; set; }

    public string? ApiBaseUrlOverride { get; set; }

    public string? LoginPathOverride { get; set; }

    public string? SearchEndpointOverride { get; set; }

    public string? DetailEndpointOverride { get; set; }

    public string? ListingsEndpointOverride { get; set; }

    public string? LoginActionOverride { get; set; }

    public int? TimeoutSecondsOverride { get; set; }

    public int? MinRequestIntervalMsOverride { get; set; }

    public List<string>? ExtraPriceFields { get; set; }

    public List<string>? ExtraBarcodeFields { get; set; }

    public List<string>? ExtraNameFields { get; set; }

    public List<string>? ExtraHtmlPricePatterns { get; set; }

    public Dictionary<string, string>? ExtraSettings { get; set; }
}

public sealed class ScraperAnnouncementDto
{
    public string Id { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public ScraperAnnouncementSeverity Severity { get; set; } = ScraperAnnouncementSeverity.Fix;

    public bool AutoFixed { get; set; }

    public List<string> AffectedSources { get; set; } = [];

    /// <summary>
    /// The default is taken when the object is constructed, so an announcement without an explicit
    /// time gets its creation time.
    /// </summary>
    public DateTimeOffset PublishedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class ScraperConfigManifestDto
{
    public string Version { get; set; } = "1.0.0";

    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Built with a case-insensitive comparer, so "sancakecza" and "SancakEcza" address the same
    /// rule, matching how the catalog's Find compares keys; JSON reading fills this dictionary
    /// rather than replacing it, so the comparer holds for a manifest read from the server too.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, ScraperSourceRuleDto> Sources { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public ScraperAnnouncementDto? LatestAnnouncement { get; set; }

    public List<ScraperAnnouncementDto> RecentAnnouncements { get; set; } = [];
}

public sealed class SourceHealthSnapshotDto
{
    public string SourceKey { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public ScraperSourceStatus Status { get; set; }

    public ScraperErrorKind ErrorKind { get; set; }

    public string? UserMessage { get; set; }

    public int? LastHttpStatusCode { get; set; }

    public int? LatencyMs { get; set; }

    public int ConsecutiveFailures { get; set; }

    public int ClientFailureReportsLast15Min { get; set; }

    public DateTimeOffset? LastCheckedUtc { get; set; }

    public DateTimeOffset? LastHealthyUtc { get; set; }

    public DateTimeOffset? LastFailureUtc { get; set; }
}

public sealed class GlobalSourceHealthResponse
{
    public DateTimeOffset CheckedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Starts at the same "1.0.0" as the manifest's default Version.
    /// </summary>
    public string ActiveConfigVersion { get; set; } = "1.0.0";

    public ScraperAnnouncementDto? LatestAnnouncement { get; set; }

    public List<SourceHealthSnapshotDto> Sources { get; set; } = [];
}

/// <summary>
/// One outcome of one source check: Success with an error kind, optional HTTP status and latency,
/// and the app and config versions it ran under.
/// </summary>
public sealed class ClientScraperHealthReportDto
{
    public string SourceKey { get; set; } = string.Empty;

    public bool Success { get; set; }

    public ScraperErrorKind ErrorKind { get; set; }

    public int? HttpStatusCode { get; set; }

    public int? LatencyMs { get; set; }

    public string? AppVersion { get; set; }

    public string? ConfigVersion { get; set; }

    public string? DiagnosticCode { get; set; }
}

public sealed class PublishScraperMiniUpdateRequest
{
    public string Title { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public ScraperAnnouncementSeverity Severity { get; set; } = ScraperAnnouncementSeverity.Fix;

    /// <summary>
    /// Version, AffectedSources and SourceUpdates may be null here, whereas the matching
    /// announcement fields default to an empty string and an empty list.
    /// </summary>
    public string? Version { get; set; }

    public bool AutoFixed { get; set; }

    public List<string>? AffectedSources { get; set; }

    public Dictionary<string, ScraperSourceRuleDto>? SourceUpdates { get; set; }
}

public sealed class ScraperIncidentDto
{
    public string Id { get; set; } = string.Empty;

    public string SourceKey { get; set; } = string.Empty;

    public ScraperErrorKind ErrorKind { get; set; }

    public string Summary { get; set; } = string.Empty;

    public bool AutoHealed { get; set; }

    public string? ResolvedByVersion { get; set; }

    public DateTimeOffset DetectedAtUtc { get; set; }

    /// <summary>
    /// ResolvedAtUtc is null until set; DetectedAtUtc has no default and is DateTimeOffset.MinValue
    /// when unset.
    /// </summary>
    public DateTimeOffset? ResolvedAtUtc { get; set; }
}

/// <summary>
/// All three parts start as new empty objects, so a freshly built dashboard has no null sections.
/// </summary>
public sealed class AdminScraperDashboardResponse
{
    public ScraperConfigManifestDto ActiveConfig { get; set; } = new();

    public GlobalSourceHealthResponse Health { get; set; } = new();

    public List<ScraperIncidentDto> RecentIncidents { get; set; } = [];
}

public static class ScraperSourceCatalog
{
    /// <summary>
    /// Fixed list of known sources; Find returns the first key match, so keys must stay unique
    /// regardless of case, and IsMarketplace marks the five marketplace entries.
    /// </summary>
    public static readonly IReadOnlyList<SourceDescriptor> All =
    [
        new("SancakEcza", "Sancak Ecza", "https://eticaret.sancakecza.com.tr", false),
        new("AllianceDepo", "Alliance Depo", "https://esiparisv2.alliance-healthcare.com.tr", false),
        new("SelcukEcza", "Selçuk Ecza", "https://webdepo.selcukecza.com.tr", false),
        new("BekDepo", "Bek Depo", "https://esube.bek.org.tr/irj/portal/", false),
        new("NevzatEcza", "Nevzat Ecza", "http://webdepo.nevzatecza.com.tr", false),
        new("Farmazon", "Farmazon", "https://www.farmazon.com.tr", true),
        new("FarmazonRx", "Farmazon Rx", "https://www.farmazonrx.com.tr", false),
        new("Ecza1", "Ecza1", "https://www.ecza1.com", true),
        new("FarmaBorsa", "Farmaborsa", "https://farmaborsa.com", true),
        new("Capsule", "Capsule", "https://capsule.tr", true),
        new("Novadan", "Novadan", "https://novadan.com.tr", true),
    ];

    public static SourceDescriptor? Find(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        // The key is trimmed and compared ignoring case, so " farmazon " finds Farmazon, while
        // "Farmazon" never matches FarmazonRx, because equality and not a prefix is tested.
        return All.FirstOrDefault(x => string.Equals(x.Key, key.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// For an unknown key this returns the key exactly as passed, untrimmed, and returns "Kaynak"
    /// only for null; a blank key such as "  " returns itself.
    /// </summary>
    public static string GetDisplayName(string? key) =>
        Find(key)?.DisplayName ?? (key ?? "Kaynak");

    public sealed record SourceDescriptor(
        string Key,
        string DisplayName,
        string DefaultSiteUrl,
        bool IsMarketplace);
}
