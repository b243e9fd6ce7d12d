/*
 * Editable fields of one catalog variant: names, package details, product texts, a barcode, a
 * product code and an active flag.
 */
namespace EczaneOtcFiyat.Shared.Catalog;

public sealed class CatalogUpdateVariantRequest
{
    public string BrandName { get; set; } = string.Empty;

    public string ProductName { get; set; } = string.Empty;

    public string? DosageForm { get; set; }

    public string? PackageDescription { get; set; }

    public int? UnitCount { get; set; }

    public string? OfficialProductUrl { get; set; }

    public string? Barcode { get; set; }

    /// <summary>
    /// Ingredients arrive as one free-text string, unlike the structured list in the detail DTO.
    /// </summary>
    public string? IngredientsText { get; set; }

    public string? Description { get; set; }

    public string? ManufacturerName { get; set; }

    public string? CompanyName { get; set; }

    public string? UsageText { get; set; }

    public string? WarningsText { get; set; }

    /// <summary>
    /// Defaults to true, so a body that leaves Active out is read as active.
    /// </summary>
    public bool Active { get; set; } = true;

    public string? ProductCode { get; set; }
}
