/*
 * Recognizes product URLs for this site, builds barcode search URLs, pulls product links out of
 * search listings and reads a product identity from a product page. Link discovery finds
 * product-title anchors, resolves them against the listing URL, keeps only URLs that CanParseUrl
 * accepts and removes duplicates. ParseIdentity needs a product name first. Brand, barcode and
 * product code then each come from an ordered chain of fallbacks: page-markup or JSON-LD patterns
 * first, then normalized page text or the title's first word. BarcodesMatch compares two barcodes
 * by their digits alone.
 */
using System.Text.RegularExpressions;

namespace EczaneOtcFiyat.PriceCollectors;

/// <summary>
/// Parsers for dermokozmetika.com.tr search listings and product pages.
/// </summary>
public static partial class DermokozmetikaCatalog
{
    public const string SourceCode = "DERMOKOZMETIKA";
    public const string PublicHost = "www.dermokozmetika.com.tr";
    public const string SearchUrlPrefix = "https://www.dermokozmetika.com.tr/arama?q=";

    /// <summary>
    /// Paths naming site sections rather than products. CanParseUrl rejects a path equal to one of
    /// these, or whose text before the first hyphen is one, ignoring case.
    /// </summary>
    private static readonly HashSet<string> ReservedPaths = new(StringComparer.OrdinalIgnoreCase)
    {
        "arama", "sepet", "sepetim", "markalar", "iletisim", "uyelik", "uye", "hesabim",
        "blog", "xml", "ajax.php", "kategori", "kampanya", "flas-urunler", "yeni-gelenler",
        "cok-satanlar"
    };

    public static bool IsDermokozmetikaHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        // Leading dots are dropped, so " .Dermokozmetika.com.tr" compares as
        // "dermokozmetika.com.tr". Exactly four host forms are accepted.
        host = host.Trim().TrimStart('.').ToLowerInvariant();
        return host == "dermokozmetika.com.tr" || host == PublicHost
            || host == "dermokozmetika.com" || host == "www.dermokozmetika.com";
    }

    public static bool CanParseUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            !IsDermokozmetikaHost(uri.Host))
        {
            return false;
        }

        var path = uri.AbsolutePath.Trim('/');
        // A product page is one path segment containing a hyphen. For example, "/avene-krem-50-ml"
        // passes, while "/marka/avene" and "/urunler" do not.
        if (path.Length == 0 || path.Contains('/') || !path.Contains('-'))
        {
            return false;
        }

        // For "kampanya-indirim" the first segment is "kampanya", so the URL is rejected even
        // though the whole path is not listed.
        var firstSegment = path.Split('-', 2)[0];
        return !ReservedPaths.Contains(path) && !ReservedPaths.Contains(firstSegment);
    }

    public static string BuildSearchUrl(string barcode)
    {
        // Non-digits are dropped, so " 869-0123" searches "8690123". A null barcode yields the
        // prefix with an empty query.
        var digits = new string((barcode ?? string.Empty).Where(char.IsDigit).ToArray());
        return SearchUrlPrefix + Uri.EscapeDataString(digits);
    }

    /// <summary>
    /// Parses the search listing (/arama?q=&lt;barkod&gt;) and returns the deduplicated
    /// product-page URLs taken from the product title links.
    /// </summary>
    public static IReadOnlyList<string> DiscoverProductUrls(string listingContent, string listingUrl) =>
        CollectorParserHelpers.ResolveLinks(
                ProductTitleLinkRegex().Matches(listingContent)
                    .Cast<Match>()
                    .Select(match => FirstNonEmpty(match.Groups["url"].Value, match.Groups["urlAlt"].Value))
                    .Where(value => !string.IsNullOrWhiteSpace(value)),
                listingUrl)
            .Where(CanParseUrl)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Returns null only when no product name is found; every other field may be null. The package
    /// is read from the title after its suffix is stripped.
    /// </summary>
    public static DermokozmetikaProductIdentity? ParseIdentity(string pageContent, string canonicalUrl)
    {
        if (!CollectorParserHelpers.TryGetProductName(pageContent, out var productName))
        {
            return null;
        }

        productName = StripTitleSuffix(productName);
        var text = CollectorParserHelpers.Normalize(pageContent);

        // A JSON-LD brand wins; otherwise the first word of the title is used.
        var brand = TryGetJsonLdBrand(pageContent) ?? TryGetLeadingBrand(productName);
        var barcode = TryGetBarcode(pageContent, text);
        var productCode = TryGetProductCode(pageContent, text);
        var package = CollectorParserHelpers.GetFirstPackage(productName);

        return new DermokozmetikaProductIdentity(productName, brand, barcode, productCode, Canonicalize(canonicalUrl), package);
    }

    public static bool BarcodesMatch(string? left, string? right)
    {
        var leftDigits = Digits(left);
        var rightDigits = Digits(right);
        // Fewer than eight digits on either side means no match, even when both values are equal.
        if (leftDigits.Length < 8 || rightDigits.Length < 8)
        {
            return false;
        }

        // Leading zeros are ignored so padded and unpadded barcodes compare equal.
        return string.Equals(leftDigits.TrimStart('0'), rightDigits.TrimStart('0'), StringComparison.Ordinal);
    }

    private static string? TryGetBarcode(string html, string text)
    {
        // Priority order is the barcode span, then the JSON-LD gtin13 value, then a helper scan of
        // the normalized text. Both regex paths capture 8 to 14 digits.
        var spanMatch = BarcodeSpanRegex().Match(html);
        if (spanMatch.Success)
        {
            return Digits(spanMatch.Groups["v"].Value);
        }

        var jsonMatch = JsonLdGtinRegex().Match(html);
        if (jsonMatch.Success)
        {
            return Digits(jsonMatch.Groups[1].Value);
        }

        return CollectorParserHelpers.TryGetBarcode(text);
    }

    private static string? TryGetProductCode(string html, string text)
    {
        // Priority order is the JSON-LD sku, then the copyable-value span, then a "Ürün Kodu:"
        // label in the text. A blank capture at an earlier source returns null without trying the
        // later ones.
        var jsonMatch = JsonLdSkuRegex().Match(html);
        if (jsonMatch.Success)
        {
            return NullIfEmpty(jsonMatch.Groups[1].Value);
        }

        var spanMatch = ProductCodeSpanRegex().Match(html);
        if (spanMatch.Success)
        {
            return NullIfEmpty(spanMatch.Groups[1].Value);
        }

        var labelMatch = ProductCodeLabelRegex().Match(text);
        return labelMatch.Success ? NullIfEmpty(labelMatch.Groups[1].Value) : null;
    }

    private static string? TryGetJsonLdBrand(string html)
    {
        var jsonMatch = JsonLdBrandRegex().Match(html);
        // The captured name is HTML-decoded, so "&amp;" becomes "&" before trimming.
        return jsonMatch.Success ? NullIfEmpty(System.Net.WebUtility.HtmlDecode(jsonMatch.Groups[1].Value)) : null;
    }

    private static string? TryGetLeadingBrand(string productName)
    {
        var firstToken = productName.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        // A first word that is shorter than three characters or made only of digits, such as "50",
        // is not taken as a brand.
        if (string.IsNullOrWhiteSpace(firstToken) || firstToken.Length < 3 || firstToken.All(char.IsDigit))
        {
            return null;
        }

        return firstToken.Trim();
    }

    /// <summary>
    /// Strips a trailing " - Avene ...", " - Solgar ..." or " - Yetkili Satıcı ..." decoration from the
    /// product title; falls back to the trimmed title when nothing would remain.
    /// </summary>
    private static string StripTitleSuffix(string name)
    {
        // For example, "Avene Cicalfate Krem 40 ml - Avene Türkiye" becomes "Avene Cicalfate Krem
        // 40 ml".
        var trimmed = TitleSuffixRegex().Replace(name, string.Empty).Trim();
        return trimmed.Length > 0 ? trimmed : name.Trim();
    }

    private static string Canonicalize(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            // Unparseable input is returned unchanged.
            return url;
        }

        // The query and fragment are dropped, http becomes https with the port reset to the scheme
        // default, and the bare .com.tr host gains "www". As a result, variants of one page
        // produce the same string. The .com hosts are left as they are.
        var builder = new UriBuilder(uri) { Fragment = string.Empty, Query = string.Empty };
        if (builder.Scheme == Uri.UriSchemeHttp)
        {
            builder.Scheme = Uri.UriSchemeHttps;
            builder.Port = -1;
        }

        if (string.Equals(builder.Host, "dermokozmetika.com.tr", StringComparison.OrdinalIgnoreCase))
        {
            builder.Host = PublicHost;
        }

        return builder.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Null or whitespace yields an empty string, so callers can test Length without a null check.
    /// </summary>
    private static string Digits(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : new string(value.Where(char.IsDigit).ToArray());

    private static string? NullIfEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Each match fills only one of the two named groups, depending on whether id comes before or
    /// after href.
    /// </summary>
    private static string FirstNonEmpty(string first, string second) => first.Length > 0 ? first : second;

    /// <summary>
    /// Captures the href of a tag whose id is "product-title-" plus digits, with the attributes in
    /// either order. The "[^&gt;]*" part keeps both attributes inside the same tag.
    /// </summary>
    [GeneratedRegex("id\\s*=\\s*[\"']product-title-\\d+[\"'][^>]*href\\s*=\\s*[\"'](?<url>[^\"']+)[\"']|href\\s*=\\s*[\"'](?<urlAlt>[^\"']+)[\"'][^>]*id\\s*=\\s*[\"']product-title-\\d+[\"']", RegexOptions.IgnoreCase)]
    private static partial Regex ProductTitleLinkRegex();

    /// <summary>
    /// The second alternative also accepts the digits when no closing span follows them directly.
    /// </summary>
    [GeneratedRegex("id\\s*=\\s*[\"']barkod-degeri[\"'][^>]*>(?<v>\\d{8,14})</span>|id\\s*=\\s*[\"']barkod-degeri[\"'][^>]*>(?<v>\\d{8,14})", RegexOptions.IgnoreCase)]
    private static partial Regex BarcodeSpanRegex();

    [GeneratedRegex("[\"']gtin13[\"']\\s*:\\s*[\"'](\\d{8,14})[\"']", RegexOptions.IgnoreCase)]
    private static partial Regex JsonLdGtinRegex();

    [GeneratedRegex("[\"']sku[\"']\\s*:\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase)]
    private static partial Regex JsonLdSkuRegex();

    [GeneratedRegex("[\"']brand[\"']\\s*:\\s*\\{\\s*[\"']@type[\"']\\s*:\\s*[\"']Brand[\"']\\s*,\\s*[\"']name[\"']\\s*:\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase)]
    private static partial Regex JsonLdBrandRegex();

    [GeneratedRegex("class\\s*=\\s*[\"']kopyalanacak-deger[\"'][^>]*>([^<]+)</span>", RegexOptions.IgnoreCase)]
    private static partial Regex ProductCodeSpanRegex();

    [GeneratedRegex("Ürün\\s*Kodu\\s*:\\s*([A-Za-z0-9\\-]+)", RegexOptions.IgnoreCase)]
    private static partial Regex ProductCodeLabelRegex();

    /// <summary>Matches a trailing " - Avene ...", " - Solgar ..." or " - Yetkili Satıcı ..." title decoration.</summary>
    [GeneratedRegex("\\s+-\\s+(?:Avene|Solgar|Yetkili\\s+Satıcı).*$", RegexOptions.IgnoreCase)]
    private static partial Regex TitleSuffixRegex();
}
