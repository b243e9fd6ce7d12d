/*
 * Word-start name matching for already-normalized queries: MatchesName normalizes the haystack and
 * accepts a prefix or a match after a space, and uses IsShortToken so mid-word matches are allowed
 * only for queries of five or more characters or containing a space; blank queries never match.
 */
namespace EczaneOtcFiyat.Catalog;

public static class CatalogSearchText
{
    public static bool IsShortToken(string normalized) =>
        normalized.Length > 0
        && !normalized.Contains(' ', StringComparison.Ordinal)
        && normalized.Length < 5;

    public static bool MatchesName(string haystack, string normalizedQuery)
    {
        if (string.IsNullOrWhiteSpace(normalizedQuery))
        {
            return false;
        }

        var name = TurkishCatalogNormalizer.Normalize(haystack);
        if (name.Length == 0)
        {
            return false;
        }

        if (name.StartsWith(normalizedQuery, StringComparison.Ordinal))
        {
            return true;
        }

        if (name.Contains(" " + normalizedQuery, StringComparison.Ordinal))
        {
            return true;
        }

        // Kısa sorgular (örn. "dolo", "akne") tüm normalize metinde sadece
        // word-boundary başlangıcıyla eşleşir.
        return !IsShortToken(normalizedQuery) && name.Contains(normalizedQuery, StringComparison.Ordinal);
    }
}
