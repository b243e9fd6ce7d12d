/*
 * Pulls an ingredient list out of product page HTML. It takes the first quoted "ingredients"
 * value, else the text after a heading such as İçindekiler or Ingredients. Tags are stripped,
 * entities decoded and the text split into items. Each item yields a name and an optional amount
 * with unit. Results are deduplicated by normalized name and capped at 60.
 */
using System.Net;
using System.Text.RegularExpressions;
using EczaneOtcFiyat.Shared.Catalog;

namespace EczaneOtcFiyat.Catalog;

public sealed record ExtractedIngredient(
    string RawName,
    string? Amount,
    string? Unit,
    string RawText,
    CatalogIngredientBasis Basis);

public static partial class CatalogIngredientExtractor
{
    public static IReadOnlyList<ExtractedIngredient> Extract(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return [];

        // The labelled section is searched only when no ingredients value matches.
        var section = JsonLdIngredients(html) ?? LabeledSection(html);
        if (string.IsNullOrWhiteSpace(section))
            return [];

        // Line breaks (<br> or newlines) are kept so that they still separate ingredients below.
        var text = WebUtility.HtmlDecode(TagStripRegex().Replace(BreakRegex().Replace(section, "\n"), " ")) ?? string.Empty;
        // Only spaces and tabs collapse here; newlines stay as separators.
        text = WhitespaceRegex().Replace(text, " ").Trim();
        if (text.Length == 0)
            return [];

        // An item cut at the 2000-character mark is still kept if it passes the checks below.
        if (text.Length > 2000)
            text = text[..2000];

        // When these separators give one part, commas are tried, so "Su, Gliserin, Parfüm" becomes
        // three items.
        var parts = text.Split([';', '\n', '•'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1)
            parts = text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        var list = new List<ExtractedIngredient>();
        foreach (var raw in parts)
        {
            var candidate = raw.Trim().TrimEnd('.');
            if (candidate.Length < 2 || candidate.Length > 256 || !CatalogFactQuality.IsReadableName(candidate))
                continue;

            // Name is text before the first amount minus trailing '-' or ':': "Vitamin C: 80 mg"
            // gives name "Vitamin C", amount "80", unit "mg". An item starting with its amount has
            // an empty name and is dropped below.
            var match = AmountRegex().Match(candidate);
            list.Add(new ExtractedIngredient(
                match.Success ? candidate[..match.Index].Trim().TrimEnd('-', ':') : candidate,
                match.Success ? match.Groups["n"].Value : null,
                match.Success ? match.Groups["u"].Value : null,
                candidate,
                CatalogIngredientBasis.Unknown));
        }

        // DistinctBy keeps the first item for each normalized name.
        return list.Where(x => !string.IsNullOrWhiteSpace(x.RawName))
            .DistinctBy(x => TurkishCatalogNormalizer.Normalize(x.RawName))
            .Take(60)
            .ToList();
    }

    private static string? JsonLdIngredients(string html)
    {
        var m = JsonLdIngredientsRegex().Match(html);
        return m.Success ? m.Groups[1].Value : null;
    }

    private static string? LabeledSection(string html)
    {
        var m = LabeledSectionRegex().Match(html);
        return m.Success ? m.Groups["body"].Value : null;
    }

    /// <summary>
    /// The value must be 3 to 2000 characters containing neither quote character.
    /// </summary>
    [GeneratedRegex(@"[""']ingredients[""']\s*:\s*[""']([^""']{3,2000})[""']", RegexOptions.IgnoreCase)]
    private static partial Regex JsonLdIngredientsRegex();

    /// <summary>
    /// The lazy body ends at the first closing p, div, li, td, span or dd tag, a heading, or the
    /// end of input. Singleline lets it span lines.
    /// </summary>
    [GeneratedRegex(@"(?:İçindekiler|Icindekiler|İçerik|Icerik|Bileşenler|Bilesenler|Etken madde|Aktif maddeler|Ingredients|Composition|INCI)\s*[:\-]?\s*(?<body>.{3,4000}?)(?:</(?:p|div|li|td|span|dd)>|<h\d|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex LabeledSectionRegex();

    /// <summary>
    /// Script and style blocks go with their contents; any other tag is removed alone.
    /// </summary>
    [GeneratedRegex(@"<(?:script|style)[\s\S]*?</(?:script|style)>|<[^>]+>", RegexOptions.IgnoreCase)]
    private static partial Regex TagStripRegex();

    [GeneratedRegex(@"[^\S\n]+")]
    private static partial Regex WhitespaceRegex();

    [GeneratedRegex(@"<br\s*/?>", RegexOptions.IgnoreCase)]
    private static partial Regex BreakRegex();

    /// <summary>
    /// The trailing \b stops a unit matching inside a longer word, so "5 gr" yields no amount.
    /// </summary>
    [GeneratedRegex(@"(?<n>\d+(?:[.,]\d+)?)\s*(?<u>mg|mcg|µg|g|ml|iu|ie)\b", RegexOptions.IgnoreCase)]
    private static partial Regex AmountRegex();
}
