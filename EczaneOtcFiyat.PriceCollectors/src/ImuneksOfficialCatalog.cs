/*
 * Reads a manufacturer catalog's HTML with generated regexes and turns product pages into barcode
 * rows and recommended retail prices. URLs are checked and rewritten to an https product path of
 * the form /urun/<slug>/ before use, and search result cards become hits with no repeated URLs.
 * ParseProduct finds the barcode entry equal to the expected barcode. It then takes a price from
 * the recommended-price block whose ml size matches that entry's size, or the only price when just
 * one is listed, and reads the name from the h1 or the title. Sizes become keys like "250ml" for
 * matching and are shown as "250 ml".
 */
using System.Net;
using System.Text.RegularExpressions;

namespace EczaneOtcFiyat.PriceCollectors;

/// <summary>
/// Imuneks resmî katalog okuyucusu. Ürün adı ve tüm hacim/barkod satırları tek ürün sayfasından gelir.
/// </summary>
public static partial class ImuneksOfficialCatalog
{
    public const string SourceCode = "IMUNEKS_OFFICIAL";
    public const string PublicHost = "imuneksfarma.com";
    public const string SourceName = "Imuneks Farma Resmî Sitesi";
    public const string ProductSitemapUrl = "https://imuneksfarma.com/product-sitemap.xml";
    public const string BarcodePrefix = "86801760";

    /// <summary>
    /// Both entry kinds carry a normalized size key, which is the only link between a barcode and
    /// its price.
    /// </summary>
    private sealed record ImuneksBarcodeEntry(string Barcode, string? SizeKey);
    private sealed record ImuneksPriceEntry(decimal Amount, string Raw, string? SizeKey);

    /// <summary>
    /// Group 1 captures the opening quote of href and \1 requires the same closing quote; the
    /// optional span caption becomes the sub group.
    /// </summary>
    [GeneratedRegex(
        "<div class=\"productWrapper__products__bg\"[\\s\\S]*?" +
        "<h2[^>]*>\\s*<a[^>]+href=(['\"])(?<href>[^'\"]+)\\1[^>]*>(?<name>[\\s\\S]*?)</a>\\s*</h2>\\s*" +
        "(?:<span>(?<sub>[\\s\\S]*?)</span>)?",
        RegexOptions.IgnoreCase)]
    private static partial Regex SearchCardRegex();

    [GeneratedRegex("<h1\\b[^>]*>(?<name>[\\s\\S]*?)</h1>", RegexOptions.IgnoreCase)]
    private static partial Regex H1Regex();

    [GeneratedRegex("<title\\b[^>]*>(?<title>[\\s\\S]*?)</title>", RegexOptions.IgnoreCase)]
    private static partial Regex TitleRegex();

    /// <summary>
    /// The content div must start within 400 characters after the label, and inner stops at the
    /// first closing div.
    /// </summary>
    [GeneratedRegex(
        @"Tavsiye Edilen Satış Fiyatı[\s\S]{0,400}?product__content-dic[^>]*>(?<inner>[\s\S]*?)</div>",
        RegexOptions.IgnoreCase)]
    private static partial Regex TesfBlockRegex();

    /// <summary>
    /// A size prefix such as "250 ml" is optional; the price accepts thousands groups with or
    /// without decimals ("1.250,00", "1.250") or a plain amount with optional two decimals ("89,90").
    /// </summary>
    [GeneratedRegex(
        @"(?:(?<size>\d+(?:[.,]\d+)?\s*ml)\s+)?(?<price>\d{1,3}(?:[.,]\d{3})*(?:[.,]\d{2})?|\d+(?:[.,]\d{2})?)\s*TL",
        RegexOptions.IgnoreCase)]
    private static partial Regex TesfPriceRegex();

    /// <summary>
    /// Captures the text after the label up to the next tag, which is where the barcode entries are
    /// looked for.
    /// </summary>
    [GeneratedRegex(@"Barkod(?:</b>)?\s*:\s*(?<line>[^<]+)", RegexOptions.IgnoreCase)]
    private static partial Regex BarkodLineRegex();

    /// <summary>
    /// An optional "250 ml:" prefix ties a barcode to a size; runs of 8–14 digits match here, but
    /// NormalizeBarcode later drops lengths 9–11.
    /// </summary>
    [GeneratedRegex(@"(?:(?<size>\d+(?:[.,]\d+)?\s*ml)\s*:\s*)?(?<barcode>\d{8,14})", RegexOptions.IgnoreCase)]
    private static partial Regex BarkodEntryRegex();

    [GeneratedRegex(@"(?<n>\d+(?:[.,]\d+)?)\s*ml", RegexOptions.IgnoreCase)]
    private static partial Regex SizeKeyRegex();

    [GeneratedRegex("<br\\s*/?>", RegexOptions.IgnoreCase)]
    private static partial Regex BrRegex();

    [GeneratedRegex("<[^>]+>", RegexOptions.Singleline)]
    private static partial Regex TagRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    public static bool IsImuneksHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return false;

        host = host.Trim().TrimStart('.').ToLowerInvariant();
        return host is PublicHost or "www.imuneksfarma.com";
    }

    /// <summary>
    /// Barcodes with an invalid length fail before the prefix check.
    /// </summary>
    public static bool LooksLikeImuneksBarcode(string barcode)
    {
        var normalized = NormalizeBarcode(barcode);
        return normalized != null && normalized.StartsWith(BarcodePrefix, StringComparison.Ordinal);
    }

    public static string? NormalizeBarcode(string? barcode)
    {
        // Non-digits are dropped, so "8680 1760 12345" normalizes to "8680176012345".
        var digits = new string((barcode ?? string.Empty).Where(char.IsDigit).ToArray());
        // Only lengths 8, 12, 13 and 14 are kept; for example, 10 digits give null.
        return digits.Length is 8 or (>= 12 and <= 14) ? digits : null;
    }

    public static string BuildSearchUrl(string barcode)
    {
        // Unlike NormalizeBarcode this keeps digits of any length, and a null input gives an empty
        // query.
        var digits = new string((barcode ?? string.Empty).Where(char.IsDigit).ToArray());
        return $"https://imuneksfarma.com/?s={Uri.EscapeDataString(digits)}";
    }

    public static bool CanParseUrl(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") ||
            !IsImuneksHost(uri.Host))
        {
            return false;
        }

        // Only the path /urun/<slug> with exactly one non-empty segment passes; "/urun/" and
        // "/urun/a/b" are rejected.
        var path = uri.AbsolutePath.Trim('/');
        if (!path.StartsWith("urun/", StringComparison.OrdinalIgnoreCase))
            return false;

        var slug = path["urun/".Length..].Trim('/');
        return slug.Length > 0 && !slug.Contains('/', StringComparison.Ordinal);
    }

    public static string? ToPublicProductUrl(string? rawUrl)
    {
        if (string.IsNullOrWhiteSpace(rawUrl) ||
            !Uri.TryCreate(rawUrl.Trim(), UriKind.RelativeOrAbsolute, out var uri))
        {
            return null;
        }

        if (!uri.IsAbsoluteUri)
            uri = new Uri(new Uri("https://imuneksfarma.com/"), rawUrl.Trim());

        if (uri.Scheme is not ("http" or "https") || !IsImuneksHost(uri.Host))
            return null;

        var builder = new UriBuilder(uri)
        {
            Scheme = Uri.UriSchemeHttps,
            Port = -1,
            Host = PublicHost,
            Query = string.Empty,
            Fragment = string.Empty
        };
        if (!builder.Path.EndsWith('/'))
            builder.Path += "/";

        var normalized = builder.Uri.AbsoluteUri;
        // A result that is not a single-slug product path is returned as null.
        return CanParseUrl(normalized) ? normalized : null;
    }

    public static IReadOnlyList<ImuneksSearchHit> ParseSearchHits(string? html, string? listingUrl)
    {
        if (string.IsNullOrWhiteSpace(html))
            return [];

        var results = new List<ImuneksSearchHit>();
        foreach (Match match in SearchCardRegex().Matches(html))
        {
            var href = WebUtility.HtmlDecode(match.Groups["href"].Value)?.Trim() ?? string.Empty;
            // When listingUrl is not absolute, the href stays as written and a relative one is
            // later resolved against the site root.
            if (Uri.TryCreate(listingUrl, UriKind.Absolute, out var listingUri))
                href = new Uri(listingUri, href).AbsoluteUri;
            var productUrl = ToPublicProductUrl(href);
            if (productUrl == null)
                continue;

            var name = CleanText(match.Groups["name"].Value);
            if (name.Length == 0)
                continue;

            results.Add(new ImuneksSearchHit(name, productUrl, NullIfEmpty(CleanText(match.Groups["sub"].Value))));
        }

        // Hits with the same URL, compared ignoring case, keep only the first card.
        return results
            .DistinctBy(hit => hit.Url, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Ürün başına bir ad, her barkod için bir satır.
    /// </summary>
    public static IReadOnlyList<(string Name, string Barcode, string? Size)> ReadCatalogProducts(string? html)
    {
        // Returns an empty list when there is no name or no barcode; otherwise one tuple per
        // distinct barcode, all with the same name.
        var name = ReadProductName(html);
        if (string.IsNullOrWhiteSpace(name))
            return [];

        var barcodes = ParseBarcodeEntries(html);
        if (barcodes.Count == 0)
            return [];

        return barcodes
            .Select(entry => (name, entry.Barcode, entry.SizeKey == null ? null : PrettySize(entry.SizeKey)))
            .ToList();
    }

    public static CollectedOfficialProduct? ParseProduct(string? html, string canonicalUrl, string expectedBarcode)
    {
        var digits = NormalizeBarcode(expectedBarcode);
        if (digits == null || string.IsNullOrWhiteSpace(html))
            return null;

        // The expected barcode is compared after normalization, so spaced or dashed input still
        // matches.
        var lineEntry = ParseBarcodeEntries(html)
            .FirstOrDefault(entry => string.Equals(entry.Barcode, digits, StringComparison.Ordinal));
        if (lineEntry == null)
            return null;

        // The returned size comes from the chosen price entry, not from the barcode entry.
        if (!TryReadListedPrice(html, lineEntry.SizeKey, out var price, out var rawPrice, out var size))
            return null;

        var name = ReadProductName(html);
        if (string.IsNullOrWhiteSpace(name))
            return null;

        // If the canonical URL cannot be normalized, it is passed on as given.
        var productUrl = ToPublicProductUrl(canonicalUrl) ?? canonicalUrl;
        return CollectorParserHelpers.Create(
            SourceCode,
            productUrl,
            name,
            "Imuneks Farma",
            digits,
            size,
            CollectedPriceType.RecommendedRetail,
            price,
            rawPrice,
            0);
    }

    private static string ReadProductName(string? html)
    {
        html ??= string.Empty;
        // An h1 with text wins; otherwise the title is used with the site suffix removed.
        var h1 = H1Regex().Match(html);
        if (h1.Success)
        {
            var fromH1 = CleanText(h1.Groups["name"].Value);
            if (fromH1.Length > 0)
                return fromH1;
        }

        var titleMatch = TitleRegex().Match(html);
        if (!titleMatch.Success)
            return string.Empty;

        var title = CleanText(titleMatch.Groups["title"].Value);
        if (title.EndsWith(" - Imuneks Farma", StringComparison.OrdinalIgnoreCase))
            title = title[..^" - Imuneks Farma".Length].Trim();

        return title;
    }

    private static IReadOnlyList<ImuneksBarcodeEntry> ParseBarcodeEntries(string? html)
    {
        var lineMatch = BarkodLineRegex().Match(html ?? string.Empty);
        // With no barcode label the whole page is scanned, so any qualifying digit run counts as a
        // barcode.
        var segment = lineMatch.Success
            ? WebUtility.HtmlDecode(lineMatch.Groups["line"].Value) ?? string.Empty
            : html ?? string.Empty;

        var entries = new List<ImuneksBarcodeEntry>();
        foreach (Match match in BarkodEntryRegex().Matches(segment))
        {
            var digits = NormalizeBarcode(match.Groups["barcode"].Value);
            if (digits == null)
                continue;

            entries.Add(new ImuneksBarcodeEntry(digits, NormalizeSizeKey(match.Groups["size"].Value)));
        }

        // Repeated barcodes keep their first entry and its size.
        return entries.DistinctBy(entry => entry.Barcode, StringComparer.Ordinal).ToList();
    }

    private static bool TryReadListedPrice(
        string? html,
        string? barcodeSizeKey,
        out decimal amount,
        out string rawPrice,
        out string? size)
    {
        amount = 0;
        rawPrice = string.Empty;
        size = null;

        var blockMatch = TesfBlockRegex().Match(html ?? string.Empty);
        // With no recommended-price block the whole page is searched for prices.
        var inner = blockMatch.Success
            ? WebUtility.HtmlDecode(blockMatch.Groups["inner"].Value) ?? string.Empty
            : html ?? string.Empty;

        // Line breaks become newlines and other tags become spaces, so text from neighbouring
        // elements is not joined together.
        inner = BrRegex().Replace(inner, "\n");
        inner = TagRegex().Replace(inner, " ");

        var priceEntries = new List<ImuneksPriceEntry>();
        foreach (Match match in TesfPriceRegex().Matches(inner))
        {
            var raw = match.Value.Trim();
            // Only the numeric group plus a " TL" suffix goes to the shared parser; results that
            // fail to parse or are zero or less are skipped.
            if (!CollectorParserHelpers.TryParsePrice(match.Groups["price"].Value + " TL", out var parsed))
                continue;

            if (parsed <= 0)
                continue;

            priceEntries.Add(new ImuneksPriceEntry(
                Math.Round(parsed, 2, MidpointRounding.AwayFromZero),
                raw,
                NormalizeSizeKey(match.Groups["size"].Value)));
        }

        if (priceEntries.Count == 0)
            return false;

        ImuneksPriceEntry? chosen = null;
        // With barcode size "250ml" and prices "150 ml 89,90 TL" and "250 ml 1.250,00 TL", the
        // second is chosen.
        if (!string.IsNullOrWhiteSpace(barcodeSizeKey))
        {
            chosen = priceEntries.FirstOrDefault(price => price.SizeKey == barcodeSizeKey);
        }

        // A single listed price is used when the size matches nothing or is missing, while two
        // unsized prices leave nothing chosen, so parsing fails.
        if (chosen == null && priceEntries.Count == 1)
            chosen = priceEntries[0];

        if (chosen == null)
            return false;

        amount = chosen.Amount;
        rawPrice = chosen.Raw;
        size = chosen.SizeKey == null ? null : PrettySize(chosen.SizeKey);
        return true;
    }

    private static string? NormalizeSizeKey(string? value)
    {
        // The number keeps its own decimal separator: "250 ML" gives "250ml" and "2,5 ml" gives
        // "2,5ml", while text without ml gives null.
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized.Length == 0)
            return null;

        var match = SizeKeyRegex().Match(normalized);
        return match.Success ? $"{match.Groups["n"].Value}ml" : null;
    }

    private static string PrettySize(string sizeKey)
    {
        // "250ml" becomes "250 ml"; a bare "ml" or any other key is returned unchanged.
        if (sizeKey.EndsWith("ml", StringComparison.Ordinal) && sizeKey.Length > 2)
            return $"{sizeKey[..^2]} ml";

        return sizeKey;
    }

    private static string CleanText(string? value)
    {
        // Entities are decoded first, so encoded tags are also stripped, and whitespace runs
        // collapse to single spaces.
        var decoded = WebUtility.HtmlDecode(value ?? string.Empty) ?? string.Empty;
        decoded = TagRegex().Replace(decoded, " ");
        return WhitespaceRegex().Replace(decoded, " ").Trim();
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null; other text is trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
