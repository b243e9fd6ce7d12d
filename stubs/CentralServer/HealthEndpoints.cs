/*
 * Scraper configuration and source health endpoints of the central server stand-in, kept in memory
 * for the life of the app. The manifest (per-source rules and mini-update announcements) starts from
 * kaynak-kurallari.json beside the program (empty when the file is missing); the health starts
 * empty. Clients' telemetry reports are kept for fifteen minutes and folded into the global health:
 * the latest report of a source decides its state (a failure maps its error kind to a status), and
 * the failures among them give the counts. An operator (or a test) may replace the manifest or the
 * base health with a POST. Every request needs a bearer token; without one it answers 401.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using EczaneOtcFiyat.Shared.ScraperHealth;

namespace EczaneOtcFiyat.Stubs.CentralServer;

public static class HealthEndpoints
{
    private static readonly TimeSpan RaporSuresi = TimeSpan.FromMinutes(15);

    public static void MapHealth(this WebApplication app)
    {
        var dosya = Path.Combine(AppContext.BaseDirectory, "kaynak-kurallari.json");
        var depo = new SaglikDeposu(File.Exists(dosya)
            ? JsonSerializer.Deserialize<ScraperConfigManifestDto>(File.ReadAllText(dosya),
                new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } })!
            : new ScraperConfigManifestDto());

        app.MapGet("api/scraper/config", (HttpContext context) =>
            AuthEndpoints.AccountOf(context) is null ? Results.Unauthorized() : Results.Ok(depo.Manifest));

        app.MapPost("api/scraper/config", (HttpContext context, ScraperConfigManifestDto manifest) =>
        {
            if (AuthEndpoints.AccountOf(context) is null)
                return Results.Unauthorized();
            depo.Manifest = manifest;
            return Results.NoContent();
        });

        app.MapGet("api/scraper/health", (HttpContext context) =>
            AuthEndpoints.AccountOf(context) is null ? Results.Unauthorized() : Results.Ok(depo.Ozet()));

        app.MapPost("api/scraper/health", (HttpContext context, GlobalSourceHealthResponse saglik) =>
        {
            if (AuthEndpoints.AccountOf(context) is null)
                return Results.Unauthorized();
            depo.TemelDegistir(saglik.Sources);
            return Results.NoContent();
        });

        app.MapPost("api/scraper/telemetry", (HttpContext context, ClientScraperHealthReportDto rapor) =>
        {
            if (AuthEndpoints.AccountOf(context) is null)
                return Results.Unauthorized();
            if (ScraperSourceCatalog.Find(rapor.SourceKey) is not { } kaynak)
                return Results.BadRequest(new { Error = "Bilinmeyen kaynak." });
            depo.RaporEkle(kaynak.Key, rapor);
            return Results.Accepted();
        });
    }

    private sealed class SaglikDeposu(ScraperConfigManifestDto manifest)
    {
        private readonly object _kilit = new();
        private readonly Dictionary<string, SourceHealthSnapshotDto> _temel = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<(DateTimeOffset Zaman, ClientScraperHealthReportDto Rapor)>> _raporlar = new();
        private ScraperConfigManifestDto _manifest = manifest;

        public ScraperConfigManifestDto Manifest
        {
            get { lock (_kilit) return _manifest; }
            set { lock (_kilit) _manifest = value; }
        }

        public void TemelDegistir(IEnumerable<SourceHealthSnapshotDto> kaynaklar)
        {
            lock (_kilit)
            {
                _temel.Clear();
                foreach (var s in kaynaklar)
                    if (ScraperSourceCatalog.Find(s.SourceKey) is { } k)
                    {
                        s.SourceKey = k.Key;
                        s.DisplayName = k.DisplayName;
                        _temel[k.Key] = s;
                    }
            }
        }

        public void RaporEkle(string key, ClientScraperHealthReportDto rapor)
        {
            lock (_kilit)
            {
                if (!_raporlar.TryGetValue(key, out var liste))
                    _raporlar[key] = liste = [];
                liste.Add((DateTimeOffset.UtcNow, rapor));
            }
        }

        public GlobalSourceHealthResponse Ozet()
        {
            lock (_kilit)
            {
                var sinir = DateTimeOffset.UtcNow - RaporSuresi;
                foreach (var liste in _raporlar.Values)
                    liste.RemoveAll(r => r.Zaman < sinir);

                var kaynaklar = ScraperSourceCatalog.All
                    .Where(k => _temel.ContainsKey(k.Key) || _raporlar.GetValueOrDefault(k.Key) is { Count: > 0 })
                    .Select(k => Katla(k, _temel.GetValueOrDefault(k.Key), _raporlar.GetValueOrDefault(k.Key) ?? []))
                    .ToList();
                return new GlobalSourceHealthResponse
                {
                    ActiveConfigVersion = _manifest.Version,
                    LatestAnnouncement = _manifest.LatestAnnouncement,
                    Sources = kaynaklar,
                };
            }
        }

        /// <summary>The base summary of a source, or, when clients reported on it in the last fifteen minutes, their reports.</summary>
        private static SourceHealthSnapshotDto Katla(ScraperSourceCatalog.SourceDescriptor kaynak, SourceHealthSnapshotDto? temel,
            List<(DateTimeOffset Zaman, ClientScraperHealthReportDto Rapor)> raporlar)
        {
            if (raporlar.Count == 0)
                return temel!;

            var (zaman, son) = raporlar[^1];
            var sonBasari = raporlar.FindLastIndex(r => r.Rapor.Success);
            var sonHata = raporlar.FindLastIndex(r => !r.Rapor.Success);
            return new SourceHealthSnapshotDto
            {
                SourceKey = kaynak.Key,
                DisplayName = kaynak.DisplayName,
                Status = son.Success ? ScraperSourceStatus.Healthy : DurumOf(son.ErrorKind),
                ErrorKind = son.Success ? ScraperErrorKind.None : son.ErrorKind,
                LastHttpStatusCode = son.HttpStatusCode,
                LatencyMs = son.LatencyMs,
                ConsecutiveFailures = raporlar.Count - 1 - sonBasari,
                ClientFailureReportsLast15Min = raporlar.Count(r => !r.Rapor.Success),
                LastCheckedUtc = zaman,
                LastHealthyUtc = sonBasari >= 0 ? raporlar[sonBasari].Zaman : temel?.LastHealthyUtc,
                LastFailureUtc = sonHata >= 0 ? raporlar[sonHata].Zaman : temel?.LastFailureUtc,
            };
        }

        private static ScraperSourceStatus DurumOf(ScraperErrorKind tur) => tur switch
        {
            ScraperErrorKind.TerminalUnavailable or ScraperErrorKind.Timeout or ScraperErrorKind.TerminalServerError => ScraperSourceStatus.Unavailable,
            ScraperErrorKind.StructureChange => ScraperSourceStatus.StructureError,
            ScraperErrorKind.DisabledByConfig => ScraperSourceStatus.Maintenance,
            ScraperErrorKind.AuthExpired => ScraperSourceStatus.AuthExpired,
            _ => ScraperSourceStatus.Degraded,
        };
    }
}
