/*
 * What AccountService, CatalogSearchClient and LocalCatalogService share: a request that carries
 * the session's bearer token (null when no one is signed in, so nothing is sent), and the
 * user-facing text of a refused status.
 */
using System.Net;
using System.Net.Http.Headers;

namespace EczaneOtcFiyat.Api.Services.Auth;

internal static class LicenseServerRequest
{
    /// <summary>Oturumun belirteciyle bir istek; oturum açık değilse null.</summary>
    public static HttpRequestMessage? Create(ILicenseAuthService auth, HttpMethod method, string path)
    {
        var token = auth.Current?.AccessToken;
        if (string.IsNullOrWhiteSpace(token))
            return null;

        var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    public static string HataMetni(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Unauthorized => "Oturumunuzun süresi dolmuş. Lütfen yeniden giriş yapın.",
        HttpStatusCode.Forbidden => "Bu işlem için yetkiniz yok.",
        _ => $"Sunucu hatası ({(int)status})."
    };
}
