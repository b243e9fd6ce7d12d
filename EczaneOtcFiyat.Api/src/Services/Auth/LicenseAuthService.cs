/*
 * Holds the pharmacy's session as the licence server last confirmed it. RefreshSessionAsync asks
 * the server's session endpoint (api/auth/session) with the current bearer token; an answer with a
 * session replaces the held one, and any refusal, error or unreachable server clears it. Only the
 * server opens a session: nothing here sets one from a file, a setting or a date. StateChanged is
 * raised outside the lock whenever the held session changes.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using EczaneOtcFiyat.Shared.Auth;

namespace EczaneOtcFiyat.Api.Services.Auth;

public sealed class LicenseAuthService : ILicenseAuthService
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<LicenseAuthService> _logger;
    private readonly object _lock = new();
    private PharmacySessionDto? _current;

    public LicenseAuthService(IHttpClientFactory httpFactory, ILogger<LicenseAuthService> logger)
    {
        _httpFactory = httpFactory;
        _logger = logger;
    }

    public event Action? StateChanged;

    public PharmacySessionDto? Current
    {
        get { lock (_lock) return _current; }
    }

    public bool IsAuthenticated => Current is { AccessToken.Length: > 0 };

    public bool IsLocked => Current is { CanUseApp: false };

    public async Task RefreshSessionAsync()
    {
        var token = Current?.AccessToken;
        PharmacySessionDto? session = null;
        try
        {
            var http = _httpFactory.CreateClient("LicenseServer");
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/auth/session");
            if (!string.IsNullOrWhiteSpace(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await http.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadFromJsonAsync<PharmacyLoginResponse>();
                if (body is { Success: true })
                    session = body.Session;
            }
            else
            {
                _logger.LogInformation("Lisans sunucusu oturumu reddetti ({Status}).", (int)response.StatusCode);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or System.Text.Json.JsonException)
        {
            _logger.LogWarning(ex, "Lisans sunucusuna ulaşılamadı; oturum kapatıldı.");
        }

        bool changed;
        lock (_lock)
        {
            changed = !ReferenceEquals(_current, session);
            _current = session;
        }

        if (changed)
            StateChanged?.Invoke();
    }
}
