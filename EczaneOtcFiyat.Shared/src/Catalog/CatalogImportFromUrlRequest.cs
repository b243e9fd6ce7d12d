/*
 * Request to import a catalog product from a web page URL under a given brand name.
 */
namespace EczaneOtcFiyat.Shared.Catalog;

public sealed class CatalogImportFromUrlRequest
{
    public string Url { get; set; } = string.Empty;

    public string BrandName { get; set; } = string.Empty;
}
