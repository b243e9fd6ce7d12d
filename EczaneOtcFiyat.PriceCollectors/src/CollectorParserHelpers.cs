/*
 * Extracts product fields from scraped product-page HTML and turns them into
 * CollectedOfficialProduct records. Normalize flattens markup into trimmed text lines, and
 * TryGetBarcode, GetFirstPackage and TryParsePrice then pull values out of such text.
 * TryGetProductName reads the raw HTML. ResolveLinks makes scraped link values absolute. Create
 * assembles one product with a single price and derives its external id from the URL's last path
 * segment.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace EczaneOtcFiyat.PriceCollectors;

public sealed record CollectedOfficialProduct(
    string SourceCode,
    string? ExternalProductId,
    string? Barcode,
    string ProductName,
    string? Brand,
    string? Size,
    IReadOnlyList<CollectedPrice> Prices,
    string RawPriceText,
    string SourceUrl);

internal static partial class CollectorParserHelpers
{
    public static string Normalize(string html)
    {
        // Closing block tags become newlines before other tags are stripped, so each block lands
        // on its own line. Inline tags become spaces so neighbouring words stay apart.
        var text = BlockEndRegex().Replace(html, "\n");
        text = TagRegex().Replace(text, " ");
        // Decoding runs after tag stripping, so an encoded "&lt;b&gt;" survives as literal text
        // instead of being removed as a tag.
        text = WebUtility.HtmlDecode(text);
        return string.Join('\n', text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => WhitespaceRegex().Replace(line, " ").Trim())
            .Where(line => line.Length > 0));
    }

    public static bool TryGetProductName(string html, out string productName)
    {
        var h1 = H1Regex().Match(html);
        // The first h1 wins and the title is only a fallback. If neither matches, the name is
        // empty and the method returns false.
        var match = h1.Success ? h1 : TitleRegex().Match(html);
        productName = match.Success ? WebUtility.HtmlDecode(TagRegex().Replace(match.Groups[1].Value, " ")) : string.Empty;
        productName = WhitespaceRegex().Replace(productName, " ").Trim();
        return productName.Length > 0;
    }

    public static string? TryGetBarcode(string text)
    {
        var match = BarcodeRegex().Match(text);
        // A "Barkod:" label whose digits fail the GTIN length or check-digit test still yields
        // null.
        return match.Success ? NormalizeGtin(match.Groups[1].Value) : null;
    }

    public static IReadOnlyList<string> ResolveLinks(IEnumerable<string> values, string baseUrl)
    {
        var baseUri = new Uri(baseUrl);
        return values
            .Select(value => WebUtility.HtmlDecode(value) ?? string.Empty)
            .Where(value => value.Length > 0 && !value.Contains('{') && !value.Contains('}'))
            .Select(value => Uri.TryCreate(value, UriKind.Absolute, out var absolute)
                && absolute.Scheme is "http" or "https"
                ? absolute
                : new Uri(baseUri, value))
            .Where(uri => uri.Scheme is "http" or "https")
            .Select(uri => uri.AbsoluteUri)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static CollectedOfficialProduct Create(string sourceCode, string canonicalUrl, string name, string? brand, string? barcode, string? size, CollectedPriceType priceType, decimal amount, string rawPrice, int variantIndex)
    {
        var normalizedSize = string.IsNullOrWhiteSpace(size) ? null : size.Trim();
        // The size is appended only when the name lacks it: "Vitamin C" with "60 Tablet" becomes
        // "Vitamin C 60 Tablet".
        var displayName = normalizedSize is null || name.Contains(normalizedSize, StringComparison.OrdinalIgnoreCase)
            ? name.Trim()
            : $"{name.Trim()} {normalizedSize}";
        var externalId = TryGetExternalId(canonicalUrl);
        // The first variant keeps the bare id. With variantIndex 2 and id "abc", the result is
        // "abc:3". A null id gives ":3".
        if (variantIndex > 0)
        {
            externalId = $"{externalId}:{variantIndex + 1}";
        }

        return new CollectedOfficialProduct(
            sourceCode,
            externalId,
            barcode,
            displayName,
            brand,
            normalizedSize,
            [new CollectedPrice(priceType, amount)],
            rawPrice,
            canonicalUrl);
    }

    public static string? GetFirstPackage(string text)
    {
        var match = PackageRegex().Match(text);
        // Only the first count-and-unit match is returned, such as "60 Tablet" or "500 ml".
        return match.Success ? match.Value.Trim() : null;
    }

    public static bool TryParsePrice(string raw, out decimal amount)
    {
        var normalized = raw.Replace("TL", string.Empty, StringComparison.OrdinalIgnoreCase).Replace("₺", string.Empty).Trim();
        // A comma, or dots before groups of three digits, mark the Turkish format: "1.234,56" becomes
        // "1234.56" and "1.250" 1250. Otherwise "12.50" is read as 12.50.
        if (normalized.Contains(',') || Regex.IsMatch(normalized, @"^\d{1,3}(?:\.\d{3})+$"))
        {
            normalized = normalized.Replace(".", string.Empty).Replace(',', '.');
        }

        // After the rewrite above, a dot is always the decimal separator. NumberStyles.Number also
        // accepts comma group separators and a leading sign.
        return decimal.TryParse(normalized, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out amount);
    }

    private static string? TryGetExternalId(string canonicalUrl)
    {
        if (!Uri.TryCreate(canonicalUrl, UriKind.Absolute, out var uri))
        {
            return null;
        }

        return uri.Segments.LastOrDefault()?.Trim('/');
    }

    private static string? NormalizeGtin(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var digits = new string(value.Where(char.IsDigit).ToArray());
        if (digits.Length == 11)
        {
            // An 11-digit value is padded with a leading zero to reach 12 digits.
            digits = $"0{digits}";
        }

        if (digits.Length is not (8 or 12 or 13 or 14))
        {
            return null;
        }

        var sum = 0;
        var weight = 3;
        // Weights alternate 3, 1, 3… starting from the digit left of the check digit. For
        // 4006381333931 the sum is 89, and (10 - 9) % 10 = 1 matches the final digit.
        for (var index = digits.Length - 2; index >= 0; index--)
        {
            sum += (digits[index] - '0') * weight;
            weight = weight == 3 ? 1 : 3;
        }

        if ((10 - (sum % 10)) % 10 != digits[^1] - '0')
        {
            return null;
        }

        return digits;
    }

    [GeneratedRegex(@"<h1\b[^>]*>(.*?)</h1>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex H1Regex();

    [GeneratedRegex(@"<title\b[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex TitleRegex();

    [GeneratedRegex(@"</(?:div|p|li|h1|h2|h3|section|article)>", RegexOptions.IgnoreCase)]
    private static partial Regex BlockEndRegex();

    [GeneratedRegex(@"<[^>]+>", RegexOptions.Singleline)]
    private static partial Regex TagRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    [GeneratedRegex(@"Barkod\s*:\s*(\d{8,14})", RegexOptions.IgnoreCase)]
    private static partial Regex BarcodeRegex();

    [GeneratedRegex(@"\b\d+\s*(?:Efervesan\s+Toz\s+Saşe|Yumuşak\s+Jelatin\s+Kapsül|Softjel\s+Kapsül|Softgel\s+Capsules?|Yumuşak\s+Kapsül|Capsules?|Tablet|Tb\.?|Kapsül|Kapsul|Kaps\.?|Softgel|Softjel|Saşe|Sase|Şişe|Sise|Pastil|ML|ml|gr|g)\b", RegexOptions.IgnoreCase)]
    private static partial Regex PackageRegex();
}
