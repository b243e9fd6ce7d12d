/*
 * Wraps the admin permission groups, which default to an empty list.
 */
namespace EczaneOtcFiyat.Shared.Admin;

public sealed class AdminPermissionCatalogDto
{
    public IReadOnlyList<AdminPermissionGroup> Groups { get; init; } = [];
}
