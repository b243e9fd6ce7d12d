/*
 * Full view of one variant. It inherits every search-hit field and adds package, product-text and
 * status fields plus barcode and ingredient lists.
 */
namespace EczaneOtcFiyat.Shared.Catalog;

public sealed class CatalogVariantDetailDto : CatalogSearchHitDto
{
    public string? Concentration { get; init; }

    public string? NetQuantity { get; init; }

    public string? NetUnit { get; init; }

    public string? ServingSize { get; init; }

    public int? ServingsPerContainer { get; init; }

    public string? ProductCode { get; init; }

    public string? Description { get; init; }

    public string? ManufacturerName { get; init; }

    public string? CompanyName { get; init; }

    public string? UsageText { get; init; }

    public string? WarningsText { get; init; }

    public bool Active { get; init; }

    /// <summary>
    /// A list of full barcode records with status and score, separate from the inherited single
    /// Barcode string.
    /// </summary>
    public IReadOnlyList<CatalogBarcodeDto> Barcodes { get; init; } = Array.Empty<CatalogBarcodeDto>();

    public IReadOnlyList<CatalogIngredientDto> Ingredients { get; init; } = Array.Empty<CatalogIngredientDto>();
}
