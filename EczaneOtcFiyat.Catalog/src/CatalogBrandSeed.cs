/*
 * Holds a brand's display name and slug as an immutable record.
 */
namespace EczaneOtcFiyat.Catalog;

public sealed record CatalogBrandSeed(string Name, string Slug);
