/*
 * Carries one product variant into ranking: display fields that are copied into the search hit,
 * pre-normalized brand, name and family strings used for matching, and optional extra barcodes
 * checked alongside Barcode.
 */
using EczaneOtcFiyat.Shared.Catalog;

namespace EczaneOtcFiyat.Catalog;

public sealed record CatalogSearchCandidate(
    Guid VariantId,
    Guid FamilyId,
    string Brand,
    string ProductName,
    string? DosageForm,
    string? PackageDisplay,
    int? UnitCount,
    string? Barcode,
    CatalogVerificationStatus? BarcodeStatus,
    CatalogRegulatoryType RegulatoryType,
    string? OfficialProductUrl,
    string? ImageUrl,
    string BrandNormalized,
    string NameNormalized,
    string FamilyNormalized,
    bool HasProductFacts = false,
    IReadOnlyList<string>? AllBarcodes = null);
