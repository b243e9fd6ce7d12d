/*
 * Recovers a full catalog barcode from a scanned digit string that is too short or has a wrong
 * check digit. Resolve first repairs a bad check digit on 12- or 13-digit scans. It then compares
 * the scan with every usable catalog barcode as an exact, prefix or suffix match, and deduplicates
 * and ranks the hits. ShouldAutoApply decides from that list whether a person must choose, and all
 * comparisons use digits only.
 */
using EczaneOtcFiyat.Shared.Catalog;

namespace EczaneOtcFiyat.Catalog;

public sealed record IncompleteBarcodeMatch(
    string Barcode,
    CatalogSearchCandidate Product,
    string Reason);

public static class IncompleteBarcodeResolver
{
    public const int MinLength = 8;      // EAN-8 floor
    public const int AutoMinLength = 10; // below this a unique match still needs confirmation

    /// <summary>True only for a genuinely complete, check-digit-valid symbol — the value
    /// that should win over any catalog row.</summary>
    public static bool IsCompleteBarcode(string raw)
    {
        // The parsed value must pass its check digit and have an original length of 8, 13 or 14,
        // so a bare 12-digit UPC-A scan goes to the catalogue to find its full code.
        var gtin = Gtin.TryParse(Digits(raw));
        return gtin is not null
            && gtin.CheckDigitValid
            && gtin.Original.Length is 8 or 13 or 14;
    }

    public static bool LooksIncomplete(string raw)
    {
        var d = Digits(raw);
        // A scan of fewer than 8 or more than 14 digits counts as not a barcode at all, rather
        // than an incomplete one, so a 5-digit code returns false.
        if (d.Length is < MinLength or > 14) return false;
        return !IsCompleteBarcode(d);
    }

    public static IReadOnlyList<IncompleteBarcodeMatch> Resolve(
        string scanned, IReadOnlyList<CatalogSearchCandidate> catalog)
    {
        var d = Digits(scanned);
        if (d.Length < MinLength) return Array.Empty<IncompleteBarcodeMatch>();
        var hits = new List<IncompleteBarcodeMatch>();

        // A 12-digit scan that fails as a UPC-A is taken for an EAN-13 that lost its check digit:
        // the computed digit is appended, and only a catalog code equal to the result is added.
        if (d.Length == 12 && !Gtin.IsCheckDigitValid(d))
            AddExact(hits, catalog, d + Gtin.ComputeCheckDigit(d), "check-digit");
        // A failing 13-digit scan keeps its first 12 digits and gets a recomputed last digit, and
        // only a catalog code equal to that repaired value is added.
        if (d.Length == 13 && !Gtin.IsCheckDigitValid(d))
        {
            var core = d[..12];
            AddExact(hits, catalog, core + Gtin.ComputeCheckDigit(core), "check-digit");
        }

        // Check-digit hits are added before this loop. So when the same barcode and variant also
        // appear here as a prefix match, the grouping below keeps the check-digit reason.
        foreach (var item in catalog)
            foreach (var candidate in EnumerateBarcodes(item))
            {
                if (!IsUsable(item.BarcodeStatus)) continue;
                var full = Digits(candidate);
                // A registry row shorter than the scan (bare item code, PLU) is not a
                // symbol we can be holding.
                if (full.Length < d.Length) continue;
                // The tests run in order and each stops at its first hit, so a code of equal
                // length is recorded only as exact.
                if (full.Equals(d, StringComparison.Ordinal)) { Add(hits, full, item, "exact"); continue; }
                if (full.StartsWith(d, StringComparison.Ordinal)) { Add(hits, full, item, "prefix"); continue; }
                if (full.EndsWith(d, StringComparison.Ordinal)) { Add(hits, full, item, "suffix"); continue; }
            }

        // Hits are keyed on barcode plus variant, keeping the first. They are ordered by reason,
        // then by stronger status, then by barcode text, and at most 8 are kept.
        return hits
            .GroupBy(x => x.Barcode + "|" + x.Product.VariantId, StringComparer.Ordinal)
            .Select(g => g.First())
            .OrderBy(x => RankReason(x.Reason))
            .ThenByDescending(x => StatusRank(x.Product.BarcodeStatus))
            .ThenBy(x => x.Barcode, StringComparer.Ordinal)
            .Take(8)
            .ToList();
    }

    /// <summary>Safe to apply without a human: exactly one identifier, long enough that
    /// the source is plainly a registry symbol.</summary>
    public static bool ShouldAutoApply(string scanned, IReadOnlyList<IncompleteBarcodeMatch> matches) =>
        Digits(scanned).Length >= AutoMinLength
        && matches.Count > 0
        && matches.Select(x => x.Barcode).Distinct(StringComparer.Ordinal).Count() == 1;

    /// <summary>
    /// Adds one hit for each usable item whose primary or extra barcodes, reduced to digits, equal
    /// the repaired value exactly.
    /// </summary>
    private static void AddExact(List<IncompleteBarcodeMatch> hits,
        IReadOnlyList<CatalogSearchCandidate> catalog, string barcode, string reason)
    {
        foreach (var item in catalog)
            if (IsUsable(item.BarcodeStatus)
                && EnumerateBarcodes(item).Any(x => Digits(x).Equals(barcode, StringComparison.Ordinal)))
                Add(hits, barcode, item, reason);
    }

    private static void Add(List<IncompleteBarcodeMatch> hits, string barcode, CatalogSearchCandidate item, string reason) =>
        hits.Add(new IncompleteBarcodeMatch(barcode, item, reason));

    private static IEnumerable<string> EnumerateBarcodes(CatalogSearchCandidate item)
    {
        if (!string.IsNullOrWhiteSpace(item.Barcode)) yield return item.Barcode;
        if (item.AllBarcodes is null) yield break;
        foreach (var code in item.AllBarcodes)
            if (!string.IsNullOrWhiteSpace(code)) yield return code;
    }

    /// <summary>A row the catalog has already stopped standing behind must not supply
    /// identity for a recovered symbol.</summary>
    public static bool IsUsable(CatalogVerificationStatus? status) =>
        status is null
            or CatalogVerificationStatus.Verified
            or CatalogVerificationStatus.NeedsReview
            or CatalogVerificationStatus.Derived;

    /// <summary>
    /// Lower is better, and "suffix" or any unlisted reason ranks last.
    /// </summary>
    private static int RankReason(string reason) => reason switch
    {
        "exact" => 0, "check-digit" => 1, "prefix" => 2, _ => 3,
    };

    private static int StatusRank(CatalogVerificationStatus? status) => status switch
    {
        CatalogVerificationStatus.Verified => 3,
        CatalogVerificationStatus.NeedsReview => 2,
        CatalogVerificationStatus.Derived => 1,
        _ => 0,
    };

    /// <summary>
    /// Keeps only digit characters, so spaces and separators vanish, and null or whitespace gives
    /// an empty string.
    /// </summary>
    public static string Digits(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? string.Empty : new string(raw.Where(char.IsDigit).ToArray());
}
