/*
 * Reads one product page from this source into a SecondaryProduct, or null when the page has no
 * product name. A brand missing from the JSON-LD falls back to the name's first word, and the
 * package text comes from parsing the name.
 */
namespace EczaneOtcFiyat.Catalog;

public static class EczasepetiCatalog
{
    public const string SourceCode = "ECZASEPETI";
    public const string SitemapIndexUrl = "https://www.eczasepeti.com/sitemap.xml";
    /// <summary>
    /// A case-insensitive substring test, so ".../SITEMAP/PRODUCTS/1.xml" also matches.
    /// </summary>
    public static bool IsProductSitemap(string url) => url.Contains("/sitemap/products/", StringComparison.OrdinalIgnoreCase);

    public static SecondaryProduct? Parse(string pageContent, string canonicalUrl)
    {
        var name = TrustedBarcodeExtractor.ProductName(pageContent);
        return string.IsNullOrWhiteSpace(name) ? null : new SecondaryProduct(
            SourceCode, name, TrustedBarcodeExtractor.BrandFromJsonLd(pageContent) ?? LeadingBrand(name),
            TrustedBarcodeExtractor.Extract(pageContent), canonicalUrl,
            TurkishCatalogNormalizer.ParsePackage(name).Display, null,
            TrustedBarcodeExtractor.ProductImage(pageContent, canonicalUrl));
    }

    private static string? LeadingBrand(string productName) =>
        productName.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
}
