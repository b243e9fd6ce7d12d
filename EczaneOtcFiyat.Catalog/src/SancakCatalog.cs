/*
 * Turns Sancak Ecza supplier pages and CSV exports into deduplicated product rows, and those rows
 * into catalog products. Manufacturer tiles are read by decoding each Base64 JSON token. Item rows
 * come either from HTML table cells or from a semicolon-separated export, and both paths end in
 * TryAdd. TryAdd keeps a row only if it has a name and a barcode that Gtin.TryParse accepts, and
 * it keys rows on Gtin.Original. Export jobs, result URLs, beforeRequest values and the last page
 * number are taken from page scripts and JSON so a caller can page through items and fetch
 * downloads.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EczaneOtcFiyat.Catalog;

/// <summary>
/// Sancak Ecza üretici listesindeki tek ürün satırı: ürün adı, barkod ve tedarikçi ipucu.
/// </summary>
public sealed record SancakManufacturerRow(
    string ProductName,
    string Barcode,
    string ManufacturerHint);

/// <summary>
/// Id is the positive ManufacturerID decoded from the tile token, and Token keeps the Base64 text
/// exactly as found in data-value.
/// </summary>
public sealed record SancakManufacturer(int Id, string Name, string Token);

/// <summary>
/// RequestData is the Base64 text captured from the page script, and TotalData is the number from
/// its totalData variable.
/// </summary>
public sealed record SancakExportJob(string RequestData, int TotalData);

public static class SancakManufacturerCatalog
{
    public const string SourceCode = "SANCAK";
    public const string SourceName = "Sancak Ecza";
    /// <summary>
    /// ToProduct also uses this address as the base of each product link, with the barcode added as
    /// the ean query value.
    /// </summary>
    public const string ManufacturerItemsUrl = "https://eticaret.sancakecza.com.tr/Drug/ManufacturerItems";

    /// <summary>
    /// Needles are compared ordinally with TurkishCatalogNormalizer.Normalize output, in array
    /// order, and the first match wins. A needle matches at the start of the name or after a space,
    /// so "nb " matches "nb vitamin", but "nbl x" falls through to the "nbl" entry.
    /// </summary>
    private static readonly (string Needle, string Brand)[] BrandHints =
    {
        ("natures bounty", "Nature's Bounty"),
        ("nature s bounty", "Nature's Bounty"),
        ("nb ", "Nature's Bounty"),
        ("solgar", "Solgar"),
        ("venatura", "VeNatura"),
        ("orzax", "Orzax"),
        ("ocean", "Ocean"),
        ("imuneks", "Imuneks Farma"),
        ("natures supreme", "Nature's Supreme"),
        ("cerave", "CeraVe"),
        ("la roche posay", "La Roche-Posay"),
        ("vichy", "Vichy"),
        ("bioxcin", "Bioxcin"),
        ("mustela", "Mustela"),
        ("sebamed", "Sebamed"),
        ("velavit", "Velavit"),
        ("wellcare", "Wellcare"),
        ("sambucol", "Sambucol"),
        ("nbl", "NBL")
    };

    /// <summary>
    /// Captures the Base64 data-value token and the anchor text up to the next '&lt;'; other
    /// attributes may sit between them.
    /// </summary>
    private static readonly Regex ManufacturerLinkRegex = new(
        """data-value="(?<token>[A-Za-z0-9+/=]+)"[^>]*>(?<name>[^<]+)</a>""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches two neighbouring text_column cells: 8 to 14 digits as the barcode, then the name
    /// lazily up to the first closing td, across line breaks.
    /// </summary>
    private static readonly Regex ItemRowRegex = new(
        """<td class="text_column">\s*(?<ean>\d{8,14})\s*</td>\s*<td class="text_column">\s*(?<name>[\s\S]*?)</td>""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex RequestDataRegex = new(
        """var requestData = '([A-Za-z0-9+/=]+)'""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex TotalDataRegex = new(
        """var totalData = (\d+)""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex BeforeRequestRegex = new(
        "id=\"beforeRequest\" value=\"([^\"]+)\"",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Sayfalamadaki GetManufacturerItems(n) çağrılarından sayfa numarasını okur.</summary>
    private static readonly Regex PageRegex = new(
        """GetManufacturerItems\((\d+)\)""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Noktalı virgülle ayrılmış dışa aktarım CSV'sini satırlara ayrıştırır.
    /// </summary>
    public static IReadOnlyList<SancakManufacturerRow> ParseCsv(byte[] bytes, string? manufacturerHint = null)
    {
        // The bytes are first turned into text by DecodeCsv, which picks between UTF-8 and
        // Windows-1254.
        return ParseCsv(DecodeCsv(bytes), manufacturerHint);
    }

    public static IReadOnlyList<SancakManufacturerRow> ParseCsv(string text, string? manufacturerHint = null)
    {
        var rows = new List<SancakManufacturerRow>();
        // Keyed on Gtin.Original through TryAdd, so a repeated barcode keeps the first row seen.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        using var reader = new StringReader(text);
        string? line = reader.ReadLine();
        // Only the first line is tested as a header. A header-like line further down goes to
        // AddRow, which drops it unless its columns parse as a barcode.
        if (line is not null && !LooksLikeHeader(line))
        {
            AddRow(rows, seen, line, manufacturerHint);
        }

        while ((line = reader.ReadLine()) is not null)
        {
            AddRow(rows, seen, line, manufacturerHint);
        }

        return rows;
    }

    /// <summary>Panel HTML'inden listeleme menüsündeki firma kutucukları.</summary>
    public static IReadOnlyList<SancakManufacturer> ParseManufacturers(string html)
    {
        var list = new List<SancakManufacturer>();
        // Duplicate ids keep the first tile, even when a later tile has a different name.
        var seenIds = new HashSet<int>();
        foreach (Match match in ManufacturerLinkRegex.Matches(html))
        {
            if (TryReadManufacturer(match.Groups["token"].Value, match.Groups["name"].Value, out var manufacturer)
                && seenIds.Add(manufacturer.Id))
            {
                list.Add(manufacturer);
            }
        }

        return list;
    }

    public static IReadOnlyList<SancakManufacturerRow> ParseItemsHtml(string html, string? manufacturerHint = null)
    {
        var rows = new List<SancakManufacturerRow>();
        var seenBarcodes = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match match in ItemRowRegex.Matches(html))
        {
            var barcode = match.Groups["ean"].Value;
            // The cell text is HTML-decoded, and then its whitespace runs are collapsed to single
            // spaces.
            var name = Compact(WebUtility.HtmlDecode(match.Groups["name"].Value));
            TryAdd(rows, seenBarcodes, name, barcode, manufacturerHint);
        }

        return rows;
    }

    /// <summary>
    /// Sayfadaki requestData ve totalData değişkenlerinden dışa aktarım isteği;
    /// ikisinden biri yoksa null.
    /// </summary>
    public static SancakExportJob? ParseExportJob(string html)
    {
        Match encoded = RequestDataRegex.Match(html);
        Match total = TotalDataRegex.Match(html);
        // Both variables must be present; the first match of each is used.
        if (!encoded.Success || !total.Success)
        {
            return null;
        }

        // A digit run too large for int fails TryParse and also yields null.
        if (!int.TryParse(total.Groups[1].Value, out var totalData))
        {
            return null;
        }

        return new SancakExportJob(encoded.Groups[1].Value, totalData);
    }

    /// <summary>Dışa aktarım durum yanıtındaki ResultUrl; Result true değilse null.</summary>
    public static string? ParseExportResultUrl(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            // Result must be the JSON literal true (a string "true" is not accepted), and
            // ResultUrl must be a JSON string.
            if (document.RootElement.TryGetProperty("Result", out var result)
                && result.ValueKind == JsonValueKind.True
                && document.RootElement.TryGetProperty("ResultUrl", out var url)
                && url.ValueKind == JsonValueKind.String)
            {
                return url.GetString();
            }
        }
        catch (JsonException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Adresin ManufacturerItems sayfasına ait olup olmadığını söyler.
    /// </summary>
    public static bool IsIdentityUrl(string url)
    {
        // Substring test anywhere in the address, ignoring case, so a query or fragment containing
        // the word also counts.
        return !string.IsNullOrWhiteSpace(url)
               && url.Contains("ManufacturerItems", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Sayfadaki gizli beforeRequest alanının değeri.</summary>
    public static string? ParseBeforeRequest(string html)
    {
        Match match = BeforeRequestRegex.Match(html);
        if (!match.Success)
        {
            return null;
        }

        // The captured value is returned as written in the attribute, without HTML decoding.
        return match.Groups[1].Value;
    }

    /// <summary>En büyük sayfa numarası; sayfalama yoksa 1.</summary>
    public static int ParseLastPage(string html)
    {
        // Starting at 1 means a page with no links, or with links only to page 1, gives 1. Links
        // to pages 2, 3 and 10 give 10.
        var last = 1;
        foreach (Match match in PageRegex.Matches(html))
        {
            if (int.TryParse(match.Groups[1].Value, out var page) && page > last)
            {
                last = page;
            }
        }

        return last;
    }

    public static string WriteCsv(IEnumerable<SancakManufacturerRow> rows)
    {
        var builder = new StringBuilder();
        // The header holds "Ürün" and "Barkod", so if the caller encodes the text as UTF-8,
        // DecodeCsv reads it back as UTF-8.
        builder.AppendLine("\"Ürün\";\"Barkod\";\"Tedarikçi\"");
        foreach (var row in rows)
        {
            // Every field is quoted and inner quotes are doubled, so SplitCsvLine keeps semicolons
            // inside names as text.
            builder.Append('"').Append(EscapeCsv(row.ProductName)).Append("\";\"");
            builder.Append(EscapeCsv(row.Barcode)).Append("\";\"");
            builder.Append(EscapeCsv(row.ManufacturerHint)).Append('"');
            builder.AppendLine();
        }

        return builder.ToString();
    }

    private static void AddRow(
        List<SancakManufacturerRow> rows,
        HashSet<string> seen,
        string line,
        string? manufacturerHint)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        var parts = SplitCsvLine(line);
        // Lines with a single field cannot hold both a name and a barcode, so they are skipped.
        if (parts.Count < 2)
        {
            return;
        }

        var first = Compact(parts[0]);
        var second = Compact(parts[1]);
        // Digits strips every non-digit, so "86-912" becomes "86912" before parsing.
        var firstDigits = Digits(first);
        var secondDigits = Digits(second);

        // İlk sütun geçerli bir barkodsa ve ikincisi değilse sütunlar yer değiştirmiş sayılır.
        var firstGtin = Gtin.TryParse(firstDigits);
        var secondGtin = Gtin.TryParse(secondDigits);
        string name;
        string barcode;
        // Take the line "<barcode>;Vitamin C": the first column parses and "Vitamin C" has no
        // digits, so the columns are swapped. If both columns parse, the first is kept as the
        // name. If neither parses, TryAdd drops the row.
        if (firstGtin is not null && secondGtin is null)
        {
            // Stores the parsed Original form, the same key TryAdd deduplicates on.
            barcode = firstGtin.Original;
            name = second;
        }
        else
        {
            name = first;
            barcode = secondDigits;
        }

        // A third column counts as the hint only if it contains a letter; a blank or numeric one
        // falls back to the caller's manufacturerHint.
        var provider = parts.Count > 2 ? Compact(parts[2]) : null;
        var hint = LooksLikeManufacturer(provider) ? provider : manufacturerHint;
        TryAdd(rows, seen, name, barcode, hint);
    }

    private static void TryAdd(
        List<SancakManufacturerRow> rows,
        HashSet<string> seen,
        string name,
        string barcode,
        string? manufacturerHint)
    {
        // The barcode is parsed again here, so rows from HTML and CSV are stored and deduplicated
        // in the same Original form.
        var gtin = Gtin.TryParse(barcode);
        if (string.IsNullOrWhiteSpace(name) || gtin is null)
        {
            return;
        }

        if (!seen.Add(gtin.Original))
        {
            return;
        }

        // Compact turns a null hint into an empty string, so ManufacturerHint is never null.
        rows.Add(new SancakManufacturerRow(name, gtin.Original, Compact(manufacturerHint)));
    }

    public static SecondaryProduct ToProduct(SancakManufacturerRow row)
    {
        var brand = InferBrand(row.ProductName, row.ManufacturerHint);
        var package = TurkishCatalogNormalizer.ParsePackage(row.ProductName);
        return new SecondaryProduct(
            SourceCode,
            row.ProductName,
            brand,
            row.Barcode,
            $"{ManufacturerItemsUrl}?ean={row.Barcode}",
            package.Display,
            null,
            null);
    }

    public static string InferBrand(string productName, string? manufacturerHint)
    {
        // The brand comes from the first matching needle. If none matches, it comes from the hint,
        // and if there is no hint, from the first name token. The result is "Diğer" only when the
        // name yields no tokens.
        var normalized = TurkishCatalogNormalizer.Normalize(productName);
        foreach (var (needle, brand) in BrandHints)
        {
            if (normalized.StartsWith(needle, StringComparison.Ordinal)
                || normalized.Contains(" " + needle, StringComparison.Ordinal))
            {
                return brand;
            }
        }

        if (!string.IsNullOrWhiteSpace(manufacturerHint))
        {
            // Title-cased in tr-TR, so a hint of "ABC İLAÇ" becomes "Abc İlaç".
            return ToTitle(manufacturerHint.Trim());
        }

        var tokens = TurkishCatalogNormalizer.Tokens(productName);
        return tokens.Count > 0 ? ToTitle(tokens[0]) : "Diğer";
    }

    private static bool LooksLikeHeader(string line)
    {
        var normalized = TurkishCatalogNormalizer.Normalize(line);
        // Both words must appear in the normalized line, so a line holding only one of them is
        // treated as data.
        return normalized.Contains("urun", StringComparison.Ordinal)
               && normalized.Contains("barkod", StringComparison.Ordinal);
    }

    /// <summary>Başlık UTF-8 olarak tanınırsa UTF-8, değilse Windows-1254 olarak çözer.</summary>
    private static string DecodeCsv(byte[] bytes)
    {
        // Başlık UTF-8 olarak okunabiliyorsa dosyanın tamamı UTF-8 sayılır.
        var utf8 = Encoding.UTF8.GetString(bytes);
        // Any of these header words decoding correctly, with no byte that UTF-8 cannot read, is
        // taken as proof of UTF-8; otherwise Windows-1254 is assumed without further checks.
        if (!utf8.Contains('\uFFFD') && (utf8.Contains("Barkod", StringComparison.OrdinalIgnoreCase)
            || utf8.Contains("Ürün", StringComparison.Ordinal)
            || utf8.Contains("Urun", StringComparison.OrdinalIgnoreCase)))
        {
            // The byte order mark is removed only on the UTF-8 path.
            return utf8.TrimStart('\uFEFF');
        }

        // Registering the code pages provider is what makes code page 1254 available to
        // GetEncoding on .NET.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(1254).GetString(bytes);
    }

    private static List<string> SplitCsvLine(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        // Take `"a;b";"c"`: the line splits into "a;b" and "c". An empty line gives one empty
        // field, and a trailing semicolon adds an empty last field.
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            // A quote toggles quoted mode and is not copied; a doubled quote inside a quoted field
            // (as WriteCsv writes it) stands for one quote.
            if (ch == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { current.Append(ch); i++; continue; }
                inQuotes = !inQuotes;
                continue;
            }

            if (ch == ';' && !inQuotes)
            {
                fields.Add(current.ToString());
                current.Clear();
                continue;
            }

            current.Append(ch);
        }

        fields.Add(current.ToString());
        return fields;
    }

    private static bool TryReadManufacturer(string token, string rawName, out SancakManufacturer manufacturer)
    {
        // Set to null on every failure path; callers read it only when the method returns true.
        manufacturer = null!;
        try
        {
            var bytes = Convert.FromBase64String(token);
            var json = Encoding.UTF8.GetString(bytes);
            using var document = JsonDocument.Parse(json);
            // The token must decode to JSON whose ManufacturerID is a positive Int32; otherwise
            // the tile is skipped.
            if (!document.RootElement.TryGetProperty("ManufacturerID", out var idElement)
                || !idElement.TryGetInt32(out var id)
                || id <= 0)
            {
                return false;
            }

            // The anchor text is preferred, and the JSON Name property is used only when that text
            // is blank.
            var name = Compact(WebUtility.HtmlDecode(rawName));
            if (string.IsNullOrWhiteSpace(name)
                && document.RootElement.TryGetProperty("Name", out var nameElement))
            {
                name = Compact(nameElement.GetString());
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            manufacturer = new SancakManufacturer(id, name, token);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string Compact(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Splitting on null separators breaks on any whitespace, so "  Vitamin \n C " becomes
        // "Vitamin C".
        return string.Join(
            ' ',
            value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    private static bool LooksLikeManufacturer(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Any letter in any script qualifies, so "3M" counts but "123" does not.
        return value.Any(char.IsLetter);
    }

    private static string Digits(string? value) => new((value ?? string.Empty).Where(char.IsDigit).ToArray());

    private static string EscapeCsv(string? value) => (value ?? string.Empty).Replace("\"", "\"\"", StringComparison.Ordinal);

    private static string ToTitle(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return token;
        }

        // The Turkish culture lowercases "I" to "ı" and title-cases "i" to "İ".
        var culture = CultureInfo.GetCultureInfo("tr-TR");
        return culture.TextInfo.ToTitleCase(token.ToLower(culture));
    }

}
