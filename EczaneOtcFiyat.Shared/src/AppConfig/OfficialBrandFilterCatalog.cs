/*
 * Holds the known official brand sources with their display names and default on/off flags.
 * Lookups match a source code against this list after trimming it, ignoring case.
 */
namespace EczaneOtcFiyat.Shared.AppConfig;

/// <summary>
/// Resmi (şimdilik API ile nesnel olarak erişilebilen) markalı ürün akışlarının owner'ın kendi
/// firmasını seçebileceği marka listesi.
/// </summary>
public static class OfficialBrandFilterCatalog
{
    public const string Venatura = "VENATURA_OFFICIAL";
    public const string Solgar = "SOLGAR_OFFICIAL";
    public const string Imuneks = "IMUNEKS_OFFICIAL";

    public sealed record BrandDefinition(string SourceCode, string DisplayName, bool DefaultEnabled, string? Note);

    /// <summary>
    /// Solgar defaults to off and carries a note, while the other two default to on.
    /// </summary>
    public static IReadOnlyList<BrandDefinition> Known { get; } =
        [
            new(Venatura, "VeNatura", true, null),
            new(Solgar, "Solgar", false, "Resmî fiyat akışı henüz tamamlanmadı; çalışınca buradan açın."),
            new(Imuneks, "Imuneks Farma", true, null)
        ];

    public static BrandDefinition? Find(string? sourceCode)
    {
        // Null, empty or whitespace codes return null before any search.
        if (string.IsNullOrWhiteSpace(sourceCode)) return null;
        // Only the input is trimmed, so " venatura " matches VENATURA_OFFICIAL.
        return Known.FirstOrDefault(x => x.SourceCode.Equals(sourceCode.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Unknown or blank codes count as disabled.
    /// </summary>
    public static bool IsEnabledByDefault(string? sourceCode) => Find(sourceCode)?.DefaultEnabled ?? false;
}
