/*
 * Asks the central server's catalogue for the home screen's name suggestions (GET
 * api/catalog/search?q=) and sends the issue dialog's reports (POST api/catalog/issues), with the
 * current session's access token as a Bearer header. Signed out, nothing is sent and each call
 * answers with its error text. Failures never throw (a cancelled search does): a call answers with
 * the server's status text or "Sunucuya ulaşılamadı.".
 */
using System.Net.Http.Json;
using System.Text.Json;
using EczaneOtcFiyat.Api.Services.Auth;
using EczaneOtcFiyat.Shared.Catalog;

namespace EczaneOtcFiyat.Api.Services.Catalog;

/// <summary>Merkezi sunucudaki katalog: isim araması ve hata bildirimi.</summary>
public interface ICatalogSearchClient
{
    Task<(IReadOnlyList<CatalogSearchHitDto> Hits, string? Error)> SearchAsync(string query, CancellationToken cancellationToken);

    Task<(bool Ok, string? Error)> ReportIssueAsync(CatalogIssueReportRequest report);
}

public sealed class CatalogSearchClient : ICatalogSearchClient
{
    private const string OturumYok = "Katalog araması için oturum açın.";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly ILicenseAuthService _auth;

    public CatalogSearchClient(IHttpClientFactory httpClientFactory, ILicenseAuthService auth)
    {
        _httpClient = httpClientFactory.CreateClient("LicenseServer");
        _auth = auth;
    }

    public async Task<(IReadOnlyList<CatalogSearchHitDto> Hits, string? Error)> SearchAsync(string query, CancellationToken cancellationToken)
    {
        using var request = LicenseServerRequest.Create(_auth, HttpMethod.Get, "api/catalog/search?q=" + Uri.EscapeDataString(query.Trim()));
        if (request is null)
            return ([], OturumYok);

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return ([], LicenseServerRequest.HataMetni(response.StatusCode));
            return (await response.Content.ReadFromJsonAsync<List<CatalogSearchHitDto>>(JsonOptions, cancellationToken) ?? [], null);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
            || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return ([], "Sunucuya ulaşılamadı.");
        }
    }

    public async Task<(bool Ok, string? Error)> ReportIssueAsync(CatalogIssueReportRequest report)
    {
        using var request = LicenseServerRequest.Create(_auth, HttpMethod.Post, "api/catalog/issues");
        if (request is null)
            return (false, "Bildirim için oturum açın.");

        request.Content = JsonContent.Create(report, options: JsonOptions);
        try
        {
            using var response = await _httpClient.SendAsync(request);
            return response.IsSuccessStatusCode ? (true, null) : (false, LicenseServerRequest.HataMetni(response.StatusCode));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, "Sunucuya ulaşılamadı.");
        }
    }
}
