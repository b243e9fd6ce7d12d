/*
 * Unit tests for the catalogue search path. They cover how typed or scanned text is classified,
 * how GTIN check digits and short or damaged scans are handled, how the local index and ranker
 * find products, and how barcode evidence becomes a verification status. Most tests build a fresh
 * three-row index through Index(), so no test sees another's state. The Resolve test is the one
 * exception that changes the rows: it copies them with every status set to Verified first.
 */
using EczaneOtcFiyat.Catalog;
using EczaneOtcFiyat.Shared.Catalog;
using static EczaneOtcFiyat.Shared.Catalog.CatalogSourceType;
using static EczaneOtcFiyat.Shared.Catalog.CatalogVerificationStatus;

namespace EczaneOtcFiyat.Tests.Library;

public class CatalogSearchTests
{
    /// <summary>
    /// A GS1 element string gives its AI 01 GTIN with the leading zero of the 14 digits dropped.
    /// This works both in the bracketed human-readable form and after a "]d2" symbology prefix with
    /// the lot field (AI 10) appended.
    /// </summary>
    [Theory]
    [InlineData("", SearchInputKind.Empty, null)]
    [InlineData("a", SearchInputKind.TooShort, null)]
    [InlineData("parol", SearchInputKind.Name, null)]
    [InlineData("(01)04006381333931(17)261231", SearchInputKind.Gs1Barcode, "4006381333931")]
    [InlineData("]d2010400638133393110ABC", SearchInputKind.Gs1Barcode, "4006381333931")]
    public void Classify_sorts_the_typed_text(string raw, SearchInputKind kind, string? barcode)
    {
        // Kind and Barcode are checked together, so a name or short entry must leave Barcode null.
        var intent = SearchIntent.Classify(raw);
        Assert.Equal(kind, intent.Kind);
        Assert.Equal(barcode, intent.Barcode);
    }

    /// <summary>
    /// From the cases, text counts as scanner input when it starts with a digit, a "]" symbology
    /// identifier or "(" of an AI. A product name or lone blank does not.
    /// </summary>
    [Theory]
    [InlineData("869abc", true)]
    [InlineData("]Q3xyz", true)]
    [InlineData("(01", true)]
    [InlineData("Parol", false)]
    [InlineData(" ", false)]
    public void LooksLikeBarcodeInput_spots_scanner_input(string raw, bool expected) =>
        Assert.Equal(expected, SearchIntent.LooksLikeBarcodeInput(raw));

    /// <summary>
    /// Intent decides the target: a name goes only to the catalogue, and a full 13-digit barcode
    /// goes only to the depots. A 4-digit fragment or empty text goes to neither.
    /// </summary>
    [Theory]
    [InlineData("parol", true, false)]
    [InlineData("8690", false, false)]
    [InlineData("4006381333931", false, true)]
    [InlineData("", false, false)]
    public void Coordinator_sends_names_to_the_catalog_and_barcodes_to_the_depots(string raw, bool catalog, bool depots)
    {
        var intent = SearchIntent.Classify(raw);
        Assert.Equal(catalog, CatalogSearchCoordinator.ShouldQueryCatalog(intent));
        Assert.Equal(depots, CatalogSearchCoordinator.ShouldQueryDepots(intent));
    }

    /// <summary>
    /// A null status (barcode with no catalogue row) still allows a live scan. Only Conflict and
    /// Rejected block it.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData(Verified, true)]
    [InlineData(CandidateMatched, true)]
    [InlineData(Conflict, false)]
    [InlineData(Rejected, false)]
    public void CanStartLiveScan_refuses_conflicting_or_rejected_barcodes(CatalogVerificationStatus? status, bool expected) =>
        Assert.Equal(expected, CatalogSearchCoordinator.CanStartLiveScan(status));

    [Fact]
    public void CanShowImage_needs_a_permitted_licence() =>
        Assert.True(CatalogSearchCoordinator.CanShowImage(CatalogAssetLicenseStatus.Permitted));

    /// <summary>
    /// Both flags must be true. Being signed in without app rights is not enough.
    /// </summary>
    [Theory]
    [InlineData(true, true, true)]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    public void CanSearch_needs_a_session_that_may_use_the_app(bool authenticated, bool canUseApp, bool expected) =>
        Assert.Equal(expected, CatalogAccessRules.CanSearch(authenticated, canUseApp));

    /// <summary>
    /// A 14-digit input starting with 0 is returned as 13 digits. A 12-digit UPC-A and a 7-digit
    /// string are rejected here even though Gtin.TryParse accepts the UPC-A.
    /// </summary>
    [Theory]
    [InlineData("8690000000001", "8690000000001")]
    [InlineData("12345678", "12345678")]
    [InlineData("04006381333931", "4006381333931")]
    [InlineData("036000291452", null)]
    [InlineData("1234567", null)]
    public void TryExtractBarcode_accepts_8_13_14_digits_or_a_gs1_01_field(string raw, string? expected) =>
        Assert.Equal(expected, Gs1Karekod.TryExtractBarcode(raw));

    /// <summary>
    /// Every parsed code, whatever its length, is padded to a 14-digit Gtin14, and separators such
    /// as "-" are ignored. Typing does not require a valid check digit: the altered EAN-13 and the
    /// GTIN-14 still parse, only with CheckDigitValid false.
    /// </summary>
    [Theory]
    [InlineData("96385074", CatalogBarcodeType.EAN8, true)]
    [InlineData("036000291452", CatalogBarcodeType.UPCA, true)]
    [InlineData("4006381-333931", CatalogBarcodeType.EAN13, true)]
    [InlineData("4006381333932", CatalogBarcodeType.EAN13, false)]
    [InlineData("10400638133393", CatalogBarcodeType.GTIN14, false)]
    public void Gtin_TryParse_types_and_checks_the_digits(string raw, CatalogBarcodeType type, bool valid)
    {
        var gtin = Gtin.TryParse(raw)!;
        Assert.Equal(type, gtin.Type);
        Assert.Equal(valid, gtin.CheckDigitValid);
        Assert.Equal(14, gtin.Gtin14.Length);
    }

    [Fact]
    public void Gtin_rules_compute_and_compare()
    {
        Assert.Null(Gtin.TryParse("12345"));
        // The expected 1 follows the GS1 mod-10 weighting 1,3,1,3… over 4,0,0,6,3,8,1,3,3,3,9,3,
        // which sums to 89, and 10 − 9 = 1.
        Assert.Equal(1, Gtin.ComputeCheckDigit("400638133393"));
        Assert.True(Gtin.IsCheckDigitValid("4006381333931"));
        Assert.False(Gtin.IsCheckDigitValid("40063813339a1"));
        // Same compares after zero-padding, so a 13-digit and a 12-digit form of one code are
        // equal. A null side is never equal.
        Assert.True(Gtin.Same("0036000291452", "036000291452"));
        Assert.False(Gtin.Same("4006381333931", null));
    }

    /// <summary>
    /// A valid EAN-13 or EAN-8 is complete. A valid 12-digit UPC-A and a 13-digit code with a wrong
    /// check digit both look incomplete, while 7 digits is neither.
    /// </summary>
    [Theory]
    [InlineData("4006381333931", true, false)]
    [InlineData("96385074", true, false)]
    [InlineData("036000291452", false, true)]
    [InlineData("4006381333932", false, true)]
    [InlineData("1234567", false, false)]
    public void Complete_and_incomplete_scans_are_told_apart(string raw, bool complete, bool incomplete)
    {
        Assert.Equal(complete, IncompleteBarcodeResolver.IsCompleteBarcode(raw));
        Assert.Equal(incomplete, IncompleteBarcodeResolver.LooksIncomplete(raw));
    }

    /// <summary>
    /// Builds a snapshot row with fresh ids and normalized brand, name and family keys, so search
    /// tests match the way real snapshot rows are keyed.
    /// </summary>
    internal static CatalogSnapshotItemDto Item(string name, string brand, string? barcode,
        CatalogVerificationStatus? status = Verified) => new()
    {
        VariantId = Guid.NewGuid(), FamilyId = Guid.NewGuid(), Brand = brand, ProductName = name,
        Barcode = barcode, BarcodeStatus = status,
        BrandNormalized = TurkishCatalogNormalizer.Normalize(brand),
        NameNormalized = TurkishCatalogNormalizer.Normalize(name),
        FamilyNormalized = TurkishCatalogNormalizer.FamilyKey(name),
    };

    /// <summary>
    /// Three rows: a Parol EAN-13, a Vitamin C barcode stored with a leading zero, and an Ocean row
    /// whose barcode status is Conflict.
    /// </summary>
    private static LocalCatalogIndex Index() => new(new CatalogSnapshotDto
    {
        Version = 7,
        Items =
        [
            Item("Parol 500 mg 20 tablet", "Atabay", "8699514010019"),
            Item("Vitamin C 1000 mg", "Solgar", "0036000291452"),
            Item("Ocean Kids Şurup", "Ocean", "4006381333931", Conflict),
        ],
    });

    /// <summary>
    /// Each scan maps to one catalogue barcode for a stated reason. "4006381333932" differs only in
    /// its check digit, "036000291452" is the tail of "0036000291452", and "86995140" is the head
    /// of "8699514010019".
    /// </summary>
    [Theory]
    [InlineData("4006381333932", "4006381333931", "check-digit")]
    [InlineData("036000291452", "0036000291452", "suffix")]
    [InlineData("86995140", "8699514010019", "prefix")]
    public void Resolve_recovers_a_catalogue_barcode_from_a_bad_scan(string scan, string barcode, string reason)
    {
        // The Conflict row is reset to Verified here, since otherwise it could not be offered for
        // the check-digit case.
        var all = Index().Items.Select(x => x with { BarcodeStatus = Verified }).ToList();
        var match = Assert.Single(IncompleteBarcodeResolver.Resolve(scan, all));
        Assert.Equal((barcode, reason), (match.Barcode, match.Reason));
    }

    [Fact]
    public void A_valid_12_digit_scan_resolves_through_the_index()
    {
        // The way Home joins them: not complete, looks incomplete, one match to apply.
        Assert.True(IncompleteBarcodeResolver.LooksIncomplete("036000291452"));
        var matches = Index().ResolveIncompleteBarcode("036000291452");
        Assert.Equal("0036000291452", Assert.Single(matches).Barcode);
        // Auto-apply holds only for the scan the matches came from. The same single match does not
        // auto-apply to an unrelated "86995140".
        Assert.True(IncompleteBarcodeResolver.ShouldAutoApply("036000291452", matches));
        Assert.False(IncompleteBarcodeResolver.ShouldAutoApply("86995140", matches));
    }

    [Fact]
    public void Rows_the_catalogue_no_longer_stands_behind_supply_no_barcode()
    {
        // The only candidate for this check-digit slip is the Conflict row, so the index offers
        // nothing.
        Assert.Empty(Index().ResolveIncompleteBarcode("4006381333932"));
        Assert.False(IncompleteBarcodeResolver.IsUsable(Rejected));
        Assert.True(IncompleteBarcodeResolver.IsUsable(null));
        // Digits keeps only digit characters, dropping blanks and dashes.
        Assert.Equal("86901", IncompleteBarcodeResolver.Digits(" 86-90 1"));
    }

    /// <summary>
    /// "1000 vitamin" shows tokens match in any order. "vitamx" matches no token and reaches the
    /// row only through the fuzzy fallback.
    /// </summary>
    [Theory]
    [InlineData("parol", "Parol 500 mg 20 tablet")]
    [InlineData("solgar", "Vitamin C 1000 mg")]
    [InlineData("8699514010019", "Parol 500 mg 20 tablet")]
    [InlineData("1000 vitamin", "Vitamin C 1000 mg")]
    [InlineData("vitamx", "Vitamin C 1000 mg")]
    public void Index_search_finds_by_name_brand_barcode_tokens_and_fallback(string query, string expected)
    {
        Assert.Equal(expected, Index().Search(query)[0].ProductName);
    }

    [Fact]
    public void Index_search_ranks_a_datamatrix_scan_by_its_gtin()
    {
        var scan = "]d2" + "0108699514010019" + "17270531" + "10LOT42A" + "\u001d" + "21SN98765";
        Assert.Equal("Parol 500 mg 20 tablet", Assert.Single(Index().Search(scan)).ProductName);
    }

    [Fact]
    public void Index_search_of_nothing_finds_nothing() => Assert.Empty(Index().Search(" "));

    [Fact]
    public void Ranker_puts_a_barcode_hit_first_and_drops_weak_rows()
    {
        var items = Index().Items;
        // A full 13-digit barcode ranks its row first, and "zzzz" shares nothing strong enough
        // with any row, so the ranker drops every one.
        var hits = CatalogSearchRanker.Rank("0036000291452", items);
        Assert.Equal("Vitamin C 1000 mg", hits[0].ProductName);
        Assert.Empty(CatalogSearchRanker.Rank("zzzz", items));
        Assert.Equal(1.0, CatalogSearchRanker.TrigramSimilarity("parol", "parol"));
        Assert.Equal(0.0, CatalogSearchRanker.TrigramSimilarity("abc", "xyz"));
    }

    /// <summary>
    /// Tokens of 1 to 4 characters must match at the start of a word ("krem" does, "vita" inside
    /// "Multivitamin" does not). Longer tokens may match anywhere, and an empty query matches
    /// nothing.
    /// </summary>
    [Theory]
    [InlineData("Parol 500 mg", "parol", true)]
    [InlineData("Bepanthol Krem", "krem", true)]
    [InlineData("Multivitamin", "vita", false)]
    [InlineData("Multivitamin", "vitamin", true)]
    [InlineData("Parol", "", false)]
    public void MatchesName_lets_short_words_match_only_at_word_starts(string name, string query, bool expected)
    {
        Assert.Equal(expected, CatalogSearchText.MatchesName(name, query));
        Assert.Equal(query.Length is > 0 and < 5, CatalogSearchText.IsShortToken(query));
    }

    /// <summary>
    /// A name is rejected when blank, a placeholder phrase, or just the barcode echoed back with
    /// spaces or a "Barkod:" label. A real name that contains digits still passes.
    /// </summary>
    [Theory]
    [InlineData("Parol 500 mg", "8699514010019", true)]
    [InlineData(" ", null, false)]
    [InlineData("fiyat bulunamadı", null, false)]
    [InlineData("8699 5140 10019", "8699514010019", false)]
    [InlineData("Barkod: 8699514010019", "8699514010019", false)]
    [InlineData("Parol 20", "8699514010019", true)]
    public void ProductDisplayName_rejects_placeholders_and_barcode_echoes(string? name, string? barcode, bool expected) =>
        Assert.Equal(expected, ProductDisplayName.IsUsable(name, barcode));

    [Fact]
    public void Snapshot_round_trips_through_gzip_with_enum_names()
    {
        // Encode gzips the JSON snapshot. The check reads back version and status, then confirms
        // enums are written as lowercase names.
        var bytes = CatalogSnapshotCodec.Encode(new CatalogSnapshotDto { Version = 3, Items = [Item("Parol", "Atabay", "1")] });
        var back = CatalogSnapshotCodec.Decode(bytes);
        Assert.Equal(3, back.Version);
        Assert.Equal(Verified, back.Items[0].BarcodeStatus);
        Assert.Contains("\"verified\"", System.Text.Json.JsonSerializer.Serialize(back.Items[0], CatalogSnapshotCodec.Json));
        // The hash is hex SHA-256 over the encoded bytes, so its length is 64 characters.
        Assert.Equal(64, CatalogSnapshotCodec.Sha256Hex(bytes).Length);
    }

    [Fact]
    public void Verification_resolves_status_from_source_evidence()
    {
        // S builds one signal with source type, GTIN, brand and variant key. Defaults keep brand
        // and key equal across signals unless a case overrides them.
        static BarcodeEvidenceSignal S(CatalogSourceType t, string gtin, string brand = "x", string key = "k") => new(t, "S", gtin, brand, key);
        const string g = "08680176000012";
        // No evidence gives Manual. Two sources with different GTINs, or the same GTIN under
        // different variant keys, give Conflict. A manufacturer site or the barcode spreadsheet
        // alone gives Verified, and a single distributor gives AiThenManual. With the final flag
        // false, even spreadsheet evidence stays Manual.
        Assert.Equal(Manual, BarcodeVerification.Resolve([], true));
        Assert.Equal(Conflict, BarcodeVerification.Resolve([S(Distributor, g), S(Wholesaler, "1")], true));
        Assert.Equal(Conflict, BarcodeVerification.Resolve([S(Distributor, g), S(Wholesaler, g, key: "j")], true));
        Assert.Equal(Verified, BarcodeVerification.Resolve([S(ManufacturerOfficialWebsite, g, "imuneks")], true));
        Assert.Equal(Verified, BarcodeVerification.Resolve([S(UnalBarcodeXlsx, g)], true));
        Assert.Equal(AiThenManual, BarcodeVerification.Resolve([S(Distributor, g)], true));
        Assert.Equal(Manual, BarcodeVerification.Resolve([S(UnalBarcodeXlsx, g)], false));
        Assert.Equal(0.85m, BarcodeVerification.Confidence(AiThenManual));
        Assert.Equal(0m, BarcodeVerification.Confidence(Derived));
    }

    [Fact]
    public void VariantKey_normalizes_form_and_strength()
    {
        // The key joins brand, name, form, a null field and strength with "|", lowercasing and
        // turning the hyphen in "Film-Tablet" into a space. A null part leaves an empty slot.
        var key = BarcodeVerification.VariantKey("solgar", "vitamin c", "Film-Tablet", null, "1000 MG");
        Assert.Equal("solgar|vitamin c|film tablet||1000 mg", key);
        Assert.True(BarcodeVerification.VariantsMatch(key, BarcodeVerification.VariantKey("solgar", "vitamin c", "film tablet", null, "1000 mg")));
    }

    [Fact]
    public void Seed_sources_name_only_seeded_brands()
    {
        // Brand slugs must be unique, and every seeded source may refer only to those slugs.
        var slugs = CatalogSeedData.Brands.Select(b => b.Slug).ToHashSet();
        Assert.Equal(CatalogSeedData.Brands.Count, slugs.Count);
        Assert.All(CatalogSeedData.Sources.SelectMany(s => s.BrandSlugs), slug => Assert.Contains(slug, slugs));
    }

    /// <summary>
    /// Null input is hashed rather than rejected, and the digest is written as lowercase hex.
    /// </summary>
    [Fact]
    public void PageHash_is_lowercase_sha256() =>
        Assert.Equal("e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855", CatalogPageHash.Sha256(null));
}
