/*
 * Search hits together with a Total that is set on its own and is not derived from Items.
 */
namespace EczaneOtcFiyat.Shared.Catalog;

public sealed class CatalogVariantListDto
{
    public IReadOnlyList<CatalogSearchHitDto> Items { get; init; } = Array.Empty<CatalogSearchHitDto>();

    public int Total { get; init; }
}
