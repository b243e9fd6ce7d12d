/*
 * Holds the scraper configuration manifest the central server publishes: per-source rules (on/off,
 * maintenance text, endpoint, timeout and spacing overrides) and the mini-update announcements.
 * Scrapers read their effective values here, the health service reads the rules, and the banner
 * reads unread announcements. Apply replaces the manifest (the configuration sync calls it) and
 * raises ManifestUpdated and AnnouncementsChanged outside the lock; seen announcements are kept for
 * the life of the process.
 */
using EczaneOtcFiyat.Api.Models;
using EczaneOtcFiyat.Shared.ScraperHealth;

namespace EczaneOtcFiyat.Api.Services.Common;

public sealed class ScraperRuntimeConfigStore
{
    private readonly object _kilit = new();
    private readonly HashSet<string> _gorulenler = new(StringComparer.Ordinal);
    private ScraperConfigManifestDto _current = new();

    public event Action<ScraperConfigManifestDto>? ManifestUpdated;
    public event Action? AnnouncementsChanged;

    public ScraperConfigManifestDto Current { get { lock (_kilit) return _current; } }

    public string CurrentVersion => Current.Version;

    /// <summary>Sunucudan gelen manifesti etkin kılar.</summary>
    public void Apply(ScraperConfigManifestDto manifest)
    {
        lock (_kilit)
        {
            _current = manifest;
        }
        ManifestUpdated?.Invoke(manifest);
        AnnouncementsChanged?.Invoke();
    }

    public ScraperSourceRuleDto? GetRule(FiyatKaynak kaynak) =>
        Current.Sources.TryGetValue(kaynak.ToString(), out var rule) ? rule : null;

    /// <summary>Kuralda dolu bir yol varsa o, yoksa varsayılan yol.</summary>
    public string? GetEffectiveEndpoint(FiyatKaynak kaynak, string defaultPath, Func<ScraperSourceRuleDto, string?> selector)
    {
        var rule = GetRule(kaynak);
        var ozel = rule is null ? null : selector(rule);
        return string.IsNullOrWhiteSpace(ozel) ? defaultPath : ozel.Trim();
    }

    public TimeSpan GetEffectiveMinInterval(FiyatKaynak kaynak, TimeSpan varsayilan) =>
        GetRule(kaynak)?.MinRequestIntervalMsOverride is > 0 and var ms ? TimeSpan.FromMilliseconds(ms) : varsayilan;

    public TimeSpan GetEffectiveTimeout(FiyatKaynak kaynak, TimeSpan varsayilan) =>
        GetRule(kaynak)?.TimeoutSecondsOverride is > 0 and var sn ? TimeSpan.FromSeconds(sn) : varsayilan;

    /// <summary>Son duyuru ve geçmiş duyurular, tekrarsız ve yeniden eskiye.</summary>
    public IEnumerable<ScraperAnnouncementDto> GetRecentAnnouncements()
    {
        var m = Current;
        return (m.LatestAnnouncement is null ? m.RecentAnnouncements : m.RecentAnnouncements.Prepend(m.LatestAnnouncement))
            .DistinctBy(a => a.Id)
            .OrderByDescending(a => a.PublishedAtUtc)
            .ToList();
    }

    public IReadOnlyList<ScraperAnnouncementDto> GetUnreadAnnouncements()
    {
        var hepsi = GetRecentAnnouncements();
        lock (_kilit)
        {
            return hepsi.Where(a => !_gorulenler.Contains(a.Id)).ToList();
        }
    }

    public void MarkAnnouncementSeen(string id)
    {
        bool yeni;
        lock (_kilit)
        {
            yeni = _gorulenler.Add(id);
        }
        if (yeni)
            AnnouncementsChanged?.Invoke();
    }
}
