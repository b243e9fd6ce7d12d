/*
 * Holds catalog items built once from a snapshot and answers text or barcode searches over them.
 * Search classifies the query and collects direct matches (barcode prefix, or name, brand or
 * family prefix) ahead of looser secondary matches. When both are empty it falls back to a
 * three-character substring scan. It then hands the combined list to the ranker in that order, and
 * incomplete-barcode recovery uses the same items.
 */
using EczaneOtcFiyat.Shared.Catalog;

namespace EczaneOtcFiyat.Catalog;

public sealed class LocalCatalogIndex
{
    private readonly CatalogSearchCandidate[] _items;

    public LocalCatalogIndex(CatalogSnapshotDto snapshot)
    {
        Version = snapshot.Version;
        PublishedAt = snapshot.PublishedAt;
        // Items are converted once here, and each search then scans this array linearly.
        _items = snapshot.Items.Select(ToCandidate).ToArray();
        ItemCount = _items.Length;
    }

    public long Version { get; }

    public DateTimeOffset PublishedAt { get; }

    public int ItemCount { get; }

    public IReadOnlyList<CatalogSearchCandidate> Items => _items;

    public IReadOnlyList<CatalogSearchHitDto> Search(string query)
    {
        var intent = SearchIntent.Classify(query);
        // Empty or price-like input returns no hits without scanning the catalog.
        if (intent.Kind is SearchInputKind.Empty or SearchInputKind.Price)
            return Array.Empty<CatalogSearchHitDto>();

        var normalized = TurkishCatalogNormalizer.Normalize(intent.Raw);
        var tokens = TurkishCatalogNormalizer.Tokens(intent.Raw);
        // Uses the barcode the classifier extracted, or else the digits taken from the raw text.
        var barcode = IncompleteBarcodeResolver.Digits(intent.Barcode ?? intent.Raw);
        var shortQuery = CatalogSearchText.IsShortToken(normalized);

        var matches = new List<CatalogSearchCandidate>(64);
        var secondary = new List<CatalogSearchCandidate>(256);

        foreach (var item in _items)
        {
            // A barcode hit needs at least 8 digits and skips the text checks, and a query
            // normalized to under 2 characters can match only by barcode.
            if (barcode.Length >= IncompleteBarcodeResolver.MinLength && HasBarcodePrefix(item, barcode))
            {
                matches.Add(item);
                continue;
            }
            if (normalized.Length < 2) continue;

            if (item.NameNormalized.Equals(normalized, StringComparison.Ordinal)
                || item.NameNormalized.StartsWith(normalized, StringComparison.Ordinal)
                || item.BrandNormalized.StartsWith(normalized, StringComparison.Ordinal)
                || item.FamilyNormalized.StartsWith(normalized, StringComparison.Ordinal))
            {
                matches.Add(item);
                continue;
            }

            // The cap is checked before matching, so the secondary list never exceeds 800 items,
            // while the direct matches have no cap.
            if (secondary.Count >= 800) continue;
            if (MatchesSecondary(item, normalized, tokens, shortQuery))
                secondary.Add(item);
        }

        // For example, a normalized query "vitamx" that found nothing above takes every item whose
        // name or brand contains "vit", up to 400 items.
        if (matches.Count == 0 && secondary.Count == 0 && normalized.Length >= 3)
        {
            for (var i = 0; i < _items.Length && secondary.Count < 400; i++)
            {
                var item = _items[i];
                var prefix = normalized[..Math.Min(3, normalized.Length)];
                if (item.NameNormalized.Contains(prefix, StringComparison.Ordinal)
                    || item.BrandNormalized.Contains(prefix, StringComparison.Ordinal))
                    secondary.Add(item);
            }
        }

        matches.AddRange(secondary);
        return CatalogSearchRanker.Rank(intent.Barcode ?? intent.Raw, matches);
    }

    public IReadOnlyList<IncompleteBarcodeMatch> ResolveIncompleteBarcode(string scanned) =>
        IncompleteBarcodeResolver.Resolve(scanned, _items);

    private static bool MatchesSecondary(
        CatalogSearchCandidate item,
        string normalized,
        IReadOnlyList<string> tokens,
        bool shortToken)
    {
        // A long query may match anywhere in the name or brand. A short one must follow a space,
        // so it hits only the start of a later word, since the start of the field was already
        // checked in Search.
        if (!shortToken && (item.NameNormalized.Contains(normalized, StringComparison.Ordinal)
            || item.BrandNormalized.Contains(normalized, StringComparison.Ordinal))) return true;
        if (shortToken && (item.NameNormalized.Contains(" " + normalized, StringComparison.Ordinal)
            || item.BrandNormalized.Contains(" " + normalized, StringComparison.Ordinal))) return true;
        // A query of several tokens matches when every token appears somewhere in the joined
        // brand, name and family text, in any order.
        if (tokens.Count >= 2)
        {
            var blob = $"{item.BrandNormalized} {item.NameNormalized} {item.FamilyNormalized}";
            var found = 0;
            foreach (var t in tokens)
                if (blob.Contains(t, StringComparison.Ordinal)) found++;
            if (found == tokens.Count) return true;
        }
        return false;
    }

    private static bool HasBarcodePrefix(CatalogSearchCandidate item, string digits)
    {
        // The zero-stripped copy lets a scan that lost or gained leading zeros still meet the same
        // code.
        var trimmed = digits.TrimStart('0');
        if (MatchesBarcode(item.Barcode, digits, trimmed)) return true;
        if (item.AllBarcodes is null) return false;
        foreach (var c in item.AllBarcodes)
            if (MatchesBarcode(c, digits, trimmed)) return true;
        return false;
    }

    private static bool MatchesBarcode(string? candidate, string digits, string trimmedQuery)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return false;
        var cd = IncompleteBarcodeResolver.Digits(candidate);
        // A leading digit stripped or gained (EAN-13 "0xxxxxxxxxxxx" read as EAN-12, and
        // the reverse) is the same identity as EAN-8/UPC-12/EAN-13 — not a different
        // product — so compare through a zero-normalized key.
        if (cd.StartsWith(digits, StringComparison.Ordinal)) return true;
        // For example, the scan "8690123456" misses "0869012345678" directly, but the stripped
        // "869012345678" starts with it. The 8-digit floor keeps a mostly-zero scan from matching
        // widely.
        if (trimmedQuery.Length >= IncompleteBarcodeResolver.MinLength && cd.TrimStart('0').StartsWith(trimmedQuery, StringComparison.Ordinal))
            return true;
        return false;
    }

    /// <summary>
    /// The arguments are positional, so their order must follow the candidate record's parameter
    /// order.
    /// </summary>
    private static CatalogSearchCandidate ToCandidate(CatalogSnapshotItemDto item) => new(
        item.VariantId,
        item.FamilyId,
        item.Brand,
        item.ProductName,
        item.DosageForm,
        item.PackageDisplay,
        item.UnitCount,
        item.Barcode,
        item.BarcodeStatus,
        item.RegulatoryType,
        item.OfficialProductUrl,
        item.ImageUrl,
        item.BrandNormalized,
        item.NameNormalized,
        item.FamilyNormalized,
        item.HasProductFacts,
        item.Barcodes);
}
