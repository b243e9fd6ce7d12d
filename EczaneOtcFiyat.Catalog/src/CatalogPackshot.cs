/*
 * Turns a candidate product image URL into an absolute https URL, or null. It decodes entities,
 * resolves protocol-relative and relative forms, requires an http(s) scheme and a host, rejects
 * filler images, drops the fragment and upgrades http.
 */
using System.Net;

namespace EczaneOtcFiyat.Catalog;

/// <summary>Katalog packshot URL&apos;i: mutlak HTTPS, parçacıksız, yer tutucu/favicon değil.</summary>
public static class CatalogPackshot
{
    public static string? NormalizeUrl(string? raw, string? pageUrl)
    {
        var value = WebUtility.HtmlDecode(raw)?.Trim();
        if (string.IsNullOrWhiteSpace(value))
            return null;

        if (value.StartsWith("//", StringComparison.Ordinal))
            value = "https:" + value;

        Uri? absolute = null;
        // A root-relative path is never taken as absolute (Linux would read "/img/p.jpg" as a file).
        if (!value.StartsWith('/') && Uri.TryCreate(value, UriKind.Absolute, out var direct))
            absolute = direct;
        else if (!string.IsNullOrWhiteSpace(pageUrl) && Uri.TryCreate(pageUrl, UriKind.Absolute, out var baseUri) &&
                 Uri.TryCreate(baseUri, value, out var combined))
            absolute = combined;

        if (absolute is null || (absolute.Scheme != Uri.UriSchemeHttp && absolute.Scheme != Uri.UriSchemeHttps) ||
            string.IsNullOrWhiteSpace(absolute.Host))
            return null;

        if (IsRejected(absolute))
            return null;

        var builder = new UriBuilder(absolute) { Fragment = string.Empty };
        if (builder.Scheme == Uri.UriSchemeHttp)
            (builder.Scheme, builder.Port) = (Uri.UriSchemeHttps, -1);
        return builder.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Only the lowercased path is checked; host and query are not.
    /// </summary>
    public static bool IsRejected(Uri uri)
    {
        var path = uri.AbsolutePath.ToLowerInvariant();
        return path.Contains("favicon", StringComparison.Ordinal) ||
               path.Contains("/sprite", StringComparison.Ordinal) ||
               path.Contains("1x1", StringComparison.Ordinal) ||
               path.Contains("pixel.gif", StringComparison.Ordinal) ||
               path.Contains("blank.gif", StringComparison.Ordinal) ||
               path.Contains("placeholder", StringComparison.Ordinal);
    }
}
