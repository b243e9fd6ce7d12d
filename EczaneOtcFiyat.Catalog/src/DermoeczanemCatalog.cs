/*
 * Turns one product page from this source into a SecondaryProduct, or null when no product name
 * can be read. The package text is parsed from the name.
 */
namespace EczaneOtcFiyat.Catalog;

public static class DermoeczanemCatalog
{
    public const string SourceCode = "DERMOECZANEM";
    public const string SitemapUrl = "https://www.dermoeczanem.com/xml/sitemap/product.xml";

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
    /// Splits at the first space at most, so "Foo Bar 50 ml" yields "Foo". This serves as the brand
    /// when the JSON-LD gives none.
    /// </summary>
    private static string? LeadingBrand(string productName) =>
        productName.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
}
