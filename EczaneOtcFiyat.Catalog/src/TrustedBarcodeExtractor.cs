using System.Text.RegularExpressions;

namespace EczaneOtcFiyat.Catalog;

/// <summary>
/// Barcode, product name, brand and image recovery from manufacturer product pages and
/// sitemaps. Every barcode candidate is gated through <see cref="Gtin.TryParse"/>.
/// </summary>
public static partial class TrustedBarcodeExtractor
{
    /// <summary>First value that passes <see cref="Gtin.TryParse"/>, in argument order.</summary>
    private static string? FirstValid(params string?[] values)
    {
        // Returns the candidate as passed, so callers must hand in already digit-only strings for
        // the result to be a usable barcode.
        foreach (var value in values)
            if (Gtin.TryParse(value) is not null)
                return value;
        return null;
    }

    /// <summary>
    /// The order of arguments to FirstValid sets precedence. Because they are params arguments,
    /// every tier is evaluated even when an earlier one already holds a valid barcode.
    /// </summary>
    public static string? Extract(string? html)
    {
        // A null, empty or whitespace page yields null before any regex runs.
        if (string.IsNullOrWhiteSpace(html))
            return null;

        // source order, every tier gated through Gtin.TryParse:
        //   1. JSON-LD gtin fields.
        //   2. barkod-degeri element.
        //   3. product-barcode-code element.
        //   4. chbarcode element.
        //   5. visible "Barkod" label.
        //   6. productDetailModel object embedded in the page.
        return FirstValid(
            JsonLdGtin(html),
            ElementDigits(html, "barkod-degeri"),
            ElementDigits(html, "product-barcode-code"),
            ElementDigits(html, "chbarcode"),
            VisibleBarcodeLabel(html),
            ProductDetailModelGtin(html));
    }

    public static string? JsonLdGtin(string html)
    {
        // Keeps scanning past gtin values that fail the check, so one bad gtin field doesn't hide
        // a later valid one.
        foreach (Match match in JsonLdGtinRegex().Matches(html))
        {
            // The regex already captures 8–14 digits only, so Digits changes nothing here. It just
            // keeps this tier in the same shape as the others.
            var candidate = Digits(match.Groups["v"].Value);
            if (Gtin.TryParse(candidate) is not null)
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// `productDetailModel = {...}` is a JavaScript object literal embedded directly in the
    /// product detail page. Scan for that object and read its barcode/gtin keys.
    /// </summary>
    public static string? ProductDetailModelGtin(string html)
    {
        // The lazy body stops at the first '}' followed by ';'. A model with nested objects can
        // therefore be cut short, fail to parse, and give null.
        var match = ProductDetailModelRegex().Match(html);
        if (!match.Success)
            return null;

        // The capture must be strict JSON. A JavaScript literal with unquoted keys or single
        // quotes throws JsonException and is treated as no barcode.
        var json = match.Groups["json"].Value;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // Only top-level keys of the model are read. Nested objects are not searched.
            if (TryReadBarcode(doc.RootElement, out var value))
                return value;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Every loc/lastmod pair in a sitemap's XML, in document order; duplicate locations
    /// (case-insensitive) keep their first occurrence.
    /// </summary>
    public static IReadOnlyList<SitemapUrl> ParseSitemap(string xml)
    {
        // Null, empty and whitespace-only sitemaps give an empty list, never null.
        if (string.IsNullOrWhiteSpace(xml)) return Array.Empty<SitemapUrl>();
        // Loc is trimmed and then HTML-decoded, so entity-encoded URLs (&amp;) come out usable. A
        // missing or blank lastmod becomes null.
        var urls = SitemapLocRegex().Matches(xml).Select(match =>
            new SitemapUrl(
                System.Net.WebUtility.HtmlDecode(match.Groups["loc"].Value.Trim()),
                NullIfEmpty(match.Groups["lastmod"].Value)))
            .Where(static x => x.Loc.Length > 0)
            .DistinctBy(static x => x.Loc, StringComparer.OrdinalIgnoreCase);
        // Materialised so callers get a stable list instead of re-running the regex on each
        // enumeration.
        return urls.ToList();
    }

    /// <summary>
    /// `schema.org/Brand` name from the page's JSON-LD. Null when missing or blank.
    /// </summary>
    public static string? BrandFromJsonLd(string html)
    {
        // Matches only when "@type":"Brand" comes directly before "name" in the brand object.
        // Other key orders give null.
        var match = JsonLdBrandRegex().Match(html);
        if (!match.Success)
            return null;

        return NullIfEmpty(System.Net.WebUtility.HtmlDecode(match.Groups[1].Value));
    }

    /// <summary>
    /// First JSON-LD `name`, falling back to og:title then the page title. Returned null
    /// (not empty) when the first matching source is blank or nothing is found.
    /// </summary>
    public static string? ProductName(string html)
    {
        // The first "name" key anywhere in the page wins, which can belong to any JSON-LD object.
        // Once this matches, a blank value returns null without trying og:title. Values stop at
        // the first quote or apostrophe.
        var jsonLd = JsonLdNameRegex().Match(html);
        if (jsonLd.Success)
            return NullIfEmpty(System.Net.WebUtility.HtmlDecode(jsonLd.Groups[1].Value));

        var og = OgTitleRegex().Match(html);
        if (og.Success)
            return NullIfEmpty(System.Net.WebUtility.HtmlDecode(og.Groups[1].Value));

        var title = TitleRegex().Match(html);
        return title.Success ? NullIfEmpty(System.Net.WebUtility.HtmlDecode(title.Groups[1].Value)) : null;
    }

    public static string? ProductImage(string html, string? pageUrl = null)
    {
        if (string.IsNullOrWhiteSpace(html))
            return null;

        // Candidates are produced lazily, so later sources are only scanned until NormalizeUrl
        // accepts one. Relative URLs are resolved against pageUrl when it is given.
        return EnumerateImageCandidates(html)
            .Select(candidate => CatalogPackshot.NormalizeUrl(candidate, pageUrl))
            .FirstOrDefault(static url => url is not null);
    }

    private static IEnumerable<string> EnumerateImageCandidates(string html)
    {
        // Every JSON-LD image match comes before og:image, then twitter:image, then link
        // rel=image_src. Only absolute http(s) URLs are taken from JSON-LD.
        foreach (Match match in JsonLdImageUrlRegex().Matches(html))
            yield return match.Groups["v"].Value;

        var og = OgImageRegex().Match(html);
        if (og.Success)
            yield return og.Groups["v"].Value;

        var twitter = TwitterImageRegex().Match(html);
        if (twitter.Success)
            yield return twitter.Groups["v"].Value;

        var linkedImage = ImageSrcLinkRegex().Match(html);
        if (linkedImage.Success)
            yield return linkedImage.Groups["v"].Value;
    }

    /// <summary>Visible &quot;Barkod: 9789750991012&quot; patterns. Lower precedence than JSON-LD.</summary>
    private static string? VisibleBarcodeLabel(string html)
    {
        // Only the first "Barkod" label is tried. If it fails the check, this tier gives nothing
        // rather than looking for a later label.
        var match = VisibleBarcodeRegex().Match(html);
        return match.Success ? Digits(match.Groups["v"].Value) : null;
    }

    /// <summary>
    /// Digits of the text inside the element with the given id
    /// (`&lt;span id="barkod-degeri"&gt;8999114306043&lt;/span&gt;`).
    /// </summary>
    private static string? ElementDigits(string html, string id)
    {
        // The id attribute must sit in the opening tag, and the value is text up to the next '<'.
        // An element whose content starts with a child tag does not match.
        var pattern = $@"id\s*=\s*[""']{Regex.Escape(id)}[""'][^>]*>(?<v>[^<]+)";
        var match = Regex.Match(html, pattern, RegexOptions.IgnoreCase);
        return match.Success ? Digits(match.Groups["v"].Value) : null;
    }

    private static bool TryReadBarcode(System.Text.Json.JsonElement element, out string? barcode)
    {
        barcode = null;
        if (element.ValueKind != System.Text.Json.JsonValueKind.Object)
            return false;

        // TryGetProperty is case-sensitive, hence the explicit casing variants. The first key
        // whose digits pass the check wins.
        var properties = new[] { "barcode", "Barcode", "gtin", "gtin13", "Gtin", "Gtin13", "barkod", "Barkod" };
        foreach (var property in properties)
        {
            if (!element.TryGetProperty(property, out var value))
                continue;

            // ToString gives the raw text for numbers and the string value for strings, so both
            // "barcode": 869... and "barcode": "869..." work.
            var candidate = Digits(value.ToString());
            if (Gtin.TryParse(candidate) is not null)
            {
                barcode = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Null or blank input gives "", never null. Separators such as spaces or dashes inside a
    /// barcode are dropped.
    /// </summary>
    private static string Digits(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : new string(value.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Trims the value as well as turning blank into null.
    /// </summary>
    private static string? NullIfEmpty(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    [GeneratedRegex(@"[""']gtin(?:8|12|13|14)?[""']\s*:\s*[""'](?<v>\d{8,14})[""']", RegexOptions.IgnoreCase)]
    private static partial Regex JsonLdGtinRegex();

    [GeneratedRegex(@"[""']name[""']\s*:\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase)]
    private static partial Regex JsonLdNameRegex();

    [GeneratedRegex(@"[""']brand[""']\s*:\s*\{\s*[""']@type[""']\s*:\s*[""']Brand[""']\s*,\s*[""']name[""']\s*:\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase)]
    private static partial Regex JsonLdBrandRegex();

    [GeneratedRegex(@"property\s*=\s*[""']og:title[""']\s+content\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase)]
    private static partial Regex OgTitleRegex();

    [GeneratedRegex(@"[""']image[""']\s*:\s*(?:\[\s*)?[""'](?<v>https?:[^""']+)[""']|[""']image[""']\s*:\s*\{\s*(?:[^{}]|\{[^{}]*\})*?[""']url[""']\s*:\s*[""'](?<v>https?:[^""']+)[""']", RegexOptions.IgnoreCase)]
    private static partial Regex JsonLdImageUrlRegex();

    [GeneratedRegex(@"(?:property|name)\s*=\s*[""']og:image(?::url)?[""']\s+content\s*=\s*[""'](?<v>[^""']+)[""']|content\s*=\s*[""'](?<v>[^""']+)[""']\s+(?:property|name)\s*=\s*[""']og:image(?::url)?[""']", RegexOptions.IgnoreCase)]
    private static partial Regex OgImageRegex();

    [GeneratedRegex(@"(?:property|name)\s*=\s*[""']twitter:image(?::src)?[""']\s+content\s*=\s*[""'](?<v>[^""']+)[""']|content\s*=\s*[""'](?<v>[^""']+)[""']\s+(?:property|name)\s*=\s*[""']twitter:image(?::src)?[""']", RegexOptions.IgnoreCase)]
    private static partial Regex TwitterImageRegex();

    [GeneratedRegex(@"<link\s[^>]*rel\s*=\s*[""']image_src[""'][^>]*href\s*=\s*[""'](?<v>[^""']+)[""']|<link\s[^>]*href\s*=\s*[""'](?<v>[^""']+)[""'][^>]*rel\s*=\s*[""']image_src[""']", RegexOptions.IgnoreCase)]
    private static partial Regex ImageSrcLinkRegex();

    [GeneratedRegex(@"<title>([^<]+)</title>", RegexOptions.IgnoreCase)]
    private static partial Regex TitleRegex();

    [GeneratedRegex(@"Barkod\s*[:#]?\s*(?<v>\d{8,14})", RegexOptions.IgnoreCase)]
    private static partial Regex VisibleBarcodeRegex();

    [GeneratedRegex(@"productDetailModel\s*=\s*(?<json>\{.*?\})\s*;", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ProductDetailModelRegex();

    [GeneratedRegex(@"<loc>\s*(?<loc>[^<]+)\s*</loc>(?:\s*<lastmod>\s*(?<lastmod>[^<]+)\s*</lastmod>)?", RegexOptions.IgnoreCase)]
    private static partial Regex SitemapLocRegex();
}
