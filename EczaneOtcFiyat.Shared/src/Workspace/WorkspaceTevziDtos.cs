/*
 * Holds tevzi entries, each a barcoded product with its StokHataliKaynaklar list and its add and
 * update times, in a list starting empty.
 */
namespace EczaneOtcFiyat.Shared.Workspace;

public sealed class WorkspaceTevziItemDto
{
    public string Barkod { get; set; } = string.Empty;

    public string UrunAdi { get; set; } = string.Empty;

    public List<string> StokHataliKaynaklar { get; set; } = [];

    public DateTime AddedAtUtc { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}

public sealed class WorkspaceTevziListDto
{
    public List<WorkspaceTevziItemDto> Items { get; set; } = [];
}
