/*
 * Search result for one catalog variant. The class is not sealed, and CatalogVariantDetailDto
 * extends it with detail fields.
 */
namespace EczaneOtcFiyat.Shared.Catalog;

public class CatalogSearchHitDto
{
    public Guid VariantId { get; init; }

    public Guid FamilyId { get; init; }

    public string Brand { get; init; } = string.Empty;

    public string ProductName { get; init; } = string.Empty;

    public string? DosageForm { get; init; }

    public string? PackageDisplay { get; init; }

    public int? UnitCount { get; init; }

    /// <summary>
    /// A single optional barcode; detail views add the full barcode list.
    /// </summary>
    public string? Barcode { get; init; }

    /// <summary>
    /// Nullable like Barcode, so a hit can carry no barcode status.
    /// </summary>
    public CatalogVerificationStatus? BarcodeStatus { get; init; }

    public CatalogRegulatoryType RegulatoryType { get; init; }

    public string? OfficialProductUrl { get; init; }

    public string? ImageUrl { get; init; }

    public bool HasProductFacts { get; init; }
}
