/*
 * Small request helpers shared by the scrapers: the Origin and Referer a browser would send, and
 * the barcode form used as a lookup key.
 */
namespace EczaneOtcFiyat.Api.Services.Common;

public static class HttpClientDefaults
{
    public static void ApplyOriginHeaders(HttpRequestMessage request, string origin, string referer)
    {
        request.Headers.Remove("Origin");
        request.Headers.TryAddWithoutValidation("Origin", origin);
        if (Uri.TryCreate(referer, UriKind.Absolute, out var uri))
            request.Headers.Referrer = uri;
    }
}

public static class BarkodNormalizer
{
    /// <summary>Geçerli bir GTIN'in rakamları (8, 12, 13 veya 14 hane); değilse null.</summary>
    public static string? Normalize(string barkod) =>
        EczaneOtcFiyat.Catalog.Gtin.TryParse(barkod)?.Original;
}
