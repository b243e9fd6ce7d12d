/*
 * Carries search history rows, each a barcode or name search with its product, count and time, and
 * a list holding a separate clear time per category.
 */
namespace EczaneOtcFiyat.Shared.Workspace;

public static class WorkspaceHistoryKategori
{
    public const string Barkod = "barkod";

    public const string Isim = "isim";

    /// <summary>
    /// Only "isim", ignoring case and outer spaces, stays isim; null, empty or any other text, such
    /// as "name", becomes barkod.
    /// </summary>
    public static string Normalize(string value) =>
        string.Equals(value?.Trim(), Isim, StringComparison.OrdinalIgnoreCase) ? Isim : Barkod;
}

public sealed class WorkspaceHistoryItemDto
{
    public string Barkod { get; set; } = string.Empty;

    public string UrunAdi { get; set; } = string.Empty;

    public string Kategori { get; set; } = WorkspaceHistoryKategori.Barkod;

    public DateTime SearchedAtUtc { get; set; }

    public int SearchCount { get; set; }
}

public sealed class WorkspaceHistoryListDto
{
    public DateTime? ClearedAtBarkodUtc { get; set; }

    public DateTime? ClearedAtIsimUtc { get; set; }

    public List<WorkspaceHistoryItemDto> Items { get; set; } = [];
}
