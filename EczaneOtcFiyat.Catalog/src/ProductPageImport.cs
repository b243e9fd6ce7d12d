/*
 * Turns a fetched product web page into an ImportedProductPage. The URL host selects a source
 * code, and for known sources a site-specific parser runs first. Each field falls back to generic
 * page extractors when that parser leaves it empty, and a page with no product name gives null.
 */
using EczaneOtcFiyat.PriceCollectors;

namespace EczaneOtcFiyat.Catalog;

public sealed record ImportedProductPage(
    string SourceCode,
    string ProductName,
    string? Brand,
    string? Barcode,
    string CanonicalUrl,
    string? PackageDescription,
    IReadOnlyList<ExtractedIngredient> Ingredients,
    string? ImageUrl = null);

public static class ProductPageImport
{
    public static string? DetectSourceCode(string url)
    {
        // Only absolute http or https URLs are recognised, with the host lowercased and leading
        // dots removed, and null means no supported site.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != "http" && uri.Scheme != "https")) return null;
        var host = uri.Host.Trim().TrimStart('.').ToLowerInvariant();
        if (DermokozmetikaCatalog.IsDermokozmetikaHost(host)) return "DERMOKOZMETIKA";
        if (host is "dermoeczanem.com" or "www.dermoeczanem.com") return "DERMOECZANEM";
        if (host is "eczasepeti.com" or "www.eczasepeti.com") return "ECZASEPETI";
        if (host is "recete.com" or "www.recete.com") return "RECETE";
        if (VenaturaOfficialCatalog.IsVenaturaHost(host)) return "VENATURA_OFFICIAL";
        if (SolgarOfficialCatalog.IsSolgarPublicHost(host) || SolgarOfficialCatalog.IsSolgarFamilyHost(host))
            return "SOLGAR_OFFICIAL";
        if (ImuneksOfficialCatalog.IsImuneksHost(host)) return "IMUNEKS_OFFICIAL";
        return null;
    }

    public static ImportedProductPage? Parse(string html, string url, string? brandHint)
    {
        var source = DetectSourceCode(url);
        var secondary = source is null ? null : SecondaryParserRegistry.Parse(source, html, url);
        var productName = FirstNonEmpty(secondary?.ProductName, TrustedBarcodeExtractor.ProductName(html));
        if (string.IsNullOrWhiteSpace(productName)) return null;

        // A brand hint from the caller takes priority over any brand read from the page.
        var brand = FirstNonEmpty(brandHint, secondary?.Brand, TrustedBarcodeExtractor.BrandFromJsonLd(html));
        var barcode = FirstNonEmpty(secondary?.Barcode, TrustedBarcodeExtractor.Extract(html));
        // Package and canonical URL fall back only when the parser value is null, not when it is
        // blank. Otherwise the package is parsed from the product name.
        var package = secondary?.PackageDescription
                      ?? TurkishCatalogNormalizer.ParsePackage(productName).Display;
        var canonical = secondary?.CanonicalUrl ?? url;
        // The image extractor receives the canonical URL, not the URL that was passed in.
        var image = FirstNonEmpty(secondary?.ImageUrl, TrustedBarcodeExtractor.ProductImage(html, canonical));

        return new ImportedProductPage(
            source ?? "MANUAL",
            productName.Trim(),
            brand,
            barcode,
            canonical,
            package,
            CatalogIngredientExtractor.Extract(html),
            image);
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or null when every value is
    /// blank.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim();
}
