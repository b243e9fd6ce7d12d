namespace EczaneOtcFiyat.Catalog;

/// <summary>
/// The catalogue copy of one product page: written by CatalogFactsCopyWriter, and read back by it
/// as hints. Manufacturer and company follow the order of the catalogue DTOs.
/// </summary>
public sealed record CatalogPageFacts(
    string? Description,
    string? ManufacturerName,
    string? CompanyName,
    string? UsageText,
    string? WarningsText,
    string? ProductCode,
    string? Category,
    IReadOnlyList<ExtractedIngredient> Ingredients);
