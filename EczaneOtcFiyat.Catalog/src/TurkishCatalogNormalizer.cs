/*
 * Turns Turkish product titles into comparison keys and structured package facts. Every path
 * starts with Normalize, which folds the text and reduces it to space-separated letter/digit runs.
 * Tokens splits that result, and FamilyKey and ParsePackage walk the tokens against three shared
 * unit dictionaries and a strength set. The TrySplit helpers pull numbers out of single tokens
 * such as "2x15", "500mg" or "15tabletx2". The dictionaries are read-only after type
 * initialization.
 */
using System.Text;

namespace EczaneOtcFiyat.Catalog;

/// <summary>
/// Turkish catalog normalizer for product titles.
///
///   Normalize  - Fold, then collapse every run of non-letter-digit characters to a single
///                space and trim. Used for search keys and unit lookups.
///   Fold       - tr-TR lower-case + ASCII-fold (dotted-I, cedilla, breve, umlaut).
/// </summary>
public static class TurkishCatalogNormalizer
{
    /// <summary>
    /// Lower-casing under tr-TR maps 'I' to dotless 'ı' and 'İ' to 'i', both of which FoldChar then
    /// turns into 'i'.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Turkish
        = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Returns an empty string for null or blank input, so callers never receive null.
    /// </summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var folded = Fold(value);
        var sb = new StringBuilder(folded.Length);
        // Set by any non-letter/digit character; a space is written only when the next kept
        // character arrives, so a run like " - " becomes one space and no trailing space is
        // produced.
        var lastWasSeparator = false;

        foreach (var ch in folded)
        {
            if (char.IsLetterOrDigit(ch))
            {
                // The length check keeps leading separators from producing a leading space;
                // "Vitamin-C 1.000 mg" yields "vitamin c 1 000 mg".
                if (lastWasSeparator && sb.Length > 0) sb.Append(' ');
                sb.Append(ch);
                lastWasSeparator = false;
            }
            else
            {
                lastWasSeparator = true;
            }
        }

        return sb.ToString().Trim();
    }

    /// <summary>Lower-case + ASCII-fold - cosmetic-decoration defense.</summary>
    public static string Fold(string value)
    {
        var lowered = value.ToLower(Turkish);
        var sb = new StringBuilder(lowered.Length);
        foreach (var ch in lowered)
            sb.Append(FoldChar(ch));
        return sb.ToString();
    }

    /// <summary>ASCII-fold one character (dotted-I, cedilla, umlaut, ç/ö).</summary>
    public static char FoldChar(char ch)
        => ch switch
        {
            'I' or 'i' or 'İ' or 'ı' => 'i',
            'Ş' or 'ş' => 's',
            'Ğ' or 'ğ' => 'g',
            'Ü' or 'ü' => 'u',
            'Ö' or 'ö' => 'o',
            'Ç' or 'ç' => 'c',
            _ => char.ToLowerInvariant(ch),
        };

    /// <summary>letter/digit characters once Normalize has run - unit of &quot;how meaningful is this row&quot;.</summary>
    public static int MeaningfulLength(string? value)
    {
        // Counts characters, not words, and skips the single spaces Normalize leaves; "A-B 12"
        // normalizes to "a b 12" and yields 4.
        var n = Normalize(value);
        var length = 0;
        foreach (var ch in n)
            if (char.IsLetterOrDigit(ch)) length++;
        return length;
    }

    public static IReadOnlyList<string> Tokens(string? value)
    {
        var n = Normalize(value);
        // Normalize already guarantees single spaces with no edges, so the split options only
        // guard the empty case handled before it.
        return n.Length == 0 ? Array.Empty<string>() : n.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>Packaging tokens that count discrete pieces, mapped to their canonical label.</summary>
    private static readonly Dictionary<string, string> DiscreteUnits = new(StringComparer.Ordinal)
    {
        ["tablet"] = "tablet", ["tablets"] = "tablet", ["tab"] = "tablet", ["tabs"] = "tablet", ["tb"] = "tablet", ["tbl"] = "tablet",
        ["kapsul"] = "kapsül", ["kapsül"] = "kapsül", ["kaps"] = "kapsül", ["kap"] = "kapsül", ["kps"] = "kapsül", ["capsule"] = "kapsül", ["capsules"] = "kapsül",
        ["softjel"] = "softjel", ["softgel"] = "softjel", ["softgels"] = "softjel",
        ["gummies"] = "gummies", ["gumies"] = "gummies", ["sase"] = "saşe",
        ["ampul"] = "ampul", ["flakon"] = "flakon", ["ovul"] = "ovül", ["adet"] = "adet",
    };

    /// <summary>Units that measure a content rather than count pieces, mapped to their canonical label.</summary>
    private static readonly Dictionary<string, string> MeasureUnits = new(StringComparer.Ordinal)
    {
        ["ml"] = "ml", ["lt"] = "lt", ["l"] = "lt", ["gr"] = "g", ["g"] = "g",
    };

    /// <summary>
    /// Units recognized only directly after a number. IsPackagingToken ignores them, so a bare
    /// "caps" or "cc" is neither dropped by FamilyKey nor taken as a form. The flag marks cc as a
    /// measure, reported as ml.
    /// </summary>
    private static readonly Dictionary<string, (string Canonical, bool Measure)> NumberOnlyUnits = new(StringComparer.Ordinal)
    {
        ["ad"] = ("adet", false), ["cap"] = ("kapsül", false), ["caps"] = ("kapsül", false), ["cc"] = ("ml", true),
    };

    /// <summary>
    /// Lookup order is discrete, then measure, then number-only; "Tablets" gives "tablet", "cc"
    /// gives "ml", anything else gives null.
    /// </summary>
    public static string? CanonicalPackagingUnit(string? raw)
    {
        var normalized = Normalize(raw);
        if (DiscreteUnits.TryGetValue(normalized, out var discrete))
            return discrete;
        if (MeasureUnits.TryGetValue(normalized, out var measure))
            return measure;
        if (NumberOnlyUnits.TryGetValue(normalized, out var numberOnly))
            return numberOnly.Canonical;
        return null;
    }

    /// <summary>True for a discrete or measure packaging unit.</summary>
    public static bool IsPackagingToken(string? token)
    {
        var normalized = Normalize(token);
        return DiscreteUnits.ContainsKey(normalized) || MeasureUnits.ContainsKey(normalized);
    }

    /// <summary>True for a unit that describes a content, including number-only units such as cc.</summary>
    public static bool IsMeasureUnit(string? raw)
    {
        var normalized = Normalize(raw);
        if (MeasureUnits.ContainsKey(normalized))
            return true;
        return NumberOnlyUnits.TryGetValue(normalized, out var numberOnly) && numberOnly.Measure;
    }

    /// <summary>Strength units; a number before them is a strength, not a package size.</summary>
    private static readonly HashSet<string> StrengthUnits = new(StringComparer.Ordinal)
    {
        "mg", "mcg", "ug", "iu", "ie",
    };

    /// <summary>
    /// Builds a key that keeps name words and strengths but drops package counts, sizes and unit
    /// words. "Vitamin C 1000 mg 30 Tablet" yields "vitamin c 1000 mg".
    /// </summary>
    public static string FamilyKey(string? productName)
    {
        var tokens = Tokens(productName);
        var kept = new List<string>();
        for (var i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];
            var next = i + 1 < tokens.Count ? tokens[i + 1] : string.Empty;

            // A bare number survives only when a strength unit follows it, so "1000" before "mg"
            // stays and "30" before "tablet" is dropped.
            if (int.TryParse(token, out _))
            {
                if (StrengthUnits.Contains(next))
                    kept.Add(token);
            }
            else if (token.Length > 0 && TrySplitLeadingNumber(token, out _, out var tail))
            {
                // A glued strength such as "500mg" is split into "500" and "mg", so it yields the
                // same key as the spaced form.
                if (StrengthUnits.Contains(tail))
                {
                    kept.Add(token[..^tail.Length]);
                    kept.Add(tail);
                }
            }
            else if (!IsPackagingToken(token))
            {
                // Words that are not discrete or measure units are kept, as are numbers with 10000
                // or more digits' value that TrySplitLeadingNumber rejects.
                kept.Add(token);
            }
        }

        return string.Join(' ', kept);
    }

    /// <summary>
    /// Reads tokens left to right. Strength keeps its first match, while each later count or size
    /// overwrites the earlier one through AssignPackage.
    /// </summary>
    public static PackageHint ParsePackage(string? productName)
    {
        var tokens = Tokens(productName);
        int? unitCount = null;
        string? form = null;
        string? netQuantity = null;
        string? netUnit = null;
        string? strength = null;

        for (var i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];

            // "2x15" followed by "tablet" gives 30 tablets, and the unit token is skipped. Without
            // a following unit the product is ignored.
            if (TrySplitTimes(token, out var c, out var p))
            {
                if (TryUnitAfterNumber(i + 1 < tokens.Count ? tokens[i + 1] : string.Empty, out var u, out var measure))
                {
                    AssignPackage(c * p, u, measure, (c * p).ToString(System.Globalization.CultureInfo.InvariantCulture), ref unitCount, ref form, ref netQuantity, ref netUnit);
                    i++;
                }

                continue;
            }

            // Handles tokens that start with digits and end in letters. Pure numbers fail here and
            // fall through to the integer branch below.
            if (TrySplitLeadingNumber(token, out var n, out var tail))
            {
                if (StrengthUnits.Contains(tail))
                {
                    strength ??= $"{n} {tail}";
                    continue;
                }

                // A tail such as "tabletx2" in "15tabletx2" multiplies out to 30 tablets.
                if (TrySplitUnitTimes(tail, out var stackUnit, out var times)
                    && TryUnitAfterNumber(stackUnit, out var tu, out var tm))
                {
                    AssignPackage(n * times, tu, tm, (n * times).ToString(System.Globalization.CultureInfo.InvariantCulture), ref unitCount, ref form, ref netQuantity, ref netUnit);
                    continue;
                }

                if (TryUnitAfterNumber(tail, out var fu, out var fm))
                {
                    // For "100ml" the quantity text is the digit part "100" and the unit is "ml".
                    AssignPackage(n, fu, fm, token[..^tail.Length], ref unitCount, ref form, ref netQuantity, ref netUnit);
                }

                continue;
            }

            // Counts are limited to 1 to 9999, matching the limits in the split helpers.
            if (int.TryParse(token, out var count) && count > 0 && count < 10000)
            {
                var nextToken = i + 1 < tokens.Count ? tokens[i + 1] : string.Empty;
                var afterNext = i + 2 < tokens.Count ? tokens[i + 2] : string.Empty;

                // Normalize splits a decimal such as "1.5 lt" into "1" and "5"; before a measure unit
                // the two make one quantity, written with a comma ("1,5 lt").
                if (int.TryParse(nextToken, out _) && TryUnitAfterNumber(afterNext, out var du, out var dm) && dm)
                {
                    AssignPackage(count, du, dm, token + "," + nextToken, ref unitCount, ref form, ref netQuantity, ref netUnit);
                    i += 2;
                    continue;
                }

                // Normalize splits "soft-jel" or "soft gel" into two tokens; "60 soft jel" sets 60
                // softjel and skips both words.
                if (nextToken == "soft" && (afterNext == "jel" || afterNext == "gel"))
                {
                    unitCount = count;
                    form = "softjel";
                    i += 2;
                    continue;
                }

                // The unit token is not skipped; on the next pass it matches no branch and is
                // passed over.
                if (StrengthUnits.Contains(nextToken))
                {
                    strength ??= $"{count} {nextToken}";
                    continue;
                }

                if (TrySplitUnitTimes(nextToken, out var stackUnit, out var times)
                    && TryUnitAfterNumber(stackUnit, out var tu, out var tm))
                {
                    AssignPackage(count * times, tu, tm, (count * times).ToString(System.Globalization.CultureInfo.InvariantCulture), ref unitCount, ref form, ref netQuantity, ref netUnit);
                    i++;
                    continue;
                }

                // The plain case: "30 tablet" sets the count, and "250 ml" sets the net quantity.
                if (TryUnitAfterNumber(nextToken, out var u, out var measure))
                {
                    AssignPackage(count, u, measure, token, ref unitCount, ref form, ref netQuantity, ref netUnit);
                    i++;
                }
            }
        }

        // a unit the earlier rules did not compose into a quantity still names the form.
        if (form is null)
        {
            // Picks the first discrete unit word, so "efervesan tablet" with no number still gets
            // form "tablet" and no count.
            foreach (var token in tokens)
            {
                if (IsPackagingToken(token) && !IsMeasureUnit(token))
                {
                    form = CanonicalPackagingUnit(token);
                    break;
                }
            }
        }

        var display = BuildPackageDisplay(unitCount, form, netQuantity, netUnit);
        return new PackageHint(unitCount, form, netQuantity, netUnit, display, strength);
    }

    /// <summary>
    /// Precedence: count with form ("30 tablet"), then net size ("1,5 lt"), then a bare count, then
    /// the form alone or null.
    /// </summary>
    public static string? BuildPackageDisplay(int? unitCount, string? form, string? netQuantity, string? netUnit)
    {
        if (unitCount.HasValue && unitCount.Value > 0 && !string.IsNullOrWhiteSpace(form))
            return $"{unitCount} {form}";

        if (!string.IsNullOrWhiteSpace(netQuantity) && !string.IsNullOrWhiteSpace(netUnit))
            return netQuantity + " " + netUnit;

        if (unitCount.HasValue && unitCount.Value > 0)
            return unitCount.ToString();

        return form;
    }

    /// <summary>
    /// A form on its own does not count as a quantity; a positive count or both net fields are
    /// required.
    /// </summary>
    public static bool HasQuantity(PackageHint? hint)
        => hint is not null
           && ((hint.UnitCount.HasValue && hint.UnitCount.Value > 0)
               || (!string.IsNullOrWhiteSpace(hint.NetQuantity)
                   && !string.IsNullOrWhiteSpace(hint.NetUnit)));

    private static void AssignPackage(
        int number,
        string canonical,
        bool measure,
        string quantityText,
        ref int? unitCount,
        ref string? form,
        ref string? netQuantity,
        ref string? netUnit)
    {
        // A measure sets only the net fields and ignores number. Counted units replace unitCount
        // and form together, so the two stay paired.
        if (measure)
        {
            netQuantity = quantityText;
            netUnit = canonical;
            return;
        }

        unitCount = number;
        form = canonical;
    }

    /// <summary>
    /// Same lookup order as CanonicalPackagingUnit, but also reports whether the unit is a measure.
    /// On failure it returns an empty unit and false.
    /// </summary>
    private static bool TryUnitAfterNumber(string token, out string canonical, out bool measure)
    {
        var normalized = Normalize(token);
        if (DiscreteUnits.TryGetValue(normalized, out var discrete))
        {
            canonical = discrete;
            measure = false;
            return true;
        }

        if (MeasureUnits.TryGetValue(normalized, out var measureUnit))
        {
            canonical = measureUnit;
            measure = true;
            return true;
        }

        if (NumberOnlyUnits.TryGetValue(normalized, out var numberOnly))
        {
            canonical = numberOnly.Canonical;
            measure = numberOnly.Measure;
            return true;
        }

        canonical = string.Empty;
        measure = false;
        return false;
    }

    private static bool TrySplitTimes(string token, out int left, out int right)
    {
        left = 0;
        right = 0;
        var index = token.IndexOf('x');
        // The 'x' must have digits on both sides. A leading or trailing 'x' fails, and both
        // factors must lie in 1 to 9999.
        if (index <= 0 || index == token.Length - 1)
            return false;

        return int.TryParse(token[..index], out left)
               && int.TryParse(token[(index + 1)..], out right)
               && left > 0 && left < 10000
               && right > 0 && right < 10000;
    }

    /// <summary>
    /// Only the multiplier is checked here; the caller validates the unit part with
    /// TryUnitAfterNumber.
    /// </summary>
    private static bool TrySplitUnitTimes(string token, out string unit, out int times)
    {
        unit = string.Empty;
        times = 0;
        var index = token.IndexOf('x');
        if (index <= 0 || index == token.Length - 1)
            return false;

        unit = token[..index];
        return int.TryParse(token[(index + 1)..], out times)
               && times > 0 && times < 10000
               && unit.Length > 0;
    }

    private static bool TrySplitLeadingNumber(string token, out int number, out string rest)
    {
        number = 0;
        rest = string.Empty;
        var i = 0;
        while (i < token.Length && char.IsDigit(token[i]))
            i++;
        // Fails when there are no leading digits or when the token is all digits, leaving pure
        // numbers to int.TryParse in the callers.
        if (i == 0 || i == token.Length)
            return false;
        // int.TryParse fails on digit runs too long for an int, and the range check rejects 0 and
        // values of 10000 or more, so "0mg" is not read as a strength.
        if (!int.TryParse(token[..i], out number) || number <= 0 || number >= 10000)
            return false;

        rest = token[i..];
        return rest.Length > 0;
    }
}
