/*
 * Builds a SecondaryProduct from a page of this source. It prefers the identity read by
 * DermokozmetikaCatalog.ParseIdentity and falls back, field by field, to the generic page
 * extractors. It returns null when neither path yields a name.
 */
using EczaneOtcFiyat.PriceCollectors;

namespace EczaneOtcFiyat.Catalog;

public static class DermokozmetikaSecondaryParser
{
    public const string SourceCode = "DERMOKOZMETIKA";
    public const string SitemapUrl = "https://www.dermokozmetika.com.tr/xml/sitemap/product.xml";

    public static SecondaryProduct? Parse(string pageContent, string canonicalUrl)
    {
        var identity = DermokozmetikaCatalog.ParseIdentity(pageContent, canonicalUrl);
        var barcode = identity?.Barcode ?? TrustedBarcodeExtractor.Extract(pageContent);
        var name = identity?.ProductName ?? TrustedBarcodeExtractor.ProductName(pageContent);
        if (string.IsNullOrWhiteSpace(name)) return null;
        // The parsed canonical URL, when present, replaces the given one both in the record and as
        // the base for resolving the image.
        var url = identity?.CanonicalUrl ?? canonicalUrl;
        return new SecondaryProduct(
            SourceCode, name, identity?.Brand ?? TrustedBarcodeExtractor.BrandFromJsonLd(pageContent),
            barcode, url, identity?.Size, identity?.ProductCode,
            TrustedBarcodeExtractor.ProductImage(pageContent, url));
    }
}
