/*
 * Describes one barcode attached to a catalog entry, along with how far it has been checked and
 * trusted.
 */
namespace EczaneOtcFiyat.Shared.Catalog;

public sealed class CatalogBarcodeDto
{
    public Guid Id { get; init; }

    public string Barcode { get; init; } = string.Empty;

    public CatalogBarcodeType BarcodeType { get; init; }

    public bool CheckDigitValid { get; init; }

    public bool IsPrimary { get; init; }

    public CatalogVerificationStatus VerificationStatus { get; init; }

    /// <summary>
    /// Decimal score stored beside VerificationStatus; no range is enforced here.
    /// </summary>
    public decimal ConfidenceScore { get; init; }
}
