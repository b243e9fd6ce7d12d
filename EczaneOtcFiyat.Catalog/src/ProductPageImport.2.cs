using EczaneOtcFiyat.PriceCollectors;

namespace EczaneOtcFiyat.Catalog;

public sealed record ImportedProductPage(string SourceCode, string ProductName, string Brand, string? Barcode,
    string CanonicalUrl, string PackageDescription, IReadOnlyList<ExtractedIngredient> Ingredients, string? ImageUrl = null);

public static class ProductPageImport
{
    public static string? DetectSourceCode(string url)
    {
        // Only absolute http or https URLs can map to a known source; anything else gives null.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return null;
        // The host is lower-cased and stripped of leading dots so the exact host comparisons below
        // match.
        var host = uri.Host.Trim().TrimStart('.').ToLowerInvariant();
        if (DermokozmetikaCatalog.IsDermokozmetikaHost(host)) return nameof(SecondaryPriceSource.DERMOKOZMETIKA);
        if (host is "dermoeczanem.com" or "www.dermoeczanem.com") return nameof(SecondaryPriceSource.DERMOECZANEM);
        if (host is "eczasepeti.com" or "www.eczasepeti.com") return nameof(SecondaryPriceSource.ECZASEPETI);
        if (host is "recete.com" or "www.recete.com") return nameof(SecondaryPriceSource.RECETE);
        if (VenaturaOfficialCatalog.IsVenaturaHost(host)) return nameof(SecondaryPriceSource.VENATURA_OFFICIAL);
        if (SolgarOfficialCatalog.IsSolgarPublicHost(host) || SolgarOfficialCatalog.IsSolgarFamilyHost(host))
            return nameof(SecondaryPriceSource.SOLGAR_OFFICIAL);
        if (ImuneksOfficialCatalog.IsImuneksHost(host)) return nameof(SecondaryPriceSource.IMUNEKS_OFFICIAL);
        return null;
    }

    /// <summary>
    /// Returns null only when neither the source parser nor the page markup gives a product name.
    /// </summary>
    public static ImportedProductPage? Parse(string html, string url, string? brandHint)
    {
        var sourceCode = DetectSourceCode(url);
        // Unknown hosts skip the source parser and rely on generic extraction from the HTML; the
        // result is labelled "MANUAL".
        var product = sourceCode is null ? null : SecondaryParserRegistry.Parse(sourceCode, html, url);
        var productName = FirstNonEmpty(product?.ProductName, TrustedBarcodeExtractor.ProductName(html));
        if (string.IsNullOrWhiteSpace(productName)) return null;
        // A caller-supplied brand hint takes priority over the parsed brand.
        var brand = FirstNonEmpty(brandHint, product?.Brand, TrustedBarcodeExtractor.BrandFromJsonLd(html));
        var barcode = FirstNonEmpty(product?.Barcode, TrustedBarcodeExtractor.Extract(html));
        // When no parser supplied a package description, it is derived from the product name.
        var packageDescription = product?.PackageDescription ?? TurkishCatalogNormalizer.ParsePackage(productName).Display;
        var canonicalUrl = product?.CanonicalUrl ?? url;
        // The image is resolved against the canonical URL, which falls back to the requested URL.
        var imageUrl = FirstNonEmpty(product?.ImageUrl, TrustedBarcodeExtractor.ProductImage(html, canonicalUrl));
        return new ImportedProductPage(sourceCode ?? "MANUAL", productName.Trim(), brand,
            barcode, canonicalUrl, packageDescription, CatalogIngredientExtractor.Extract(html), imageUrl);
    }

    /// <summary>
    /// Returns the first value that is not blank, trimmed; null if all are blank.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        return null;
    }
}
