/*
 * Fetches and saves the signed-in user's depot credential data on the license server, attaching
 * the current access token as a Bearer header on each request. Both GetAsync and SaveAsync first
 * call CreateRequest; a null request means no usable token, and the method returns a failed result
 * with status code 0 without any network call. Responses are mapped to result records whose
 * ErrorStatusCode is 0 on success and the HTTP status otherwise; the Status, Error and Items that
 * DepotCredentialService reads are derived from those (404/405: a server without depot support).
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using EczaneOtcFiyat.Shared.Auth;

namespace EczaneOtcFiyat.Api.Services.Auth;

/// <summary>
/// Merkezi sunucunun oturum sahibine ait depo kimlik bilgisi uçları için ince istemci.
/// <see cref="IHttpClientFactory"/> üzerinden bir HttpClient alınır; istek başına oturum açmış kullanıcının
/// (<see cref="ILicenseAuthService.Current"/>) erişim belirteciyle <c>Authorization: Bearer</c> başlığı eklenir.
/// </summary>
public sealed class DepotCredentialsClient
{
    /// <summary>
    /// Case-insensitive matching lets server JSON in any property casing bind to the DTOs; the same
    /// options also serialize the save body.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _httpClient;
    private readonly ILicenseAuthService _auth;

    public DepotCredentialsClient(IHttpClientFactory httpClientFactory, ILicenseAuthService auth)
    {
        // CreateRequest builds a relative URI, so this named client needs a BaseAddress; without
        // one, SendAsync throws.
        _httpClient = httpClientFactory.CreateClient("LicenseServer");
        _auth = auth;
    }

    /// <summary>GET /api/account/depots — yalnız meta; oturum yoksa başarısız sonuç.</summary>
    public async Task<DepotFetchResult> GetAsync(CancellationToken cancellationToken = default)
    {
        var request = CreateRequest(HttpMethod.Get);
        if (request is null)
        {
            // Status code 0 marks the no-token case and keeps it apart from every real HTTP
            // failure.
            return new DepotFetchResult(Ok: false, DualFeatureUnlocked: false, Grup: null, ErrorStatusCode: 0);
        }

        // Network exceptions from SendAsync are not caught here and reach the caller; the response
        // is disposed when the method ends.
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return new DepotFetchResult(Ok: false, DualFeatureUnlocked: false, Grup: null, ErrorStatusCode: (int)response.StatusCode);
        }

        // A 204 counts as success with no depot data and is checked before reading, because JSON
        // parsing of an empty body would throw.
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            return new DepotFetchResult(Ok: true, DualFeatureUnlocked: false, Grup: null, ErrorStatusCode: 0);
        }

        var body = await response.Content.ReadFromJsonAsync<DepotCredentialListDto>(JsonOptions, cancellationToken).ConfigureAwait(false);
        if (body is null)
        {
            return new DepotFetchResult(Ok: true, DualFeatureUnlocked: false, Grup: null, ErrorStatusCode: 0);
        }

        // The Grup carries the account's depot list; DualFeatureUnlocked is passed through
        // unchanged.
        return new DepotFetchResult(Ok: true, DualFeatureUnlocked: body.DualFeatureUnlocked, Grup: new DepotCredentialGrup(body.Items), ErrorStatusCode: 0);
    }

    /// <summary>POST /api/account/depots — kaydet ya da yenile.</summary>
    public async Task<DepotSaveOutcome> SaveAsync(DepotCredentialSaveRequest body, CancellationToken cancellationToken = default)
    {
        var request = CreateRequest(HttpMethod.Post);
        if (request is null)
        {
            return new DepotSaveOutcome(Ok: false, Result: null, DualFeatureUnlocked: false, ErrorStatusCode: 0);
        }

        request.Content = JsonContent.Create(body, options: JsonOptions);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // 422, 409 ve 500 yanıtları gövdeyle döner; sonuç bu gövdeden okunur.
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.UnprocessableEntity && response.StatusCode != HttpStatusCode.Conflict && response.StatusCode != HttpStatusCode.InternalServerError)
        {
            return new DepotSaveOutcome(Ok: false, Result: null, DualFeatureUnlocked: false, ErrorStatusCode: (int)response.StatusCode);
        }

        // A 422, 409 or 500 body is parsed like a 2xx body, so a 409 that carries a result gives
        // Ok true with ErrorStatusCode 0; Status tells them apart by the result's Error.
        var result = await response.Content.ReadFromJsonAsync<DepotCredentialResult>(JsonOptions, cancellationToken).ConfigureAwait(false);
        if (result is null)
        {
            // A JSON null body also fails here, so a 200 whose body is "null" gives Ok false with
            // ErrorStatusCode 200.
            return new DepotSaveOutcome(Ok: false, Result: null, DualFeatureUnlocked: false, ErrorStatusCode: (int)response.StatusCode);
        }

        return new DepotSaveOutcome(Ok: true, Result: result, DualFeatureUnlocked: result.DualFeatureUnlocked, ErrorStatusCode: 0);
    }

    /// <summary>
    /// A new message is built on every call because an HttpRequestMessage cannot be sent twice, and
    /// the token is read at call time, so a change of sign-in affects the next request.
    /// </summary>
    private HttpRequestMessage? CreateRequest(HttpMethod method)
    {
        var accessToken = _auth.Current?.AccessToken;
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return null;
        }

        var request = new HttpRequestMessage(method, "api/account/depots");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return request;
    }
}

/// <summary>Sunucunun depo şeması karşısındaki durumu.</summary>
public enum DepotServerStatus
{
    Ok,
    /// <summary>Sunucuda depo uçları yok (404/405).</summary>
    Unsupported,
    /// <summary>Oturum yok, süresi dolmuş ya da yetki yok (belirteç yok, 401, 403).</summary>
    Unauthorized,
    Failed,
}

/// <summary>Hesabın depo listesi.</summary>
public sealed record DepotCredentialGrup(IReadOnlyList<DepotCredentialDto> Items);

/// <summary>GET sonucu; Status, Error ve Items istemcinin koyduklarından türetilir.</summary>
public sealed record DepotFetchResult(bool Ok, bool DualFeatureUnlocked, DepotCredentialGrup? Grup, int ErrorStatusCode)
{
    public DepotServerStatus Status => DepotStatus.Of(Ok, null, ErrorStatusCode);
    public string? Error => DepotStatus.ErrorOf(Ok, null, ErrorStatusCode);
    public IReadOnlyList<DepotCredentialDto> Items => Grup?.Items ?? [];
}

/// <summary>POST sonucu; gövdesinde Error taşıyan 409/422/500 yanıtı da başarısızdır.</summary>
public sealed record DepotSaveOutcome(bool Ok, DepotCredentialResult? Result, bool DualFeatureUnlocked, int ErrorStatusCode)
{
    public DepotServerStatus Status => DepotStatus.Of(Ok, Result?.Error, ErrorStatusCode);
    public string? Error => DepotStatus.ErrorOf(Ok, Result?.Error, ErrorStatusCode);
}

/// <summary>HTTP durumunu depo durumuna ve kullanıcıya gösterilecek metne çevirir.</summary>
internal static class DepotStatus
{
    public static DepotServerStatus Of(bool ok, string? error, int code) =>
        ok && error is null ? DepotServerStatus.Ok
        : ok ? DepotServerStatus.Failed
        : code switch
        {
            0 or 401 or 403 => DepotServerStatus.Unauthorized,
            404 or 405 => DepotServerStatus.Unsupported,
            _ => DepotServerStatus.Failed,
        };

    public static string? ErrorOf(bool ok, string? error, int code) =>
        ok ? error : code switch
        {
            0 => "Oturum açık değil.",
            401 => "Oturumunuzun süresi dolmuş. Lütfen yeniden giriş yapın.",
            403 => "Bu işlem için yetkiniz yok.",
            404 or 405 => "Sunucu depo bilgilerini desteklemiyor.",
            _ => $"Sunucu hatası ({code}).",
        };
}
