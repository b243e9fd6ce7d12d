/*
 * The catalogue enums that the DTOs, the Catalog library and the snapshot format share. The
 * snapshot writes them by name (CatalogSnapshotCodec), so the names stay as the callers spell them.
 */
namespace EczaneOtcFiyat.Shared.Catalog;

/// <summary>Barcode kinds by digit count: 8, 12, 13 and 14.</summary>
public enum CatalogBarcodeType
{
    EAN8,
    UPCA,
    EAN13,
    GTIN14
}

public enum CatalogVerificationStatus
{
    Manual,
    AiThenManual,
    Verified,
    CandidateMatched,
    NeedsReview,
    Derived,
    Conflict,
    Rejected
}

public enum CatalogIngredientBasis
{
    Unknown
}

public enum CatalogRegulatoryType
{
    Unknown
}

public enum CatalogSourceType
{
    ManufacturerOfficialWebsite,
    Distributor,
    Wholesaler,
    SecondarySearchSource,
    UnalBarcodeXlsx
}

public enum CatalogSourceStatus
{
    Active,
    Review,
    Manual
}

public enum CatalogReviewType
{
    UserReport,
    BarcodeConflict,
    MissingBarcode,
    AmbiguousMatch,
    MissingPackage,
    PossibleDuplicate,
    Unpublished
}

public enum CatalogReviewStatus
{
}

/// <summary>
/// The desktop's issue dialog names three kinds differently; they are aliases of the server's.
/// </summary>
public enum CatalogIssueKind
{
    Other,
    WrongBarcode,
    NoSearchResult,
    WrongProduct,
    MissingFromCatalog,
    General = Other,
    WrongProductInfo = WrongProduct,
    MissingProduct = MissingFromCatalog
}
