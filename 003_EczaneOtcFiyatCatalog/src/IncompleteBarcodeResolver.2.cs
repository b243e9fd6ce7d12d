using System.Linq;
using EczaneOtcFiyat.Shared.Catalog;

namespace EczaneOtcFiyat.Catalog;

/// <summary>
/// One candidate barcode paired with a catalogue product; Reason is one of "exact", "check-digit",
/// "prefix" or "suffix" and drives ranking.
/// </summary>
public sealed record IncompleteBarcodeMatch(
    string Barcode,
    CatalogSearchCandidate Product,
    string Reason);

public static class IncompleteBarcodeResolver
{
    public const int MinLength = 8, AutoMinLength = 10;

    public static bool IsCompleteBarcode(string? raw)
        => Gtin.TryParse(Digits(raw)) is { CheckDigitValid: true } g && g.Original.Length is 8 or 13 or 14;

    public static bool LooksIncomplete(string? raw)
    {
        var d = Digits(raw);
        return d.Length is >= MinLength and <= 14 && !IsCompleteBarcode(d);
    }

    public static IReadOnlyList<IncompleteBarcodeMatch> Resolve(
        string? scanned, IReadOnlyList<CatalogSearchCandidate> catalog)
    {
        var s = Digits(scanned);
        // Fewer than eight digits matches too much of the catalogue to be useful, so nothing is
        // returned.
        if (s.Length < MinLength) return [];
        var hits = new List<IncompleteBarcodeMatch>();

        // A 12-digit scan is treated as an EAN-13 missing its last digit: the check digit is
        // computed and appended, then looked up exactly.
        if (s.Length == 12)
            AddExact(hits, catalog, s + Gtin.ComputeCheckDigit(s), "check-digit");

        // A 13-digit scan with a bad check digit keeps its first 12 digits and gets a recomputed
        // check digit, covering a misread final digit.
        if (s.Length == 13 && !Gtin.IsCheckDigitValid(s))
        {
            var body = s[..12];
            AddExact(hits, catalog, body + Gtin.ComputeCheckDigit(body), "check-digit");
        }

        foreach (var item in catalog) foreach (var value in EnumerateBarcodes(item))
        {
            // Products whose barcode status is not usable are never offered, whichever rule would
            // match them.
            if (!IsUsable(item.BarcodeStatus)) continue;
            var code = Digits(value);
            // Catalogue codes shorter than the scan cannot contain it.
            if (code.Length < s.Length) continue;
            if (code.Equals(s, StringComparison.Ordinal)) Add(hits, code, item, "exact");
            else if (code.StartsWith(s, StringComparison.Ordinal)) Add(hits, code, item, "prefix");
            else if (code.EndsWith(s, StringComparison.Ordinal)) Add(hits, code, item, "suffix");
        }

        // The same barcode and variant can be added by several rules; only the first is kept, so
        // check-digit hits added earlier win over later prefix or suffix hits. At most eight
        // results are returned, best reason first, then stronger verification.
        return hits
            .GroupBy(x => x.Barcode + "|" + x.Product.VariantId, StringComparer.Ordinal)
            .Select(g => g.First())
            .OrderBy(x => RankReason(x.Reason))
            .ThenByDescending(x => StatusRank(x.Product.BarcodeStatus))
            .ThenBy(x => x.Barcode, StringComparer.Ordinal)
            .Take(8)
            .ToList();
    }

    /// <summary>
    /// Auto-apply needs at least ten scanned digits and all matches sharing one barcode; several
    /// variants under that barcode still count as one.
    /// </summary>
    public static bool ShouldAutoApply(string? scanned, IReadOnlyList<IncompleteBarcodeMatch> matches)
        => Digits(scanned).Length >= AutoMinLength && matches.Count > 0 &&
            matches.Select(x => x.Barcode).Distinct(StringComparer.Ordinal).ToList() is { Count: 1 };

    private static void AddExact(List<IncompleteBarcodeMatch> hits,
        IReadOnlyList<CatalogSearchCandidate> catalog, string barcode, string reason)
    {
        foreach (var item in catalog)
            if (IsUsable(item.BarcodeStatus) && EnumerateBarcodes(item).Any(x => Digits(x).Equals(barcode, StringComparison.Ordinal)))
                Add(hits, barcode, item, reason);
    }

    private static void Add(List<IncompleteBarcodeMatch> hits, string barcode, CatalogSearchCandidate item, string reason)
        => hits.Add(new IncompleteBarcodeMatch(barcode, item, reason));

    private static IEnumerable<string> EnumerateBarcodes(CatalogSearchCandidate item)
    {
        if (!string.IsNullOrWhiteSpace(item.Barcode)) yield return item.Barcode;
        if (item.AllBarcodes is not null)
            foreach (var value in item.AllBarcodes)
                if (!string.IsNullOrWhiteSpace(value)) yield return value;
    }

    /// <summary>
    /// A null status counts as usable, so items with no status are not excluded.
    /// </summary>
    public static bool IsUsable(CatalogVerificationStatus? status)
        => status is null or CatalogVerificationStatus.VerifiedGs1 or CatalogVerificationStatus.VerifiedOfficial
            or CatalogVerificationStatus.Unverified;

    private static int RankReason(string reason) => reason switch { "exact" => 0, "check-digit" => 1, "prefix" => 2, _ => 3 };

    private static int StatusRank(CatalogVerificationStatus? status) => status switch
    {
        CatalogVerificationStatus.VerifiedGs1 => 3,
        CatalogVerificationStatus.VerifiedOfficial => 2,
        CatalogVerificationStatus.Unverified => 1,
        _ => 0
    };

    /// <summary>
    /// Strips every non-digit, so spaces or dashes in a scan do not stop a match; null or blank
    /// gives an empty string.
    /// </summary>
    public static string Digits(string? raw) => string.IsNullOrWhiteSpace(raw)
        ? string.Empty : new string(raw.Where(char.IsDigit).ToArray());
}
