/*
 * Reads one product page from this source into a SecondaryProduct, or null when no name is found.
 * The brand comes from the JSON-LD or else from the name's first word.
 */
namespace EczaneOtcFiyat.Catalog;

public static class ReceteCatalog
{
    public const string SourceCode = "RECETE";
    public const string SitemapUrl = "https://www.recete.com/xml/sitemap/product.xml";

    public static SecondaryProduct? Parse(string pageContent, string canonicalUrl)
    {
        var name = TrustedBarcodeExtractor.ProductName(pageContent);
        return string.IsNullOrWhiteSpace(name) ? null : new SecondaryProduct(
            SourceCode, name, TrustedBarcodeExtractor.BrandFromJsonLd(pageContent) ?? LeadingBrand(name),
            TrustedBarcodeExtractor.Extract(pageContent), canonicalUrl,
            TurkishCatalogNormalizer.ParsePackage(name).Display, null,
            TrustedBarcodeExtractor.ProductImage(pageContent, canonicalUrl));
    }

    /// <summary>
    /// "Foo Bar 50 ml" yields "Foo"; the caller has already rejected blank names.
    /// </summary>
    private static string? LeadingBrand(string productName) =>
        productName.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
}
