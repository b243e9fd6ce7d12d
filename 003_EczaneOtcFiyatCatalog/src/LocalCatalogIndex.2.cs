using EczaneOtcFiyat.Shared.Catalog;

namespace EczaneOtcFiyat.Catalog;

public sealed class LocalCatalogIndex
{
    private readonly CatalogSearchCandidate[] _items;

    public LocalCatalogIndex(CatalogSnapshotDto snapshot)
    {
        Version = snapshot.Version;
        PublishedAt = snapshot.PublishedAt;
        _items = snapshot.Items.Select(ToCandidate).ToArray();
        ItemCount = _items.Length;
    }

    public long Version { get; }
    public DateTimeOffset PublishedAt { get; }
    public int ItemCount { get; }
    public IReadOnlyList<CatalogSearchCandidate> Items => _items;

    public IReadOnlyList<CatalogSearchHitDto> Search(string? query)
    {
        var intent = SearchIntent.Classify(query);
        if (intent.Kind is SearchInputKind.Empty or SearchInputKind.Ambiguous)
            return [];

        // Scanning stops after 400 matches, so later catalogue items can be left out of results
        // for broad queries.
        const int cap = 400;
        var normalized = TurkishCatalogNormalizer.Normalize(intent.Raw);
        // Barcode digits come from the classified barcode if there is one, otherwise from the raw
        // text.
        var digits = IncompleteBarcodeResolver.Digits(intent.Barcode ?? intent.Raw);
        var shortToken = CatalogSearchText.IsShortToken(normalized);
        var pool = new List<CatalogSearchCandidate>(256);
        foreach (var item in _items)
        {
            if (Matches(item, normalized, digits, shortToken)) pool.Add(item);
            if (pool.Count >= cap) break;
        }

        return CatalogSearchRanker.Rank(intent.Raw, pool);
    }

    public IReadOnlyList<IncompleteBarcodeMatch> ResolveIncompleteBarcode(string? scanned)
        => IncompleteBarcodeResolver.Resolve(scanned, _items);

    private static bool Matches(CatalogSearchCandidate item, string normalized, string digits, bool shortToken)
    {
        // Eight or more digits are tried as a barcode prefix before any name matching.
        if (digits.Length >= 8 && HasBarcodePrefix(item, digits)) return true;
        // A single normalised character is too broad to match names.
        if (normalized.Length < 2) return false;
        if (item.NameNormalized.StartsWith(normalized, StringComparison.Ordinal) ||
            item.BrandNormalized.StartsWith(normalized, StringComparison.Ordinal) ||
            item.FamilyNormalized.StartsWith(normalized, StringComparison.Ordinal))
            return true;
        // Longer queries may match anywhere inside a name or brand.
        if (!shortToken &&
            (item.NameNormalized.Contains(normalized, StringComparison.Ordinal) ||
             item.BrandNormalized.Contains(normalized, StringComparison.Ordinal)))
            return true;
        // Short tokens only match at the start of a word after a space, so they do not hit inside
        // unrelated words; family names are checked by prefix only.
        if (shortToken &&
            (item.NameNormalized.Contains(" " + normalized, StringComparison.Ordinal) ||
             item.BrandNormalized.Contains(" " + normalized, StringComparison.Ordinal)))
            return true;
        return false;
    }

    private static bool HasBarcodePrefix(CatalogSearchCandidate item, string digits)
    {
        if (!string.IsNullOrWhiteSpace(item.Barcode) &&
            IncompleteBarcodeResolver.Digits(item.Barcode).StartsWith(digits, StringComparison.Ordinal)) return true;
        if (item.AllBarcodes is null) return false;
        foreach (var barcode in item.AllBarcodes)
            if (IncompleteBarcodeResolver.Digits(barcode).StartsWith(digits, StringComparison.Ordinal)) return true;
        return false;
    }

    private static CatalogSearchCandidate ToCandidate(CatalogSnapshotItemDto item)
        => new(item.VariantId, item.FamilyId, item.Brand, item.ProductName, item.DosageForm, item.PackageDisplay, item.UnitCount,
            item.Barcode, item.BarcodeStatus, item.RegulatoryType, item.OfficialProductUrl, item.ImageUrl,
            item.BrandNormalized, item.NameNormalized, item.FamilyNormalized, item.HasProductFacts, item.Barcodes);
}
