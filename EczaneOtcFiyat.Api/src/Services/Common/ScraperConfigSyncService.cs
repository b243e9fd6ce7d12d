/*
 * Keeps the scraper configuration and the global source health in step with the central server.
 * A refresh reads the manifest (GET api/scraper/config) into ScraperRuntimeConfigStore, applied only
 * when its version or time differs from the held one, and the global health (GET api/scraper/health)
 * into KaynakSaglikServisi; it runs on Start, every YenilemeAraligi, on a sign-in, on a detected
 * site structure change and on RefreshNowAsync. The health service's telemetry reports are posted
 * to the server (POST api/scraper/telemetry). Every request carries the session's bearer token;
 * signed out, nothing is sent. StateChanged is raised when a refresh starts and ends.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using EczaneOtcFiyat.Api.Models;
using EczaneOtcFiyat.Api.Services.Auth;
using EczaneOtcFiyat.Shared.ScraperHealth;

namespace EczaneOtcFiyat.Api.Services.Common;

/// <summary>
/// Kaynak kurallarını, mini güncelleme duyurularını ve küresel kaynak sağlığını merkezi sunucudan
/// çeker; istemcinin sağlık raporlarını sunucuya iletir.
/// </summary>
public sealed class ScraperConfigSyncService : IDisposable
{
    public static TimeSpan YenilemeAraligi { get; } = TimeSpan.FromMinutes(5);

    private readonly IHttpClientFactory _httpFactory;
    private readonly ILicenseAuthService _auth;
    private readonly ScraperRuntimeConfigStore _configStore;
    private readonly KaynakSaglikServisi _saglik;
    private readonly ILogger<ScraperConfigSyncService> _logger;
    private readonly CancellationTokenSource _dur = new();
    private int _yenileniyor;
    private int _started;

    public ScraperConfigSyncService(IHttpClientFactory httpFactory, ILicenseAuthService auth,
        ScraperRuntimeConfigStore configStore, KaynakSaglikServisi saglik, ILogger<ScraperConfigSyncService> logger)
    {
        _httpFactory = httpFactory;
        _auth = auth;
        _configStore = configStore;
        _saglik = saglik;
        _logger = logger;
        _auth.StateChanged += OnAuthChanged;
        _saglik.TelemetryReady += OnTelemetryReady;
        _saglik.StructureChangeDetected += OnStructureChangeDetected;
    }

    public event Action? StateChanged;

    public bool IsRefreshing => Volatile.Read(ref _yenileniyor) == 1;

    /// <summary>Manifest ve sağlık özetinin ikisinin de okunduğu son eşitleme (UTC).</summary>
    public DateTimeOffset? LastSyncedUtc { get; private set; }

    /// <summary>İlk eşitlemeyi yapar ve periyodik döngüyü başlatır (bir kez).</summary>
    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 0)
            _ = DonguAsync(_dur.Token);
    }

    public async Task RefreshNowAsync()
    {
        var token = _auth.IsAuthenticated ? _auth.Current?.AccessToken : null;
        if (string.IsNullOrWhiteSpace(token) || Interlocked.Exchange(ref _yenileniyor, 1) == 1)
            return;

        StateChanged?.Invoke();
        try
        {
            var http = _httpFactory.CreateClient("LicenseServer");
            var manifest = await OkuAsync<ScraperConfigManifestDto>(http, "api/scraper/config", token);
            var eldeki = _configStore.Current;
            if (manifest is not null && (manifest.Version != eldeki.Version || manifest.UpdatedAtUtc != eldeki.UpdatedAtUtc))
                _configStore.Apply(manifest);

            var saglik = await OkuAsync<GlobalSourceHealthResponse>(http, "api/scraper/health", token);
            if (saglik is not null)
                _saglik.UygulaSunucuDurumu(saglik);

            if (manifest is not null && saglik is not null)
                LastSyncedUtc = DateTimeOffset.UtcNow;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            _logger.LogWarning(ex, "Kaynak kuralları ve sağlık özeti sunucudan okunamadı.");
        }
        finally
        {
            Volatile.Write(ref _yenileniyor, 0);
        }
        StateChanged?.Invoke();
    }

    private async Task<T?> OkuAsync<T>(HttpClient http, string yol, string token) where T : class
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, yol);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await http.SendAsync(request);
        if (response.IsSuccessStatusCode)
            return await response.Content.ReadFromJsonAsync<T>();

        _logger.LogInformation("{Yol} okunamadı ({Status}).", yol, (int)response.StatusCode);
        return null;
    }

    private async Task GonderAsync(ClientScraperHealthReportDto rapor, string token)
    {
        try
        {
            var http = _httpFactory.CreateClient("LicenseServer");
            using var request = new HttpRequestMessage(HttpMethod.Post, "api/scraper/telemetry") { Content = JsonContent.Create(rapor) };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                _logger.LogInformation("Kaynak sağlık raporu kabul edilmedi ({Status}).", (int)response.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            _logger.LogWarning(ex, "Kaynak sağlık raporu gönderilemedi.");
        }
    }

    private void OnTelemetryReady(ClientScraperHealthReportDto rapor)
    {
        var token = _auth.IsAuthenticated ? _auth.Current?.AccessToken : null;
        if (!string.IsNullOrWhiteSpace(token))
            _ = GonderAsync(rapor, token);
    }

    private void OnStructureChangeDetected(FiyatKaynak kaynak) => _ = RefreshNowAsync();

    private void OnAuthChanged()
    {
        if (_auth.IsAuthenticated)
            _ = RefreshNowAsync();
    }

    private async Task DonguAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(YenilemeAraligi);
        try
        {
            do
            {
                await RefreshNowAsync();
            }
            while (await timer.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Dispose()
    {
        _dur.Cancel();
        _auth.StateChanged -= OnAuthChanged;
        _saglik.TelemetryReady -= OnTelemetryReady;
        _saglik.StructureChangeDetected -= OnStructureChangeDetected;
    }
}
