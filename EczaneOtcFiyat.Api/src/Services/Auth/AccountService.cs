/*
 * Calls the licence server's account endpoints with the current session's access token as a
 * Bearer header: GET api/account/profile reads the e-mail and phone on file, and POST
 * api/account/email-change / api/account/phone-change ask the server to mail a change link to the
 * registered e-mail address. With no token nothing is sent. Failures never throw: the profile
 * comes back null, and a change request answers with the server's error text or a status text.
 */
using System.Net.Http.Json;
using System.Text.Json;
using EczaneOtcFiyat.Shared.Auth;

namespace EczaneOtcFiyat.Api.Services.Auth;

public sealed class AccountService : IAccountService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _httpClient;
    private readonly ILicenseAuthService _auth;

    public AccountService(IHttpClientFactory httpClientFactory, ILicenseAuthService auth)
    {
        _httpClient = httpClientFactory.CreateClient("LicenseServer");
        _auth = auth;
    }

    public async Task<AccountProfileDto?> GetProfileAsync()
    {
        using HttpRequestMessage? request = LicenseServerRequest.Create(_auth, HttpMethod.Get, "api/account/profile");
        if (request == null)
            return null;

        try
        {
            using HttpResponseMessage response = await _httpClient.SendAsync(request);
            return response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<AccountProfileDto>(JsonOptions)
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    public Task<(bool Ok, string? Success, string? Error)> RequestEmailChangeAsync() =>
        RequestChangeAsync("api/account/email-change", "E-posta değişikliği için link kayıtlı e-posta adresinize gönderildi.");

    public Task<(bool Ok, string? Success, string? Error)> RequestPhoneChangeAsync() =>
        RequestChangeAsync("api/account/phone-change", "Telefon değişikliği için link kayıtlı e-posta adresinize gönderildi.");

    /// <summary>
    /// A 2xx answer succeeds unless its body says otherwise; the server's Message is shown when it
    /// sends one. On failure the server's Error is shown, else the status text.
    /// </summary>
    private async Task<(bool Ok, string? Success, string? Error)> RequestChangeAsync(string path, string sentText)
    {
        using HttpRequestMessage? request = LicenseServerRequest.Create(_auth, HttpMethod.Post, path);
        if (request == null)
            return (false, null, "Oturum açık değil.");

        try
        {
            using HttpResponseMessage response = await _httpClient.SendAsync(request);
            AccountChangeResponse? body = await ReadChangeResponseAsync(response);
            if (response.IsSuccessStatusCode && body is not { Success: false })
                return (true, string.IsNullOrWhiteSpace(body?.Message) ? sentText : body.Message, null);

            return (false, null, string.IsNullOrWhiteSpace(body?.Error) ? LicenseServerRequest.HataMetni(response.StatusCode) : body.Error);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, null, "Sunucuya ulaşılamadı.");
        }
    }

    /// <summary>An empty or non-JSON body (a bare status) reads as null.</summary>
    private static async Task<AccountChangeResponse?> ReadChangeResponseAsync(HttpResponseMessage response)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<AccountChangeResponse>(JsonOptions);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }
}
