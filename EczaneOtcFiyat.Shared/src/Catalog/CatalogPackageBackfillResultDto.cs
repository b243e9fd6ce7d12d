/*
 * Counts from a package backfill run: rows scanned, updated and unchanged, plus a summary message.
 */
namespace EczaneOtcFiyat.Shared.Catalog;

public sealed class CatalogPackageBackfillResultDto
{
    public int Scanned { get; init; }

    public int Updated { get; init; }

    public int Unchanged { get; init; }

    public string Message { get; init; } = string.Empty;
}
