/*
 * Builds the catalog page facts for a product: description, company, manufacturer, usage,
 * warnings, code, category and active ingredients. Inputs are its brand, official name, package
 * and dosage form. Readable values in the optional hints win, and generated Turkish copy fills any
 * gap. Write compacts the names and infers a form by ordered keyword checks. It scans the
 * normalized name against the Actives table and appends hint ingredients. Description and usage
 * copy are then built from that form and ingredient list. Every text field is clipped to a length
 * cap, and at most 24 ingredients are kept.
 */
using System.Text.RegularExpressions;
using EczaneOtcFiyat.Shared.Catalog;

namespace EczaneOtcFiyat.Catalog;

public static partial class CatalogFactsCopyWriter
{
    /// <summary>
    /// Lookup table scanned top to bottom; several needles share a label, and only the first hit
    /// per label is kept. Short needles such as "b12" or "q10" match anywhere in the normalized
    /// name, including inside longer words, but never right before a digit, so "vitamin b1" does
    /// not claim "vitamin b12" (nor "vitamin d" "vitamin d3").
    /// </summary>
    private static readonly (string Needle, string Label)[] Actives =
    [
        ("vitamin d3", "D3 vitamini"),
        ("vit d3", "D3 vitamini"),
        ("d3 vitamini", "D3 vitamini"),
        ("vitamin d", "D vitamini"),
        ("vitamin c", "C vitamini"),
        ("c vitamini", "C vitamini"),
        ("vitamin e", "E vitamini"),
        ("e vitamini", "E vitamini"),
        ("vitamin a", "A vitamini"),
        ("vitamin k2", "K2 vitamini"),
        ("vitamin k", "K vitamini"),
        ("vitamin b12", "B12 vitamini"),
        ("b12", "B12 vitamini"),
        ("vitamin b6", "B6 vitamini"),
        ("vitamin b1", "B1 vitamini"),
        ("vitamin b2", "B2 vitamini"),
        ("vitamin b3", "B3 vitamini"),
        ("vitamin b5", "B5 vitamini"),
        ("vitamin b7", "B7 vitamini"),
        ("vitamin b9", "B9 vitamini"),
        ("folik asit", "Folik asit"),
        ("folate", "Folat"),
        ("omega-3", "Omega-3"),
        ("omega 3", "Omega-3"),
        ("balik yagi", "Balık yağı"),
        ("balık yağı", "Balık yağı"),
        ("fish oil", "Balık yağı"),
        ("kollajen", "Kollajen"),
        ("collagen", "Kollajen"),
        ("hyaluron", "Hyaluronik asit"),
        ("hyaluronic", "Hyaluronik asit"),
        ("magnezyum", "Magnezyum"),
        ("magnesium", "Magnezyum"),
        ("cinko", "Çinko"),
        ("çinko", "Çinko"),
        ("zinc", "Çinko"),
        ("kalsiyum", "Kalsiyum"),
        ("calcium", "Kalsiyum"),
        ("demir", "Demir"),
        ("iron", "Demir"),
        ("selenyum", "Selenyum"),
        ("selenium", "Selenyum"),
        ("potasyum", "Potasyum"),
        ("iyot", "İyot"),
        ("iodine", "İyot"),
        ("probiyotik", "Probiyotik"),
        ("probiotic", "Probiyotik"),
        ("koenzim q10", "Koenzim Q10"),
        ("coq10", "Koenzim Q10"),
        ("q10", "Koenzim Q10"),
        ("melatonin", "Melatonin"),
        ("biotin", "Biotin"),
        ("niasinamid", "Niasinamid"),
        ("niacinamide", "Niasinamid"),
        ("retinol", "Retinol"),
        ("ceramide", "Seramid"),
        ("seramid", "Seramid"),
        ("gliserin", "Gliserin"),
        ("glycerin", "Gliserin"),
        ("panthenol", "Panthenol"),
        ("ekinezya", "Ekinezya"),
        ("echinacea", "Ekinezya"),
        ("ginseng", "Ginseng"),
        ("curcumin", "Kurkumin"),
        ("kurkumin", "Kurkumin"),
        ("zencefil", "Zencefil"),
        ("ginger", "Zencefil"),
        ("cinko picolinate", "Çinko"),
        ("multivitamin", "Multivitamin"),
        ("vitamin mineral", "Vitamin ve mineral")
    ];

    /// <summary>
    /// When officialName is blank, the trimmed brand becomes the name; when brand is blank, the
    /// compacted name stands in for the brand.
    /// </summary>
    public static CatalogPageFacts Write(
        string brand,
        string officialName,
        string package,
        string dosageForm,
        CatalogPageFacts? hints = null)
    {
        var name = Compact(officialName) ?? brand.Trim();
        var safeBrand = Compact(brand) ?? name;
        // The compacted name is passed, but dosageForm and package go in as given; InferForm
        // lowercases all three itself.
        var form = InferForm(name, dosageForm, package);
        var actives = ExtractActives(name);
        // Hint ingredients go after the name-derived ones, so the latter survive the 24-item cap
        // first. A hint is skipped when its RawName equals an existing one ignoring case:
        // name-derived entries carry the label, so a hint "d3 vitamini" is dropped after "D3
        // vitamini".
        if (hints?.Ingredients is { Count: > 0 } fromHints)
            foreach (var item in fromHints)
                if (CatalogFactQuality.IsReadableName(item.RawName) &&
                    actives.All(x => !string.Equals(x.RawName, item.RawName, StringComparison.CurrentCultureIgnoreCase)))
                    actives.Add(item);

        // The generated description uses the merged list, so hint ingredients can appear in it
        // alongside name-derived ones.
        var descriptionText = CatalogFactQuality.ReadableOrNull(hints?.Description)
            ?? BuildDescription(safeBrand, name, form, actives);
        // Each hint keeps its own slot: the hint's company name (defaulting to the brand) fills
        // CompanyName and the hint's manufacturer name (no default) fills ManufacturerName.
        var company = CatalogFactQuality.ReadableOrNull(hints?.CompanyName) ?? safeBrand;
        // Manufacturer has no fallback and can stay null; Clip passes null through.
        var manufacturer = CatalogFactQuality.ReadableOrNull(hints?.ManufacturerName);
        // The fallback usage sentence is chosen by the inferred form, so it depends on the keyword
        // order in InferForm.
        var usageText = CatalogFactQuality.ReadableOrNull(hints?.UsageText) ?? BuildUsage(form);
        var warningsText = CatalogFactQuality.ReadableOrNull(hints?.WarningsText)
            ?? "Çocukların ulaşamayacağı yerde saklayınız. Kullanmadan önce etiket bilgilerini okuyunuz.";

        // Caps are 4000 for the description, 256 for manufacturer and company, and 2000 for usage
        // and warnings; product code and category are passed unclipped.
        return new CatalogPageFacts(
            Clip(descriptionText, 4000),
            Clip(manufacturer, 256),
            Clip(company, 256),
            Clip(usageText, 2000),
            Clip(warningsText, 2000),
            CatalogFactQuality.ReadableOrNull(hints?.ProductCode),
            CatalogFactQuality.ReadableOrNull(hints?.Category),
            actives.Take(24).ToList());
    }

    private static string BuildDescription(string brand, string name, string form, List<ExtractedIngredient> actives)
    {
        // The brand is prefixed only when the name lacks it: brand "Solgar" with name "Vitamin D3"
        // gives "Solgar Vitamin D3", while name "Solgar Vitamin D3" is used as is.
        var product = name.Contains(brand, StringComparison.CurrentCultureIgnoreCase) ? name : $"{brand} {name}";
        if (actives.Count == 0)
            return $"{product}, {brand} markasının {form} ürünüdür.";
        // Only the first four ingredients are named, each lowercased, so "D3 vitamini" appears as
        // "d3 vitamini".
        var list = string.Join(", ", actives.Take(4).Select(x => x.RawName.ToLowerInvariant()));
        return $"{product}, {list} içeren bir {form} ürünüdür.";
    }

    /// <summary>
    /// The forms "sprey", "takviye edici gıda" and "sağlık ve bakım" have no case here and take the
    /// generic sentence.
    /// </summary>
    private static string BuildUsage(string form) => form switch
    {
        "kapsül" or "tablet" or "softgel" => "Etiket üzerindeki günlük kullanma tavsiyesine göre alınız.",
        "şurup" or "damla" => "Etiket üzerindeki ölçüye göre kullanınız.",
        "losyon" or "serum" or "krem" or "jel" => "Temiz cilde uygun miktarda uygulayınız.",
        "şampuan" => "Islak saça uygulayıp durulayınız.",
        _ => "Kullanım için ürün etiketindeki tavsiyeyi uygulayınız.",
    };

    /// <summary>
    /// Checks run in a fixed order and the first hit wins, so "Omega 3 Softgel Kapsül" is a kapsül
    /// and "krem jel" is a jel. Needles match as substrings, so they also count inside longer
    /// words.
    /// </summary>
    private static string InferForm(string name, string dosageForm, string package)
    {
        // Joining the three inputs with spaces lets one scan cover all of them at once.
        var hay = $"{name} {dosageForm} {package}".ToLowerInvariant();
        if (ContainsAny(hay, "kapsul", "kapsül", "capsule")) return "kapsül";
        if (ContainsAny(hay, "tablet", "çiğnenebilir")) return "tablet";
        if (ContainsAny(hay, "softgel", "softjel", "yumuşak jel")) return "softgel";
        if (ContainsAny(hay, "surup", "şurup")) return "şurup";
        if (ContainsAny(hay, "damla", "drops")) return "damla";
        if (ContainsAny(hay, "sampuan", "şampuan")) return "şampuan";
        if (ContainsAny(hay, "serum")) return "serum";
        if (ContainsAny(hay, "losyon", "lotion")) return "losyon";
        if (ContainsAny(hay, "jel", "gel")) return "jel";
        if (ContainsAny(hay, "krem", "cream")) return "krem";
        if (ContainsAny(hay, "sprey", "spray")) return "sprey";
        if (ContainsAny(hay, "takviye", "supplement")) return "takviye edici gıda";
        return "sağlık ve bakım";
    }

    /// <summary>
    /// The name and each needle go through the same normalizer, so both sides are compared in one
    /// form. Results follow table order, not their order in the name.
    /// </summary>
    private static List<ExtractedIngredient> ExtractActives(string name)
    {
        var hay = TurkishCatalogNormalizer.Normalize(name);
        var actives = new List<ExtractedIngredient>();

        foreach (var (needle, label) in Actives)
        {
            var normalizedNeedle = TurkishCatalogNormalizer.Normalize(needle);
            // Regex.Escape keeps needles such as "omega-3" literal.
            if (!Regex.IsMatch(hay, Regex.Escape(normalizedNeedle) + @"(?!\d)"))
                continue;
            if (actives.Any(x => string.Equals(x.RawName, label, StringComparison.CurrentCultureIgnoreCase)))
                continue;
            // The label fills both RawName and RawText; amount and unit stay null because the name
            // alone gives no dose.
            actives.Add(new ExtractedIngredient(label, null, null, label, CatalogIngredientBasis.Unknown));
        }

        return actives;
    }

    private static bool ContainsAny(string hay, params string[] needles) =>
        needles.Any(n => hay.Contains(n, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Blank input gives null; otherwise whitespace runs collapse to single spaces, so "  Vitamin
    /// D3 " becomes "Vitamin D3".
    /// </summary>
    private static string? Compact(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : WhitespaceRegex().Replace(value.Trim(), " ");

    /// <summary>
    /// Blank input gives null. The cut can leave a result shorter than max: with max 5, "abcd efgh"
    /// is cut to "abcd " and then trimmed to "abcd".
    /// </summary>
    private static string? Clip(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max].TrimEnd();
    }

    /// <summary>
    /// Unlike the extractor's whitespace pattern, this one also collapses newlines.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
