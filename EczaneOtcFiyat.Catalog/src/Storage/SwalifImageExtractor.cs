/*
 * Pulls a product image URL, title and brand out of an HTML page, tried in order of preference.
 * JSON-LD script blocks are parsed first, and the first Product object whose image ends in a known
 * image extension supplies all three values. If no block yields one, a regex scan of the raw HTML
 * for a JSON-LD image value returns the image alone. Otherwise Open Graph meta tags and an inline
 * Brand object supply whatever matches, and any part that is not found comes back null.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EczaneOtcFiyat.Catalog.Storage;

public static partial class SwalifImageExtractor
{
    // URL extension regex'leri
    private static readonly Regex ExtensionRegex = new(@"\.(?:png|jpe?g|webp|gif|avif|svg|bmp)(?:\?[^""']*)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches only when the property attribute comes before content with whitespace between them,
    /// so a tag written content-first is not found.
    /// </summary>
    private static readonly Regex OgImageRegex = new(@"property\s*=\s*[""']og:image[""']\s+content\s*=\s*[""']([^""']+)[""']",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    [GeneratedRegex(@"property\s*=\s*[""']og:title[""']\s+content\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase)]
    private static partial Regex OgTitleRegex();

    // image inside JSON-LD: "image": "https://..." veya "image": [ "https://..." ], veya "image": {"url": "https://..."}
    // No lookbehind; just match the url value after "image": and optional spaces.
    [GeneratedRegex(@"[""']image[""']\s*:\s*(?:\[\s*)?[""'](?<v>https?:[^""']+)[""']|[""']image[""']\s*:\s*\{\s*(?:[^{}]|\{[^{}]*\})*?[""']url[""']\s*:\s*[""'](?<v>https?:[^""']+)[""']", RegexOptions.IgnoreCase)]
    private static partial Regex ImageUrlRegex();

    [GeneratedRegex(@"[""']brand[""']\s*:\s*\{\s*[""']@type[""']\s*:\s*[""']Brand[""']\s*,\s*[""']name[""']\s*:\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase)]
    private static partial Regex BrandNameRegex();

    public static (string? imageUrl, string? title, string? brand) Extract(string html)
    {
        if (string.IsNullOrEmpty(html)) return (null, null, null);

        if (html.Contains("application/ld+json", StringComparison.OrdinalIgnoreCase))
        {
            // Lazy .+? with Singleline keeps each match inside its own script element even across
            // newlines, so several blocks on one page are handled separately.
            var ldMatches = Regex.Matches(html, @"<script[^>]+type\s*=\s*[""']application/ld\+json[""'][^>]*>(.+?)</script>",
                RegexOptions.Singleline | RegexOptions.IgnoreCase);

            foreach (Match ldMatch in ldMatches)
            {
                var content = ldMatch.Groups[1].Value.Trim();
                try
                {
                    // Malformed or truncated JSON throws here, and the empty catch below moves on
                    // to the next block.
                    using var doc = JsonDocument.Parse(content);
                    if (TryFindProduct(doc.RootElement, out var prod))
                    {
                        var img = SafeString(prod, "image");
                        var title = SafeString(prod, "name");
                        var brand = SafeString(prod, "brand");
                        // A brand object such as {"@type":"Brand","name":"X"} gives null from
                        // SafeString unless it has a url, so its name is read here.
                        if (brand is null && prod.TryGetProperty("brand", out var bEl))
                        {
                            if (bEl.ValueKind == JsonValueKind.String)
                                brand = bEl.GetString();
                            else if (bEl.ValueKind == JsonValueKind.Object)
                                brand = SafeString(bEl, "name");
                        }

                        if (img is not null && ExtensionRegex.IsMatch(img)) return (img, title, brand);
                    }
                }
                catch { }
            }

            var imgMatch = ImageUrlRegex().Match(html);
            // Only the image is known from this scan, so title and brand are returned as null even
            // if the meta tags hold them.
            if (imgMatch.Success) return (imgMatch.Groups["v"].Value, null, null);
        }

        // Reached when the page has no JSON-LD, or JSON-LD that gave no image.
        var ogm = OgImageRegex.Match(html);
        var ogt = OgTitleRegex().Match(html);
        var brm = BrandNameRegex().Match(html);
        return (ogm.Success ? ogm.Groups[1].Value : null, ogt.Success ? ogt.Groups[1].Value : null,
                brm.Success ? brm.Groups[1].Value : null);
    }

    // ---------- Helpers ----------
    private static bool TryFindProduct(JsonElement root, out JsonElement result)
    {
        result = default;
        var t = root.ValueKind;
        if (t == JsonValueKind.Array)
        {
            foreach (var item in root.EnumerateArray())
                if (TryFindProduct(item, out result)) return true;
            return false;
        }

        if (t != JsonValueKind.Object)
            return false;
        // Only a string @type equal to "Product", ignoring case, counts; an @type array is not
        // matched.
        if (root.TryGetProperty("@type", out var tEl) &&
            tEl.ValueKind == JsonValueKind.String &&
            tEl.GetString()!.Equals("Product", StringComparison.OrdinalIgnoreCase))
        {
            result = root;
            return true;
        }

        // Depth-first search through just these three keys; for arrays the first matching element
        // wins.
        foreach (var key in new[] { "offers", "itemListElement", "mainEntity" })
            if (root.TryGetProperty(key, out var child) && TryFindProduct(child, out result))
                return true;
        return false;
    }

    private static string? SafeString(JsonElement el, string key)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        if (!el.TryGetProperty(key, out var prop)) return null;
        // For a string array such as ["a.png","b.png"] the first entry is returned.
        if (prop.ValueKind == JsonValueKind.String) return prop.GetString();
        if (prop.ValueKind == JsonValueKind.Array)
        {
            var arr = prop.EnumerateArray();
            while (arr.MoveNext())
            {
                var item = arr.Current;
                if (item.ValueKind == JsonValueKind.String) return item.GetString();
                // Objects in the array give their url, else contentUrl; objects with neither are
                // skipped.
                if (item.ValueKind == JsonValueKind.Object)
                {
                    if (item.TryGetProperty("url", out var ua) && ua.ValueKind == JsonValueKind.String)
                        return ua.GetString();
                    if (item.TryGetProperty("contentUrl", out var ca) && ca.ValueKind == JsonValueKind.String)
                        return ca.GetString();
                }
            }

            return null;
        }

        // A bare object yields only its url string; other value kinds give null.
        if (prop.ValueKind == JsonValueKind.Object)
            if (prop.TryGetProperty("url", out var uo) && uo.ValueKind == JsonValueKind.String)
                return uo.GetString();
        return null;
    }
}
