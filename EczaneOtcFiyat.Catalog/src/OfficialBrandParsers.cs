/*
 * Parses pages from three brand sites, plus a generic fallback, into SecondaryProduct values, with
 * a fixed brand wherever the site is known. Each brand parser tries a site-specific reader first
 * and then falls back to the generic extractors for name, barcode and image. Solgar and Imuneks
 * pages can yield several products, and their Parse returns only the first. A page is dropped
 * whenever no name can be read.
 */
using EczaneOtcFiyat.PriceCollectors;

namespace EczaneOtcFiyat.Catalog;

public static class VenaturaOfficialParser
{
    public const string SourceCode = "VENATURA_OFFICIAL";

    public static SecondaryProduct? Parse(string pageContent, string canonicalUrl)
    {
        // Name and barcode are filled independently when null, so a result can pair a catalog name
        // with an extracted barcode.
        var (name, barcode) = VenaturaOfficialCatalog.ReadCatalogIdentity(pageContent);
        name ??= TrustedBarcodeExtractor.ProductName(pageContent);
        barcode ??= TrustedBarcodeExtractor.Extract(pageContent);
        if (string.IsNullOrWhiteSpace(name)) return null;
        // The public URL, when it can be derived, is stored instead of the given one and is also
        // the base for resolving the image.
        var publicUrl = VenaturaOfficialCatalog.ToPublicProductUrl(canonicalUrl) ?? canonicalUrl;
        return new SecondaryProduct(SourceCode, name, "VeNatura", barcode, publicUrl,
            TurkishCatalogNormalizer.ParsePackage(name).Display, null,
            TrustedBarcodeExtractor.ProductImage(pageContent, publicUrl));
    }
}

public static class SolgarOfficialParser
{
    public const string SourceCode = "SOLGAR_OFFICIAL";

    public static IReadOnlyList<SecondaryProduct> ParseMany(string pageContent, string canonicalUrl)
    {
        var hits = SolgarOfficialCatalog.ParseSearchHits(pageContent);
        // Search hits carry no barcode, so each hit gets a null barcode and its code as
        // ProductCode. The product URL is built twice: once for the record and once as the image
        // base.
        if (hits.Count > 0)
            return hits.Select(hit => new SecondaryProduct(
                SourceCode, hit.Name, "Solgar", null,
                SolgarOfficialCatalog.BuildPublicProductUrl(hit.GoUrl, hit.Code),
                TurkishCatalogNormalizer.ParsePackage(hit.Name).Display, hit.Code,
                TrustedBarcodeExtractor.ProductImage(pageContent,
                    SolgarOfficialCatalog.BuildPublicProductUrl(hit.GoUrl, hit.Code)))).ToList();
        // Without search hits the page is read as a single product page, giving one product or an
        // empty list.
        return ParseHtml(pageContent, canonicalUrl) is { } product ? [product] : [];
    }

    public static SecondaryProduct? Parse(string pageContent, string canonicalUrl) =>
        ParseMany(pageContent, canonicalUrl).FirstOrDefault();

    private static SecondaryProduct? ParseHtml(string pageContent, string canonicalUrl)
    {
        var (name, barcode) = SolgarOfficialCatalog.ReadCatalogIdentity(pageContent);
        name ??= TrustedBarcodeExtractor.ProductName(pageContent);
        barcode ??= TrustedBarcodeExtractor.Extract(pageContent);
        if (string.IsNullOrWhiteSpace(name)) return null;
        var publicUrl = SolgarOfficialCatalog.ToPublicProductUrl(canonicalUrl) ?? canonicalUrl;
        return new SecondaryProduct(
            SourceCode, name, "Solgar", barcode, publicUrl,
            TurkishCatalogNormalizer.ParsePackage(name).Display, null,
            TrustedBarcodeExtractor.ProductImage(pageContent, publicUrl));
    }
}

public static class ImuneksOfficialParser
{
    public const string SourceCode = "IMUNEKS_OFFICIAL";

    public static IReadOnlyList<SecondaryProduct> ParseMany(string pageContent, string canonicalUrl)
    {
        var publicUrl = ImuneksOfficialCatalog.ToPublicProductUrl(canonicalUrl) ?? canonicalUrl;
        var tableRows = ImuneksOfficialCatalog.ReadCatalogProducts(pageContent);
        // All table rows share the page's URL and one image. A row's own package text wins over
        // the one parsed from its name.
        if (tableRows.Count > 0)
        {
            var image = TrustedBarcodeExtractor.ProductImage(pageContent, publicUrl);
            return tableRows.Select(item => new SecondaryProduct(
                SourceCode, item.Name, "Imuneks Farma", item.Barcode, publicUrl,
                item.Package ?? TurkishCatalogNormalizer.ParsePackage(item.Name).Display, null, image)).ToList();
        }
        var name = TrustedBarcodeExtractor.ProductName(pageContent);
        var barcode = TrustedBarcodeExtractor.Extract(pageContent);
        return string.IsNullOrWhiteSpace(name) ? [] :
        [new SecondaryProduct(SourceCode, name, "Imuneks Farma", barcode, publicUrl,
            TurkishCatalogNormalizer.ParsePackage(name).Display, null,
            TrustedBarcodeExtractor.ProductImage(pageContent, publicUrl)),];
    }

    public static SecondaryProduct? Parse(string pageContent, string canonicalUrl) =>
        ParseMany(pageContent, canonicalUrl).FirstOrDefault();
}

public static class GenericSecondaryParser
{
    /// <summary>
    /// Same steps as the per-site parsers, except that the source code comes in as an argument and
    /// is stored unchanged.
    /// </summary>
    public static SecondaryProduct? Parse(string sourceCode, string pageContent, string canonicalUrl)
    {
        var name = TrustedBarcodeExtractor.ProductName(pageContent);
        return string.IsNullOrWhiteSpace(name) ? null : new SecondaryProduct(
            sourceCode, name, TrustedBarcodeExtractor.BrandFromJsonLd(pageContent) ?? LeadingBrand(name),
            TrustedBarcodeExtractor.Extract(pageContent), canonicalUrl,
            TurkishCatalogNormalizer.ParsePackage(name).Display, null,
            TrustedBarcodeExtractor.ProductImage(pageContent, canonicalUrl));
    }

    private static string? LeadingBrand(string productName) =>
        productName.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
}
