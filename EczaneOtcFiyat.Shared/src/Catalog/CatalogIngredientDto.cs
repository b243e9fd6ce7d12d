namespace EczaneOtcFiyat.Shared.Catalog;

/// <summary>
/// One ingredient line. Amount and unit are kept as text, and the raw source text is optional
/// beside the name.
/// </summary>
public sealed class CatalogIngredientDto
{
    public string RawName { get; init; } = string.Empty;

    public string? Amount { get; init; }

    public string? Unit { get; init; }

    public CatalogIngredientBasis Basis { get; init; }

    public string? RawText { get; init; }
}
