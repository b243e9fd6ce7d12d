/*
 * Defines immutable records for a product parsed from a secondary source and for one sitemap
 * entry.
 */
namespace EczaneOtcFiyat.Catalog;

public sealed record SecondaryProduct(
    string SourceCode,
    string ProductName,
    string? Brand,
    string? Barcode,
    string CanonicalUrl,
    string? PackageDescription,
    string? ProductCode = null,
    string? ImageUrl = null);

public sealed record SitemapUrl(string Loc, string? LastModified);
