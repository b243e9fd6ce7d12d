/*
 * Builds a per-unit pricing basis from a saved package quantity and unit, divides a sales price by
 * it, and produces the matching "… başına" column title. FromSaved sends each quantity down a
 * measure path or a count path. Both paths build their label through DisplayUnit and their key
 * through NormalizeKey. PerUnit and Title then read the returned basis; apart from the shared
 * tr-TR culture, nothing keeps state between calls.
 */
using System.Globalization;

namespace EczaneOtcFiyat.Catalog;

public sealed record PackageHint(
    int? UnitCount,
    string? DosageForm,
    string? NetQuantity,
    string? NetUnit,
    string? Display,
    string? Concentration = null);

/// <summary>
/// Quantity is the divisor used by PerUnit, UnitKey is the normalized key Title checks for
/// abbreviations, UnitLabel is the display word, and PackageDisplay is the text shown for the
/// package.
/// </summary>
public sealed record UnitPriceBasis(
    decimal Quantity,
    string UnitKey,
    string UnitLabel,
    string PackageDisplay
);

/// <summary>
/// Fiyatı eczanenin verdiği miktara bölüp "Tablet başına" basisini çıkarır.
/// </summary>
public static class UnitPriceResolver
{
    /// <summary>
    /// Formats display quantities with the Turkish decimal comma (2.5 becomes "2,5") and applies
    /// Turkish casing rules, where 'i' uppercases to 'İ'.
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <param name="quantity">Ayıklanmış Miktar sütunu; yoksa null.</param>
    /// <param name="unit">Ayıklanmış birim ("Tablet" / "Flakon"); boşsa kesirli miktarlar "adet" olarak gelir.</param>
    /// <param name="packageDisplay">Varsa "60 Tablet" gibi dönüştürülmemiş satır; boş geçilirse quantity+unit'ten türetilir.</param>
    public static UnitPriceBasis? FromSaved(decimal? quantity, string? unit, string? packageDisplay)
    {
        // Null, zero and negative quantities yield no basis, so PerUnit returns null and Title
        // falls back to its generic heading.
        if (quantity is not (> 0)) return null;

        UnitPriceBasis basis;
        // The truncated value tests whether the quantity is whole and whether it fits the int
        // range required by FromCount.
        var truncated = decimal.Truncate(quantity.Value);

        // Volume and weight units always take the measure path, even when whole, so 100 with "ml"
        // gives quantity 100 and "100 ml".
        if (IsVolumeOrWeight(unit))
        {
            basis = FromMeasure(quantity.Value, unit!);
        }
        else if (quantity.Value == truncated && truncated >= 1 && truncated <= int.MaxValue)
        {
            // A whole count such as 60 with "Tablet" becomes "60 tablet". Fractions such as 0.5
            // take the branch below, which uses "adet" when the unit is blank.
            basis = FromCount((int)truncated, unit);
        }
        else
        {
            basis = FromMeasure(quantity.Value, string.IsNullOrWhiteSpace(unit) ? "adet" : unit);
        }

        // The caller's display text is kept only when it differs, ignoring case, from the
        // generated one, and it is then stored trimmed.
        if (string.IsNullOrWhiteSpace(packageDisplay) ||
            string.Equals(packageDisplay, basis.PackageDisplay, StringComparison.CurrentCultureIgnoreCase))
        {
            return basis;
        }

        return basis with { PackageDisplay = packageDisplay.Trim() };
    }

    public static decimal? PerUnit(decimal salesPrice, UnitPriceBasis? basis)
    {
        if (salesPrice <= 0 || basis is null || basis.Quantity <= 0) return null;
        // Rounds to two decimals with midpoints away from zero. For example, 150 / 60 = 2.50 and
        // 100 / 3 = 33.33.
        return decimal.Round(salesPrice / basis.Quantity, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Abbreviated units stay lowercase, giving "ml başına". Other labels are capitalized, giving
    /// "Tablet başına".
    /// </summary>
    public static string Title(UnitPriceBasis? basis) =>
        basis is null
            ? "Birim fiyat"
            : (IsAbbreviation(basis.UnitKey) ? basis.UnitLabel : ToTitle(basis.UnitLabel)) + " başına";

    private static UnitPriceBasis FromCount(int count, string? form)
    {
        var label = DisplayUnit(form);
        return new UnitPriceBasis(
            count,
            NormalizeKey(form),
            label,
            $"{count} {label}");
    }

    private static UnitPriceBasis FromMeasure(decimal quantity, string unit)
    {
        var label = DisplayUnit(unit);
        // Whole quantities print with no decimals, and others print with up to two decimals, so
        // 2.5 displays as "2,5".
        var display = quantity == decimal.Truncate(quantity)
            ? decimal.Truncate(quantity).ToString("0", Turkish)
            : quantity.ToString("0.##", Turkish);
        return new UnitPriceBasis(quantity, NormalizeKey(unit), label, $"{display} {label}");
    }

    private static bool IsDiscreteForm(string? form)
    {
        return NormalizeKey(form) switch
        {
            "tablet" or "kapsul" or "kapsül" or "gumies" or "flakon" or "tablets" or "capsule"
                or "softjel" or "softgel" or "gummies" or "tab" or "tbl" or "kap" or "cap" or "kps"
                or "tabs" or "kaps" or "caps" or "sase" or "ovul" or "adet" or "tb" or "capsules"
                or "softgels" or "ampul" => true,
            _ => false,
        };
    }

    private static bool IsVolumeOrWeight(string? unit)
    {
        var k = NormalizeKey(unit);
        return k is "ml" or "lt" or "l" or "gr" or "g";
    }

    private static string DisplayUnit(string? raw)
    {
        // Collapses spelling variants onto one Turkish label. Unknown units fall back to the raw
        // text, trimmed and lowercased with Turkish rules, and a blank unit becomes "adet".
        return NormalizeKey(raw) switch
        {
            "tablet" or "tablets" or "tab" or "tbl" or "tabs" or "tb" => "tablet",
            "kapsul" or "kapsül" or "capsule" or "kap" or "cap" or "kps" or "kaps" or "caps" or "capsules" => "kapsül",
            "softjel" or "softgel" or "softgels" => "softjel",
            "gumies" or "gummies" => "gummies",
            "sase" => "saşe",
            "ampul" => "ampul",
            "flakon" => "flakon",
            "ovul" => "ovül",
            "ml" => "ml",
            "lt" or "l" => "lt",
            "gr" or "g" => "g",
            "adet" => "adet",
            _ => string.IsNullOrWhiteSpace(raw) ? "adet" : raw.Trim().ToLower(Turkish),
        };
    }

    private static string NormalizeKey(string? value) => TurkishCatalogNormalizer.Normalize(value);

    private static bool IsAbbreviation(string key) => key is "ml" or "lt" or "l" or "g" or "gr";

    private static string ToTitle(string label)
    {
        // Only the first character is uppercased, using Turkish rules, so "ovül" becomes "Ovül".
        // Blank labels are returned unchanged.
        return string.IsNullOrWhiteSpace(label) ? label : char.ToUpper(label[0], Turkish) + label[1..];
    }

    private static bool TryParseQuantity(string? raw, out decimal quantity)
    {
        quantity = 0;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        return decimal.TryParse(
                   raw.Trim().Replace(',', '.'),
                   NumberStyles.Number,
                   CultureInfo.InvariantCulture,
                   out quantity)
               && quantity > 0;
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }

        return null;
    }
}
