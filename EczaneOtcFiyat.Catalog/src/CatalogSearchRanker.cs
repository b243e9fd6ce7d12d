/*
 * Ranks catalogue candidates against a free-text or barcode query and returns them as search hits.
 * Rank prepares the query once, Score grades each candidate from those shared values, and ToHit
 * maps the survivors to DTOs. Barcode hits score highest, then exact name, family and brand
 * equality, then additive prefix, token, coverage, unit-count and trigram points. Levenshtein and
 * TrigramSimilarity supply the fuzzy parts.
 */
using EczaneOtcFiyat.Shared.Catalog;

namespace EczaneOtcFiyat.Catalog;

public static class CatalogSearchRanker
{
    /// <summary>
    /// Cut-off applied after scoring, so early rejects that return 0 are never returned.
    /// </summary>
    private const int MinScore = 28;

    public static IReadOnlyList<CatalogSearchHitDto> Rank(
        string query,
        IEnumerable<CatalogSearchCandidate> candidates)
    {
        // Tokens come from the raw query; a parsed GTIN bypasses the meaningful-length check
        // below.
        var queryGtin = Gtin.TryParse(query);
        var normalized = TurkishCatalogNormalizer.Normalize(query);
        var tokens = TurkishCatalogNormalizer.Tokens(query);
        if (queryGtin is null && TurkishCatalogNormalizer.MeaningfulLength(query) < 2)
        {
            return [];
        }

        // Ties break on ordinal brand and name, then missing unit counts last via int.MaxValue,
        // then variant id.
        return candidates
            .Select(candidate => (Candidate: candidate, Score: Score(queryGtin, normalized, tokens, candidate)))
            .Where(x => x.Score >= MinScore)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Candidate.Brand, StringComparer.Ordinal)
            .ThenBy(x => x.Candidate.ProductName, StringComparer.Ordinal)
            .ThenBy(x => x.Candidate.UnitCount ?? int.MaxValue)
            .ThenBy(x => x.Candidate.VariantId)
            .Select(x => ToHit(x.Candidate))
            .ToList();
    }

    private static int Score(
        GtinValue? queryGtin,
        string normalizedQuery,
        IReadOnlyList<string> tokens,
        CatalogSearchCandidate candidate)
    {
        if (queryGtin is not null && BarcodeMatches(queryGtin, candidate))
        {
            return 1000;
        }

        var name = candidate.NameNormalized;
        var brand = candidate.BrandNormalized;
        var family = candidate.FamilyNormalized;
        if (name.Length == 0)
        {
            return 0;
        }

        // Whole-string equality tiers return at once without other points: name 900, family 860,
        // brand 500.
        if (name == normalizedQuery)
        {
            return 900;
        }

        if (family == normalizedQuery)
        {
            return 860;
        }

        if (brand == normalizedQuery)
        {
            return 500;
        }

        var score = 0;
        // From here points accumulate; a query prefixing name, family and brand earns 220 + 180 +
        // 140 = 540.
        if (name.StartsWith(normalizedQuery, StringComparison.Ordinal))
        {
            score += 220;
        }

        if (family.StartsWith(normalizedQuery, StringComparison.Ordinal))
        {
            score += 180;
        }

        if (brand.StartsWith(normalizedQuery, StringComparison.Ordinal))
        {
            score += 140;
        }

        var nameTokens = TurkishCatalogNormalizer.Tokens(name);
        var matched = 0;
        // Each token may add brand points and then at most one name rule: exact (55, or 45 for
        // packaging or numeric tokens), prefix either way (25), or one edit apart with the longer
        // side at least four characters (20).
        foreach (var token in tokens)
        {
            // Empty tokens are skipped but still count in the coverage denominator below.
            if (token.Length == 0)
            {
                continue;
            }

            if (brand == token || brand.StartsWith(token, StringComparison.Ordinal))
            {
                score += 70;
            }

            if (nameTokens.Any(x => x == token))
            {
                matched++;
                score += TurkishCatalogNormalizer.IsPackagingToken(token)
                    || int.TryParse(token, out _) ? 45 : 55;
            }
            else if (nameTokens.Any(x => x.StartsWith(token, StringComparison.Ordinal) ||
                                         token.StartsWith(x, StringComparison.Ordinal)))
            {
                matched++;
                score += 25;
            }
            else if (nameTokens.Any(x => Levenshtein(x, token) == 1 &&
                                         Math.Max(x.Length, token.Length) >= 4))
            {
                matched++;
                score += 20;
            }
        }

        if (tokens.Count > 0)
        {
            // Coverage truncates: two of three tokens matched gives (int)(30.0 * 2 / 3) = 20.
            score += (int)(30.0 * matched / tokens.Count);
        }

        if (candidate.UnitCount is { } units && tokens.Any(token => int.TryParse(token, out var parsed) && parsed == units))
        {
            score += 40;
        }

        var similarity = TrigramSimilarity(normalizedQuery, name);
        score += (int)(similarity * 80.0);
        // Drops the candidate entirely, discarding brand and prefix points, when similarity is
        // low, no token matched and the name lacks the query.
        if (similarity < 0.18 && matched == 0 && !name.Contains(normalizedQuery, StringComparison.Ordinal))
        {
            return 0;
        }

        return score;
    }

    /// <summary>
    /// Dice coefficient over trigram sets, 2·|A∩B| / (|A|+|B|), from 0 to 1.
    /// </summary>
    public static double TrigramSimilarity(string left, string right)
    {
        var a = Trigrams(left);
        var b = Trigrams(right);
        if (a.Count == 0 || b.Count == 0)
        {
            return 0;
        }

        var intersection = a.Intersect(b, StringComparer.Ordinal).Count();
        return 2.0 * intersection / (a.Count + b.Count);
    }

    private static HashSet<string> Trigrams(string value)
    {
        // Padding lets word edges form trigrams; "ab" becomes five characters yielding "  a", "
        // ab" and "ab ".
        var padded = $"  {value} ";
        var result = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i <= padded.Length - 3; i++)
        {
            result.Add(padded[i..(i + 3)]);
        }

        return result;
    }

    private static int Levenshtein(string left, string right)
    {
        if (left == right)
        {
            return 0;
        }

        if (left.Length == 0)
        {
            return right.Length;
        }

        if (right.Length == 0)
        {
            return left.Length;
        }

        // Keep the scan cheap for catalogue names while rejecting unrelated tokens.
        if (Math.Abs(left.Length - right.Length) > 2)
        {
            // The caller only tests for exactly 1, so any larger value means too far apart.
            return 3;
        }

        // Two-row dynamic programming; rows swap after each pass, so the final distance sits in
        // previous.
        var previous = Enumerable.Range(0, right.Length + 1).ToArray();
        var current = new int[right.Length + 1];
        for (var i = 1; i <= left.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= right.Length; j++)
            {
                var cost = left[i - 1] == right[j - 1] ? 0 : 1;
                current[j] = Math.Min(
                    Math.Min(current[j - 1] + 1, previous[j] + 1),
                    previous[j - 1] + cost);
            }

            var copy = current;
            current = previous;
            previous = copy;
        }

        return previous[right.Length];
    }

    /// <summary>
    /// Checks the primary barcode first, then each extra one; null or empty AllBarcodes means only
    /// the primary.
    /// </summary>
    private static bool BarcodeMatches(GtinValue queryGtin, CatalogSearchCandidate candidate)
    {
        if (Gtin.Same(queryGtin.Original, candidate.Barcode))
        {
            return true;
        }

        if (candidate.AllBarcodes is not { Count: > 0 })
        {
            return false;
        }

        foreach (var barcode in candidate.AllBarcodes)
        {
            if (Gtin.Same(queryGtin.Original, barcode))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Normalized fields and AllBarcodes serve ranking only and are not copied.
    /// </summary>
    private static CatalogSearchHitDto ToHit(CatalogSearchCandidate candidate) =>
        new()
        {
            VariantId = candidate.VariantId,
            FamilyId = candidate.FamilyId,
            Brand = candidate.Brand,
            ProductName = candidate.ProductName,
            DosageForm = candidate.DosageForm,
            PackageDisplay = candidate.PackageDisplay,
            UnitCount = candidate.UnitCount,
            Barcode = candidate.Barcode,
            BarcodeStatus = candidate.BarcodeStatus,
            RegulatoryType = candidate.RegulatoryType,
            OfficialProductUrl = candidate.OfficialProductUrl,
            ImageUrl = candidate.ImageUrl,
            HasProductFacts = candidate.HasProductFacts
        };
}
