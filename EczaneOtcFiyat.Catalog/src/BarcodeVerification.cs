/*
 * Grades a set of barcode evidence signals into a verification status, which Confidence then turns
 * into a fixed score. Resolve checks in a fixed order: no evidence, then GTIN or variant
 * disagreement, then the known brand-prefix rule, then the spreadsheet source, then the check
 * digit alone. Variant keys built by VariantKey are the strings that Resolve and VariantsMatch
 * compare ordinally.
 */
using EczaneOtcFiyat.PriceCollectors;
using EczaneOtcFiyat.Shared.Catalog;

namespace EczaneOtcFiyat.Catalog;

public sealed record BarcodeEvidenceSignal(
    CatalogSourceType SourceType,
    string SourceCode,
    string Gtin14,
    string BrandNormalized,
    string VariantKey);

public static class BarcodeVerification
{
    public static CatalogVerificationStatus Resolve(
        IReadOnlyList<BarcodeEvidenceSignal> evidence,
        bool checkDigitValid)
    {
        // With no evidence the result is Manual, even when the check digit is valid.
        if (evidence.Count == 0)
            return CatalogVerificationStatus.Manual;

        // Any disagreement between signals returns Conflict before the check digit is considered,
        // so a conflict outranks every verification rule.
        if (evidence.Select(x => x.Gtin14).Distinct(StringComparer.Ordinal).Count() > 1)
            return CatalogVerificationStatus.Conflict;

        if (evidence.Select(x => x.VariantKey).Distinct(StringComparer.Ordinal).Count() > 1)
            return CatalogVerificationStatus.Conflict;

        // The brand-prefix rule counts only with a valid check digit, and one matching signal is
        // enough.
        if (checkDigitValid && evidence.Any(IsTrustedOfficialBrandBarcode))
            return CatalogVerificationStatus.Verified;

        if (evidence.Any(static x => x.SourceType == CatalogSourceType.UnalBarcodeXlsx) && checkDigitValid)
            return CatalogVerificationStatus.Verified;

        // Left over, a valid check digit gives AiThenManual and an invalid one gives Manual.
        return checkDigitValid
            ? CatalogVerificationStatus.AiThenManual
            : CatalogVerificationStatus.Manual;
    }

    public static decimal Confidence(CatalogVerificationStatus status) => status switch
    {
        CatalogVerificationStatus.Verified => 1.00m,
        CatalogVerificationStatus.AiThenManual => 0.85m,
        CatalogVerificationStatus.Manual => 0.40m,
        CatalogVerificationStatus.Conflict => 0.10m,
        CatalogVerificationStatus.Rejected => 0m,
        _ => 0m
    };

    /// <summary>
    /// Only form and concentration are normalized here, so brand and family must arrive already
    /// normalized. A null unitCount leaves an empty segment: brand "a", family "b", form "f", null,
    /// concentration "c" gives "a|b|f||c".
    /// </summary>
    public static string VariantKey(
        string brandNormalized,
        string familyNormalized,
        string form,
        int? unitCount,
        string concentration) =>
        string.Join('|',
            brandNormalized,
            familyNormalized,
            TurkishCatalogNormalizer.Normalize(form),
            unitCount?.ToString() ?? string.Empty,
            TurkishCatalogNormalizer.Normalize(concentration));

    public static bool VariantsMatch(string leftKey, string rightKey) =>
        string.Equals(leftKey, rightKey, StringComparison.Ordinal);

    private static bool IsTrustedOfficialBrandBarcode(BarcodeEvidenceSignal evidence)
    {
        // Both tests are ordinal substring matches, so the GTIN may hold the digits anywhere, not
        // only at the start.
        if (evidence.BrandNormalized.Contains("venatura", StringComparison.Ordinal) &&
            evidence.Gtin14.Contains("86832299", StringComparison.Ordinal))
        {
            return true;
        }

        if ((evidence.BrandNormalized.Contains("imuneks", StringComparison.Ordinal) ||
             evidence.BrandNormalized.Contains("imuneks farma", StringComparison.Ordinal)) &&
            evidence.Gtin14.Contains(ImuneksOfficialCatalog.BarcodePrefix, StringComparison.Ordinal))
        {
            return true;
        }

        return false;
    }
}

public static class CatalogAccessRules
{
    public static bool CanSearch(bool authenticated, bool canUseApp) =>
        authenticated && canUseApp;
}
