/*
 * Carries order lines for a warehouse, branch and product with quantity, status and source, and a
 * list pairing them with a nullable UTC cursor.
 */
namespace EczaneOtcFiyat.Shared.Workspace;

public sealed class WorkspaceOrderLineDto
{
    public string SiparisNo { get; set; } = string.Empty;

    public string Depo { get; set; } = string.Empty;

    public string Sube { get; set; } = string.Empty;

    public string UrunKodu { get; set; } = string.Empty;

    public string UrunAdi { get; set; } = string.Empty;

    public int Miktar { get; set; }

    public string Durum { get; set; } = string.Empty;

    public int MalFazlasi { get; set; }

    /// <summary>
    /// Invoice number, amount and the two user names may be null; the other strings default to
    /// empty on construction, never null.
    /// </summary>
    public string? FaturaNo { get; set; }

    public decimal? Tutar { get; set; }

    public string? Olusturan { get; set; }

    public string? VerenKullanici { get; set; }

    public DateTime OrderedAtUtc { get; set; }

    public string Kaynak { get; set; } = string.Empty;
}

public sealed class WorkspaceOrderListDto
{
    public DateTime? CursorUtc { get; set; }

    public List<WorkspaceOrderLineDto> Items { get; set; } = [];
}
