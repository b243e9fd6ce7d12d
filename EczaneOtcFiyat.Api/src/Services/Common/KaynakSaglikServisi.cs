/*
 * Keeps a health record for each scraped price source in three concurrent maps: local records
 * written by KaydetBasari and KaydetHata, server summaries written by UygulaSunucuDurumu, and the
 * time the last report was sent for each source. GetDurum merges these when read. A disabled
 * config rule wins first, then a local record checked within fifteen minutes, then the server
 * summary, and otherwise the result is Unknown. Recoveries and failures of selected kinds raise
 * TelemetryReady, which is limited to one report per source every two minutes unless forced. Every
 * write raises Changed, and a manifest announcement clears the local records of the sources it
 * names.
 */
using System.Collections.Concurrent;
using EczaneOtcFiyat.Api.Models;
using EczaneOtcFiyat.Shared.ScraperHealth;

namespace EczaneOtcFiyat.Api.Services.Common;

/// <summary>
/// İstemci ve sunucu tarafı kaynak sağlık özeti. İstemcinin taze yerel kaydı önceliklidir;
/// yoksa sunucu özeti kullanıcıya gösterilir.
/// </summary>
public sealed class KaynakSaglikServisi
{
    // İstemcinin yerel sonucu ancak bu süre içinde taze sayılır; eskiyse sunucu özeti geçer.
    private static readonly TimeSpan YerelDurumGecerlilik = TimeSpan.FromMinutes(15);

    // Aynı kaynak için istemciden sunucuya düşen rapor sıklığı sınırı (throughput koruması).
    private static readonly TimeSpan TelemetriAraligi = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Supplies the rule for each source, the config version stamped on reports, and manifest
    /// update notifications.
    /// </summary>
    private readonly ScraperRuntimeConfigStore _configStore;
    /// <summary>
    /// Each write replaces the whole init-only record instead of editing it, so a reader gets
    /// either the old record or the new one, never a mix.
    /// </summary>
    private readonly ConcurrentDictionary<FiyatKaynak, KaynakSaglikKaydi> _yerel = new();
    /// <summary>
    /// Entries are overwritten per source but never removed, so a source missing from a later
    /// server response keeps its older summary.
    /// </summary>
    private readonly ConcurrentDictionary<FiyatKaynak, SourceHealthSnapshotDto> _sunucu = new();
    /// <summary>
    /// Only EmitTelemetryIfAllowed reads and writes this map; it holds the time of the last report
    /// emitted for each source, forced or not.
    /// </summary>
    private readonly ConcurrentDictionary<FiyatKaynak, DateTimeOffset> _sonTelemetriUtc = new();

    public KaynakSaglikServisi(ScraperRuntimeConfigStore configStore)
    {
        _configStore = configStore;
        // Subscribing here means announcements clear local records for as long as this service
        // lives.
        _configStore.ManifestUpdated += OnManifestUpdated;
    }

    /// <summary>Herhangi bir kaynak durumunda değişiklik olduğunda (UI yenileme tetikleyicisi).</summary>
    public event Action? Changed;

    /// <summary>İstemcide teşhis edilmiş bir hata raporlanmaya hazır olduğunda.</summary>
    public event Action<ClientScraperHealthReportDto>? TelemetryReady;

    /// <summary>Yapı değişikliği tespit edildiğinde.</summary>
    public event Action<FiyatKaynak>? StructureChangeDetected;

    public void KaydetBasari(FiyatKaynak kaynak, int latencyMs)
    {
        var simdi = DateTimeOffset.UtcNow;
        var onceki = _yerel.GetValueOrDefault(kaynak);
        // This is true only when an earlier record exists and was not Healthy, so the first
        // success ever recorded for a source sends no report.
        var iyilesti = onceki is not null && onceki.Status != ScraperSourceStatus.Healthy;

        // The status code is always stored as 200, and the failure streak restarts at zero. The
        // previous failure time is carried over so it can still be shown.
        _yerel[kaynak] = new KaynakSaglikKaydi
        {
            Kaynak = kaynak,
            Status = ScraperSourceStatus.Healthy,
            ErrorKind = ScraperErrorKind.None,
            UserMessage = null,
            LastHttpStatusCode = 200,
            LatencyMs = latencyMs,
            ConsecutiveFailures = 0,
            LastCheckedUtc = simdi,
            LastHealthyUtc = simdi,
            LastFailureUtc = onceki?.LastFailureUtc,
        };

        // Bir önceki kayıt sorunluydu, şimdi sorunsuz — “toparlandı” teşhisi gönder.
        if (iyilesti)
        {
            // force: true bypasses the two-minute limit so a recovery is always reported. It also
            // refreshes the timestamp, which holds back a non-forced failure report that follows
            // within two minutes.
            EmitTelemetryIfAllowed(new ClientScraperHealthReportDto
            {
                SourceKey = kaynak.ToString(),
                Success = true,
                ErrorKind = ScraperErrorKind.None,
                HttpStatusCode = 200,
                LatencyMs = latencyMs,
                ConfigVersion = _configStore.CurrentVersion,
            }, force: true);
        }

        // Raised after the map write, so a handler that calls GetDurum sees the new record.
        Changed?.Invoke();
    }

    public void KaydetHata(FiyatKaynak kaynak,
                           ScraperErrorKind errorKind,
                           string? userMessage,
                           int? httpStatusCode = null,
                           int? latencyMs = null)
    {
        var simdi = DateTimeOffset.UtcNow;
        var onceki = _yerel.GetValueOrDefault(kaynak);
        // The streak continues from the previous record. For example, a success followed by two
        // failures gives 2 on the second failure. After SifirlaKaynak or an announcement removes
        // the record, the count starts again at 1.
        var ardisil = (onceki?.ConsecutiveFailures ?? 0) + 1;

        var status = MapStatus(errorKind);
        var displayName = ScraperSourceCatalog.GetDisplayName(kaynak.ToString());
        // A caller message is used unless it is null or whitespace. Otherwise, for example,
        // TerminalServerError with 503 produces the "geçici hata veriyor (HTTP 503)" text.
        var mesaj = !string.IsNullOrWhiteSpace(userMessage)
            ? userMessage
            : VarsayilanKullaniciMesaji(displayName, errorKind, httpStatusCode);

        // LastHealthyUtc is kept from the previous record so the last good time survives a run of
        // failures.
        _yerel[kaynak] = new KaynakSaglikKaydi
        {
            Kaynak = kaynak,
            Status = status,
            ErrorKind = errorKind,
            UserMessage = mesaj,
            LastHttpStatusCode = httpStatusCode,
            LatencyMs = latencyMs,
            ConsecutiveFailures = ardisil,
            LastCheckedUtc = simdi,
            LastHealthyUtc = onceki?.LastHealthyUtc,
            LastFailureUtc = simdi,
        };

        // Yapı değişikliği hatasını abonelere bildir.
        if (errorKind == ScraperErrorKind.StructureChange)
        {
            // Raised on every StructureChange failure, before the report and Changed, and without
            // any rate limit.
            StructureChangeDetected?.Invoke(kaynak);
        }

        // Yalnızca erişim, yapı değişikliği ve güvenlik doğrulaması hatalarını telemetriye koy; diğerleri lokalde kalır.
        if (errorKind is ScraperErrorKind.TerminalUnavailable
            or ScraperErrorKind.Timeout
            or ScraperErrorKind.TerminalServerError
            or ScraperErrorKind.StructureChange
            or ScraperErrorKind.CloudflareRequired)
        {
            // DiagnosticCode carries the streak, for example "consec:3". Only StructureChange is
            // forced. The other four kinds are dropped if a report for the same source went out
            // less than two minutes earlier. Kinds outside this list, such as RateLimited or
            // AuthExpired, are never reported.
            EmitTelemetryIfAllowed(new ClientScraperHealthReportDto
            {
                SourceKey = kaynak.ToString(),
                Success = false,
                ErrorKind = errorKind,
                HttpStatusCode = httpStatusCode,
                LatencyMs = latencyMs,
                ConfigVersion = _configStore.CurrentVersion,
                DiagnosticCode = $"consec:{ardisil}",
            }, force: errorKind == ScraperErrorKind.StructureChange);
        }

        Changed?.Invoke();
    }

    /// <summary>Sunucu sağlık yanıtını sunucu özeti olarak uygula.</summary>
    public void UygulaSunucuDurumu(GlobalSourceHealthResponse response)
    {
        // A null response or a null Sources list returns without raising Changed.
        if (response?.Sources is null)
        {
            return;
        }

        foreach (var s in response.Sources)
        {
            // Keys are matched to FiyatKaynak names without regard to case. Keys that do not match
            // are skipped without error.
            if (Enum.TryParse<FiyatKaynak>(s.SourceKey, ignoreCase: true, out var kaynak))
            {
                _sunucu[kaynak] = s;
            }
        }

        Changed?.Invoke();
    }

    /// <summary>Kaynağın istemci yerel kaydını temizler.</summary>
    public void SifirlaKaynak(FiyatKaynak kaynak)
    {
        // Only the local record is removed. The server summary stays, so GetDurum falls back to
        // it.
        _yerel.TryRemove(kaynak, out _);
        Changed?.Invoke();
    }

    /// <summary>UI'ın tek okuma noktası: yerel taze kayıt > sunucu özeti > bilinmiyor.</summary>
    public SourceHealthSnapshotDto GetDurum(FiyatKaynak kaynak)
    {
        var key = kaynak.ToString();
        var displayName = ScraperSourceCatalog.GetDisplayName(key);
        // A rule that exists and is disabled overrides everything, even a fresh Healthy local
        // record. When there is no rule, nothing is overridden.
        var rule = _configStore.GetRule(kaynak);
        if (rule is not null && !rule.Enabled)
        {
            // LastCheckedUtc here is the config update time, not a check of the source.
            return new SourceHealthSnapshotDto
            {
                SourceKey = key,
                DisplayName = displayName,
                Status = ScraperSourceStatus.Maintenance,
                ErrorKind = ScraperErrorKind.DisabledByConfig,
                UserMessage = string.IsNullOrWhiteSpace(rule.MaintenanceMessage)
                    ? displayName + " şu anda geçici bakım nedeniyle devre dışı."
                    : rule.MaintenanceMessage,
                LastCheckedUtc = _configStore.Current.UpdatedAtUtc,
            };
        }

        var simdi = DateTimeOffset.UtcNow;

        // Fresh means checked within fifteen minutes, inclusive. A record checked 14 minutes ago
        // is used, while one checked 16 minutes ago falls through to the server summary.
        var yerelTaze = _yerel.TryGetValue(kaynak, out var yerel)
            && yerel.LastCheckedUtc is DateTimeOffset t
            && simdi - t <= YerelDurumGecerlilik;

        var sunucuVar = _sunucu.TryGetValue(kaynak, out var sunucu);

        // İstemci yerel kaydı taze ve sağlıklıysa öncelikli; sağlıksızsa ve taze ise o da öncelikli.
        if (yerelTaze && yerel!.Status == ScraperSourceStatus.Healthy)
        {
            // The local record is paired with the server's fifteen-minute count of client failure
            // reports, or 0 when there is no summary.
            return ToSnapshot(yerel, displayName, sunucu?.ClientFailureReportsLast15Min ?? 0);
        }

        // Together with the previous branch, this accepts any fresh local status except Unknown.
        if (yerelTaze && yerel!.Status != ScraperSourceStatus.Unknown)
        {
            return ToSnapshot(yerel, displayName, sunucu?.ClientFailureReportsLast15Min ?? 0);
        }

        if (sunucuVar && sunucu is not null)
        {
            return new SourceHealthSnapshotDto
            {
                SourceKey = key,
                DisplayName = displayName,
                Status = sunucu.Status,
                ErrorKind = sunucu.ErrorKind,
                UserMessage = sunucu.UserMessage,
                LastHttpStatusCode = sunucu.LastHttpStatusCode,
                LatencyMs = sunucu.LatencyMs,
                ConsecutiveFailures = sunucu.ConsecutiveFailures,
                ClientFailureReportsLast15Min = sunucu.ClientFailureReportsLast15Min,
                LastCheckedUtc = sunucu.LastCheckedUtc,
                LastHealthyUtc = sunucu.LastHealthyUtc,
                LastFailureUtc = sunucu.LastFailureUtc,
            };
        }

        // Reached when there is neither a usable local record nor a server summary. Only the key
        // and display name are set.
        return new SourceHealthSnapshotDto
        {
            SourceKey = key,
            DisplayName = displayName,
            Status = ScraperSourceStatus.Unknown,
        };
    }

    public IReadOnlyList<SourceHealthSnapshotDto> TumDurumlar(IEnumerable<FiyatKaynak>? filtre = null)
    {
        // A caller filter has its duplicates removed and keeps its order. Without a filter,
        // catalog keys are parsed case-sensitively, unlike elsewhere in this class, and keys that
        // fail to parse are dropped.
        var hedefler = filtre?.Distinct().ToList() ?? ScraperSourceCatalog.All
            .Select(x => Enum.TryParse<FiyatKaynak>(x.Key, out var kaynak) ? (FiyatKaynak?)kaynak : null)
            .Where(x => x.HasValue)
            .Select(x => x!.Value)
            .ToList();

        return hedefler.Select(GetDurum).ToList();
    }

    /// <summary>
    /// Returns only problem statuses. Healthy, Unknown and AuthExpired are excluded, so a source
    /// whose login has expired is not listed here.
    /// </summary>
    public IReadOnlyList<SourceHealthSnapshotDto> SorunluKaynaklar(IEnumerable<FiyatKaynak>? filtre = null)
        => TumDurumlar(filtre).Where(s => s.Status is ScraperSourceStatus.Degraded
            or ScraperSourceStatus.Unavailable or ScraperSourceStatus.StructureError or ScraperSourceStatus.Maintenance).ToList();

    /// <summary>
    /// The status code is used only for TerminalServerError, and only when it is greater than zero.
    /// Null or 0 gives the generic server text. Kinds not listed, such as None, get the generic
    /// "yanıt vermiyor" message.
    /// </summary>
    public static string VarsayilanKullaniciMesaji(string displayName, ScraperErrorKind kind, int? statusCode = null) => kind switch
    {
        ScraperErrorKind.TerminalUnavailable => $"{displayName} web sitesine şu anda erişim yok.",
        ScraperErrorKind.Timeout => $"{displayName} şu anda yanıt vermiyor (zaman aşımı).",
        ScraperErrorKind.TerminalServerError => statusCode is > 0
            ? $"{displayName} sunucusu şu anda geçici hata veriyor (HTTP {statusCode})."
            : $"{displayName} sunucusuna şu anda erişilemiyor.",
        ScraperErrorKind.RateLimited => $"{displayName} istekleri geçici olarak sınırladı. Kısa süre sonra tekrar deneyin.",
        ScraperErrorKind.AuthExpired => $"{displayName} oturumu açılamadı. Depo Ayarları'ndaki giriş bilgilerini kontrol edin.",
        ScraperErrorKind.StructureChange => $"{displayName} web sitesinde yapı değişikliği algılandı. Otomatik güncelleme kontrol ediliyor.",
        ScraperErrorKind.CloudflareRequired => $"{displayName} güvenlik doğrulaması bekliyor.",
        ScraperErrorKind.DisabledByConfig => $"{displayName} şu anda bakımda veya geçici olarak kapalı.",
        _ => $"{displayName} şu anda yanıt vermiyor.",
    };

    /// <summary>
    /// Errors that block access become Unavailable. For example, RateLimited and CloudflareRequired
    /// fall through to Degraded.
    /// </summary>
    private static ScraperSourceStatus MapStatus(ScraperErrorKind kind) => kind switch
    {
        ScraperErrorKind.None => ScraperSourceStatus.Healthy,
        ScraperErrorKind.TerminalUnavailable or ScraperErrorKind.Timeout or ScraperErrorKind.TerminalServerError => ScraperSourceStatus.Unavailable,
        ScraperErrorKind.StructureChange => ScraperSourceStatus.StructureError,
        ScraperErrorKind.DisabledByConfig => ScraperSourceStatus.Maintenance,
        ScraperErrorKind.AuthExpired => ScraperSourceStatus.AuthExpired,
        _ => ScraperSourceStatus.Degraded,
    };

    /// <summary>
    /// The client report count comes from the server summary, because the local record does not
    /// track it.
    /// </summary>
    private static SourceHealthSnapshotDto ToSnapshot(KaynakSaglikKaydi kayit, string displayName, int clientReports)
        => new()
        {
            SourceKey = kayit.Kaynak.ToString(),
            DisplayName = displayName,
            Status = kayit.Status,
            ErrorKind = kayit.ErrorKind,
            UserMessage = kayit.UserMessage,
            LastHttpStatusCode = kayit.LastHttpStatusCode,
            LatencyMs = kayit.LatencyMs,
            ConsecutiveFailures = kayit.ConsecutiveFailures,
            ClientFailureReportsLast15Min = clientReports,
            LastCheckedUtc = kayit.LastCheckedUtc,
            LastHealthyUtc = kayit.LastHealthyUtc,
            LastFailureUtc = kayit.LastFailureUtc,
        };

    private void OnManifestUpdated(ScraperConfigManifestDto manifest)
    {
        // Yeni duyuru varsa duyurulan kaynakların istemci tarafı kaydını temizle —
        // bakım bitince “sorun yok” anında görünür olsun.
        var etkilenen = manifest.LatestAnnouncement?.AffectedSources;
        // Local records are cleared only when the latest announcement lists at least one source.
        if (etkilenen is { Count: > 0 })
        {
            foreach (var key in etkilenen)
            {
                if (Enum.TryParse<FiyatKaynak>(key, ignoreCase: true, out var kaynak))
                {
                    // With the local record gone, GetDurum shows the server summary or the current
                    // rule straight away.
                    _yerel.TryRemove(kaynak, out _);
                }
            }
        }

        // Raised on every manifest update, even without an announcement, so views pick up changes
        // to rules.
        Changed?.Invoke();
    }

    private void EmitTelemetryIfAllowed(ClientScraperHealthReportDto report, bool force)
    {
        // Reports built in this class always use kaynak.ToString(), so parsing only fails for a
        // key that does not name a FiyatKaynak.
        if (!Enum.TryParse<FiyatKaynak>(report.SourceKey, ignoreCase: true, out var kaynak))
        {
            return;
        }

        var simdi = DateTimeOffset.UtcNow;
        // For example, if a Timeout report went out at minute 0, a non-forced failure at minute 1
        // is dropped. One at minute 2 goes out.
        if (!force && _sonTelemetriUtc.TryGetValue(kaynak, out var son) && simdi - son < TelemetriAraligi)
        {
            return;
        }

        // The time is recorded before the event is raised, so forced reports also restart the
        // two-minute window.
        _sonTelemetriUtc[kaynak] = simdi;
        TelemetryReady?.Invoke(report);
    }

    /// <summary>
    /// A single local observation for one source. It is rebuilt on every success or failure rather
    /// than updated.
    /// </summary>
    private sealed class KaynakSaglikKaydi
    {
        public FiyatKaynak Kaynak { get; init; }
        public ScraperSourceStatus Status { get; init; }
        public ScraperErrorKind ErrorKind { get; init; }
        public string? UserMessage { get; init; }
        public int? LastHttpStatusCode { get; init; }
        public int? LatencyMs { get; init; }
        public int ConsecutiveFailures { get; init; }
        public DateTimeOffset? LastCheckedUtc { get; init; }
        public DateTimeOffset? LastHealthyUtc { get; init; }
        public DateTimeOffset? LastFailureUtc { get; init; }
    }
}
