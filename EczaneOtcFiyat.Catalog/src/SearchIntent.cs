/*
 * Sorts a search-box term into empty, GS1 barcode, too short or name, and separately guesses
 * whether the raw text came from a scanner. Both methods trim first and try
 * Gs1Karekod.TryExtractBarcode before applying any other rule.
 */
namespace EczaneOtcFiyat.Catalog;

/// <summary>Panelde yazılıp Ara'ya basılan terimin türü.</summary>
public sealed record SearchIntent(
    SearchInputKind Kind,
    string Raw,
    string? Barcode)
{
    public static SearchIntent Classify(string? raw)
    {
        var trimmed = raw?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            return new SearchIntent(SearchInputKind.Empty, trimmed, null);
        }

        // Barcode extraction runs before the length check, so a scanned code is never classed as
        // too short.
        var probablyBarcode = Gs1Karekod.TryExtractBarcode(trimmed);
        if (!string.IsNullOrWhiteSpace(probablyBarcode))
        {
            return new SearchIntent(SearchInputKind.Gs1Barcode, trimmed, probablyBarcode);
        }

        // Fewer than two meaningful characters, as counted by TurkishCatalogNormalizer, returns
        // TooShort.
        if (TurkishCatalogNormalizer.MeaningfulLength(trimmed) < 2)
        {
            return new SearchIntent(SearchInputKind.TooShort, trimmed, null);
        }

        return new SearchIntent(SearchInputKind.Name, trimmed, null);
    }

    /// <summary>Girdinin barkod okuyucudan gelmiş gibi görünüp görünmediğini söyler.</summary>
    public static bool LooksLikeBarcodeInput(string? raw)
    {
        var trimmed = raw?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(Gs1Karekod.TryExtractBarcode(trimmed)))
        {
            return true;
        }

        var first = trimmed[0];
        // Any leading digit counts, so a typed "5 mg" is also treated as scanner input.
        if (char.IsDigit(first))
        {
            return true;
        }

        // Başına AIM kimliği (]D2 / ]Q3) eklenmiş GS1 dizgileri.
        if (first == ']' && trimmed.Length >= 2)
        {
            return true;
        }

        // Matches text that starts with the human-readable "(01" application identifier.
        return trimmed.StartsWith("(01", StringComparison.Ordinal);
    }
}
