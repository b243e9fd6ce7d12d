/*
 * Calls the licence server's mobile endpoints to create a pairing code, list paired phones and
 * revoke one, and each request carries the current session's access token as a Bearer header.
 * Every public method returns a tuple instead of throwing. CreateRequest yields null when no token
 * is held, HataMetni turns non-success statuses into user-facing text, and network, cancellation
 * and JSON failures become a generic unreachable message.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using EczaneOtcFiyat.Shared.Mobile;

namespace EczaneOtcFiyat.Api.Services.Auth;

/// <summary>
/// Sunucunun <c>/api/mobile/*</c> uçlarını kullanan istemci: cihaz
/// eşleştirme kodu üretme, bağlı cihazları listeleme, cihaz koparma — hepsi giriş yapmış
/// eczanenin kimliğiyle (Bearer) çalışır.
/// </summary>
public sealed class MobileDevicesClient
{
    /// <summary>
    /// Case-insensitive so that camelCase JSON from the server binds to the shared DTO properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _httpClient;
    private readonly ILicenseAuthService _auth;

    public MobileDevicesClient(IHttpClientFactory httpClientFactory, ILicenseAuthService auth)
    {
        // Requests use relative paths, so they resolve against the base address configured for
        // this named client.
        _httpClient = httpClientFactory.CreateClient("LicenseServer");
        _auth = auth;
    }

    /// <summary>Telefonun taratacağı 6 haneli eşleştirme kodunu ister (hata: UI'a gösterilecek metin).</summary>
    public async Task<(MobilePairingCodeResponse? Code, string? Error)> CreatePairingCodeAsync(CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage? request = CreateRequest(HttpMethod.Post, "api/mobile/pairing-code");
        if (request == null)
            return (null, "Oturum açık değil.");

        try
        {
            using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return (null, HataMetni(response.StatusCode));

            MobilePairingCodeResponse? body = await response.Content.ReadFromJsonAsync<MobilePairingCodeResponse>(JsonOptions, cancellationToken);
            // A JSON null body counts as an invalid response here, unlike in the device list.
            return body is not null ? (body, null) : (null, "Sunucudan geçersiz yanıt geldi.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // TaskCanceledException covers both caller cancellation and an HttpClient timeout, and
            // both are reported as the server being unreachable.
            return (null, "Sunucuya ulaşılamadı.");
        }
    }

    /// <summary>Bu eczanenin bağlı cihazlarını listeler.</summary>
    public async Task<(List<MobileDeviceDto>? Devices, string? Error)> ListDevicesAsync(CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage? request = CreateRequest(HttpMethod.Get, "api/mobile/devices");
        if (request == null)
            return (null, "Oturum açık değil.");

        try
        {
            using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return (null, HataMetni(response.StatusCode));

            List<MobileDeviceDto>? list = await response.Content.ReadFromJsonAsync<List<MobileDeviceDto>>(JsonOptions, cancellationToken);
            // A null body is treated as having no paired devices.
            return (list ?? new List<MobileDeviceDto>(), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return (null, "Sunucuya ulaşılamadı.");
        }
    }

    /// <summary>Seçilen cihazın oturumunu anında kapatır (bu eczanenin cihazı değilse 404).</summary>
    public async Task<(bool Ok, string? Error)> RevokeDeviceAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage? request = CreateRequest(HttpMethod.Delete, $"api/mobile/devices/{deviceId}");
        if (request == null)
            return (false, "Oturum açık değil.");

        try
        {
            using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken);
            // Any 2xx status counts as success, and no response body is read, which is why
            // JsonException is not caught below.
            return response.IsSuccessStatusCode ? (true, null) : (false, HataMetni(response.StatusCode));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, "Sunucuya ulaşılamadı.");
        }
    }

    private HttpRequestMessage? CreateRequest(HttpMethod method, string path)
    {
        // The token is read at every call rather than cached, so a new or cleared session takes
        // effect at once.
        string? token = _auth.Current?.AccessToken;
        if (string.IsNullOrWhiteSpace(token))
            return null;

        var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    /// <summary>
    /// Maps statuses to the texts shown in the UI; any other status carries its numeric code, so
    /// 500 gives "Sunucu hatası (500)."
    /// </summary>
    private static string HataMetni(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Unauthorized => "Oturumunuzun süresi dolmuş. Lütfen yeniden giriş yapın.",
        HttpStatusCode.Forbidden => "Bu işlem için yetkiniz yok.",
        HttpStatusCode.NotFound => "Sunucu henüz mobil köprü sürümüne güncellenmemiş olabilir.",
        _ => $"Sunucu hatası ({(int)status})."
    };
}
