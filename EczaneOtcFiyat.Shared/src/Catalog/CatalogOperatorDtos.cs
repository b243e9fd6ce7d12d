/*
 * Data shapes for catalog operator screens and catalog distribution. The dashboard combines counts
 * with snapshot facts and per-source crawl status. A snapshot is sent as a version with flat
 * items, and its metadata travels separately. Review items, issue reports and manual edits link to
 * catalog records only by Guid ids. The two Label helpers turn enum values into Turkish display
 * text.
 */
namespace EczaneOtcFiyat.Shared.Catalog;

/// <summary>
/// Summary counts for the operator dashboard, together with the latest snapshot facts and the
/// status of each source.
/// </summary>
public sealed class CatalogDashboardDto
{
    public int FamilyCount { get; init; }

    public int VariantCount { get; init; }

    public int VerifiedBarcodeCount { get; init; }

    public int CandidateBarcodeCount { get; init; }

    public int MissingBarcodeCount { get; init; }

    public int ConflictCount { get; init; }

    public int UserReportCount { get; init; }

    /// <summary>
    /// Nullable together with SnapshotPublishedAt, so a dashboard can be built without any snapshot
    /// version or publish time.
    /// </summary>
    public long? SnapshotVersion { get; init; }

    public DateTimeOffset? SnapshotPublishedAt { get; init; }

    public int SnapshotItemCount { get; init; }

    public long SnapshotByteSize { get; init; }

    public IReadOnlyList<CatalogSourceStatusDto> Sources { get; init; } = Array.Empty<CatalogSourceStatusDto>();
}

public sealed class CatalogSnapshotMetaDto
{
    /// <summary>
    /// Identifies a published snapshot; CatalogSnapshotDto carries the same Version next to the
    /// items themselves.
    /// </summary>
    public long Version { get; init; }

    public int ItemCount { get; init; }

    public long ByteSize { get; init; }

    /// <summary>
    /// SHA-256 digest held as a string; it is empty until set.
    /// </summary>
    public string Sha256 { get; init; } = string.Empty;

    public DateTimeOffset PublishedAt { get; init; }
}

public sealed class CatalogSnapshotDto
{
    public long Version { get; init; }

    public DateTimeOffset PublishedAt { get; init; }

    public IReadOnlyList<CatalogSnapshotItemDto> Items { get; init; } = Array.Empty<CatalogSnapshotItemDto>();
}

/// <summary>
/// Flat, self-contained snapshot row that repeats the brand and family data for each variant.
/// </summary>
public sealed class CatalogSnapshotItemDto
{
    public Guid VariantId { get; init; }

    public Guid FamilyId { get; init; }

    public string Brand { get; init; } = string.Empty;

    public string ProductName { get; init; } = string.Empty;

    public string? DosageForm { get; init; }

    public string? PackageDisplay { get; init; }

    public int? UnitCount { get; init; }

    /// <summary>
    /// Barcodes lists every code for the variant, while Barcode holds a single nullable one; both
    /// can be filled at once.
    /// </summary>
    public IReadOnlyList<string> Barcodes { get; init; } = Array.Empty<string>();

    public string? Barcode { get; init; }

    public CatalogVerificationStatus? BarcodeStatus { get; init; }

    /// <summary>
    /// Normalized copies are stored next to the display strings, so the item carries both forms;
    /// all three default to empty.
    /// </summary>
    public string BrandNormalized { get; init; } = string.Empty;

    public string NameNormalized { get; init; } = string.Empty;

    public string FamilyNormalized { get; init; } = string.Empty;

    public CatalogRegulatoryType RegulatoryType { get; init; }

    public string? OfficialProductUrl { get; init; }

    public string? ImageUrl { get; init; }

    public bool HasProductFacts { get; init; }
}

public sealed class CatalogSnapshotPublishResultDto
{
    public CatalogSnapshotMetaDto? Meta { get; init; }

    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// Crawl state of one catalog source: whether crawling is enabled, the interval, and the time and
/// counts of the last start, success and error.
/// </summary>
public sealed class CatalogSourceStatusDto
{
    public Guid Id { get; init; }

    public string Code { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string? BaseUrl { get; init; }

    public CatalogSourceType SourceType { get; init; }

    public CatalogSourceStatus Status { get; init; }

    public bool CrawlEnabled { get; init; }

    public TimeSpan CrawlInterval { get; init; }

    public DateTimeOffset? LastStartedAt { get; init; }

    public DateTimeOffset? LastSuccessAt { get; init; }

    public DateTimeOffset? LastErrorAt { get; init; }

    public string? LastError { get; init; }

    /// <summary>
    /// Counts from the most recent run. They are plain ints that default to 0, not running totals
    /// kept by this type.
    /// </summary>
    public int LastFoundCount { get; init; }

    public int LastUpdatedCount { get; init; }

    public int LastErrorCount { get; init; }
}

/// <summary>
/// Work item for operator review. Every link to a variant, family, barcode or source is an optional
/// id, so one item can point at any mix of them.
/// </summary>
public sealed class CatalogReviewItemDto
{
    public Guid Id { get; init; }

    public CatalogReviewType Type { get; init; }

    public CatalogReviewStatus Status { get; init; }

    public string Summary { get; init; } = string.Empty;

    public string? Details { get; init; }

    public Guid? VariantId { get; init; }

    public Guid? FamilyId { get; init; }

    public Guid? BarcodeId { get; init; }

    public Guid? SourceId { get; init; }

    public string? SourceUrl { get; init; }

    public DateTimeOffset CreatedAt { get; init; }
}

public sealed class CatalogIssueReportRequest
{
    /// <summary>
    /// Defaults to Other, so a report that omits Kind is labelled "Diğer" by CatalogIssueKindText.
    /// </summary>
    public CatalogIssueKind Kind { get; set; } = CatalogIssueKind.Other;

    public string? Query { get; set; }

    public string? Barcode { get; set; }

    public string? ProductName { get; set; }

    public Guid? VariantId { get; set; }

    public string? Note { get; set; }
}

public static class CatalogIssueKindText
{
    /// <summary>
    /// Maps an issue kind to its Turkish label. Any kind not listed, including Other, falls through
    /// to "Diğer"; for example, NoSearchResult gives "Arama sonucu çıkmıyor".
    /// </summary>
    public static string Label(CatalogIssueKind kind) => kind switch
    {
        CatalogIssueKind.WrongBarcode => "Barkod yanlış",
        CatalogIssueKind.NoSearchResult => "Arama sonucu çıkmıyor",
        CatalogIssueKind.WrongProduct => "Ürün yanlış",
        CatalogIssueKind.MissingFromCatalog => "Katalogda yok",
        _ => "Diğer"
    };
}

// Operatörün elle ürün eklemesi.
public sealed class CatalogManualProductRequest
{
    public string BrandName { get; set; } = string.Empty;

    public string ProductName { get; set; } = string.Empty;

    // Ambalaj Biçimi — örn. "Film Tablet".
    public string? DosageForm { get; set; }

    // Ambalaj Bilgisi — örn. "8 Film Tablet".
    public string? PackageDescription { get; set; }

    /// <summary>
    /// Optional count alongside the free-text package description.
    /// </summary>
    public int? UnitCount { get; set; }

    public string? Barcode { get; set; }

    /// <summary>
    /// Defaults to Unknown when the operator does not pick a type.
    /// </summary>
    public CatalogRegulatoryType RegulatoryType { get; set; } = CatalogRegulatoryType.Unknown;

    /// <summary>
    /// Optional source code; it is text here, not a source id.
    /// </summary>
    public string? SourceCode { get; set; }
}

public static class CatalogReviewTypeText
{
    /// <summary>
    /// Maps a review type to its Turkish label. Unlike the issue-kind mapper, unlisted values fall
    /// back to the enum name; an undefined numeric value prints as its number.
    /// </summary>
    public static string Label(CatalogReviewType type) => type switch
    {
        CatalogReviewType.UserReport => "Kullanıcı bildirimi",
        CatalogReviewType.BarcodeConflict => "Barkod çakışması",
        CatalogReviewType.MissingBarcode => "Eksik barkod",
        CatalogReviewType.AmbiguousMatch => "Belirsiz eşleşme",
        CatalogReviewType.MissingPackage => "Eksik ambalaj",
        CatalogReviewType.PossibleDuplicate => "Olası kopya",
        CatalogReviewType.Unpublished => "Yayından kalkmış",
        _ => type.ToString()
    };
}

/// <summary>
/// Two ids naming the merge target and source. Both default to Guid.Empty, so unset values arrive
/// as empty ids.
/// </summary>
public sealed class CatalogMergeRequest
{
    public Guid TargetId { get; set; }

    public Guid SourceId { get; set; }
}

/// <summary>
/// Names the variant to move and the name for a new family; the name defaults to empty.
/// </summary>
public sealed class CatalogSplitRequest
{
    public Guid VariantId { get; set; }

    public string NewFamilyName { get; set; } = string.Empty;
}

/// <summary>
/// Decision bodies carry only an optional note; the decision itself is not part of this object.
/// </summary>
public sealed class CatalogReviewDecisionRequest
{
    public string? Note { get; set; }
}

/// <summary>
/// Single flag for switching a catalog record on or off.
/// </summary>
public sealed class CatalogSetActiveRequest
{
    public bool Active { get; set; }
}
