/*
 * Carries brand filter settings: a read response listing filter items, and an update request made
 * of per-source on/off toggles.
 */
namespace EczaneOtcFiyat.Shared.AppConfig;

public sealed class BrandFilterListResponse
{
    public IReadOnlyList<BrandFilterItemDto> Items { get; set; } = Array.Empty<BrandFilterItemDto>();
}

public sealed class UpdateBrandFiltersRequest
{
    /// <summary>
    /// Starts as an empty list, so a request with no toggles is still a valid object.
    /// </summary>
    public List<BrandFilterToggleDto> Items { get; set; } = new();
}

public sealed class BrandFilterToggleDto
{
    public string SourceCode { get; set; } = string.Empty;

    public bool Enabled { get; set; }
}

public sealed class BrandFilterItemDto
{
}
