using EczaneOtcFiyat.Shared.Catalog;

namespace EczaneOtcFiyat.Catalog;

public static class CatalogSearchCoordinator
{
    public static bool ShouldQueryDepots(SearchIntent intent) => intent.Kind == SearchInputKind.Barcode;
    /// <summary>
    /// Text that looks like a barcode is sent to neither depots nor catalog, since its kind is
    /// Text (Name) rather than Barcode (Gs1Barcode).
    /// </summary>
    public static bool ShouldQueryCatalog(SearchIntent intent) =>
        intent.Kind == SearchInputKind.Text && !SearchIntent.LooksLikeBarcodeInput(intent.Raw);
    /// <summary>
    /// A null status also allows a scan; only a Conflict or Rejected barcode blocks one.
    /// </summary>
    public static bool CanStartLiveScan(CatalogVerificationStatus? status) =>
        status is not (CatalogVerificationStatus.Conflict or CatalogVerificationStatus.Rejected);
    /// <summary>
    /// Images show only when the license status is exactly Permitted.
    /// </summary>
    public static bool CanShowImage(CatalogAssetLicenseStatus status) => status == CatalogAssetLicenseStatus.Permitted;
}
