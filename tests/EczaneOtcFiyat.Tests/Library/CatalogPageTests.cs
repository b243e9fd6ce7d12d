/*
 * Unit-tests the catalogue library's pure helpers. These cover Turkish name normalisation and pack
 * parsing, unit-price bases, ingredient extraction and fact writing, and packshot URL
 * normalisation. They also cover page extraction of barcode, name, brand, image and sitemap,
 * robots.txt rules, the three shop page parsers, and Sancak manufacturer CSV and page parsing.
 * Each test feeds literal HTML, text or CSV and compares exact values, so the cases record edge
 * behaviour: duplicates, missing fields, casing, entities and a Windows code page.
 */
using System.Text;
using EczaneOtcFiyat.Catalog;
using EczaneOtcFiyat.Catalog.Storage;
using EczaneOtcFiyat.Shared.Catalog;

namespace EczaneOtcFiyat.Tests.Library;

public class CatalogPageTests
{
    [Fact]
    public void Normalizer_folds_turkish_and_splits_tokens()
    {
        // Punctuation becomes spaces and case is lowered, so "Vitamin-C, 1000mg" gives "vitamin c
        // 1000mg"; Fold also drops Turkish marks, turning İLAÇ into ilac.
        Assert.Equal("vitamin c 1000mg", TurkishCatalogNormalizer.Normalize("Vitamin-C, 1000mg"));
        Assert.Equal("ilac", TurkishCatalogNormalizer.Fold("İLAÇ"));
        // The hyphen and spaces are not counted here, giving 2.
        Assert.Equal(2, TurkishCatalogNormalizer.MeaningfulLength("a - b"));
        Assert.Equal(new[] { "parol", "500" }, TurkishCatalogNormalizer.Tokens("Parol 500"));
        // The key keeps the name and strength but drops the 20 tablet count.
        Assert.Equal("parol 500 mg", TurkishCatalogNormalizer.FamilyKey("Parol 500 mg 20 tablet"));
        // Concentration takes the first strength, 500 mg, not the later 10 mg.
        Assert.Equal("500 mg", TurkishCatalogNormalizer.ParsePackage("Parol 500 mg 20 tablet 10 mg").Concentration);
    }

    /// <summary>
    /// Abbreviations such as Tabs map to a canonical unit; lt is both a packaging token and a
    /// measure; cc maps to ml as a measure only; krem is not recognised.
    /// </summary>
    [Theory]
    [InlineData("Tabs", "tablet", true, false)]
    [InlineData("Kapsül", "kapsül", true, false)]
    [InlineData("lt", "lt", true, true)]
    [InlineData("cc", "ml", false, true)]
    [InlineData("krem", null, false, false)]
    public void Packaging_units_are_recognised(string raw, string? canonical, bool packaging, bool measure)
    {
        Assert.Equal(canonical, TurkishCatalogNormalizer.CanonicalPackagingUnit(raw));
        Assert.Equal(packaging, TurkishCatalogNormalizer.IsPackagingToken(raw));
        Assert.Equal(measure, TurkishCatalogNormalizer.IsMeasureUnit(raw));
    }

    /// <summary>
    /// Multipliers on either side are multiplied out (2x30 gives 60, 60x2 gives 120), decimals are
    /// shown with a comma, and "soft jel" becomes softjel.
    /// </summary>
    [Theory]
    [InlineData("Parol 500 mg 20 tablet", "20 tablet")]
    [InlineData("Omega 2x30 kapsül", "60 kapsül")]
    [InlineData("Zinc 60tabletx2", "120 tablet")]
    [InlineData("Şurup 250ml", "250 ml")]
    [InlineData("Omega 3 30 soft jel", "30 softjel")]
    [InlineData("Balık yağı kapsül", "kapsül")]
    [InlineData("Su 1.5 lt", "1,5 lt")]
    [InlineData("Damla 2,5 ml", "2,5 ml")]
    [InlineData("Krem", null)]
    public void ParsePackage_reads_the_pack_from_the_name(string name, string? display)
    {
        var hint = TurkishCatalogNormalizer.ParsePackage(name);
        Assert.Equal(display, hint.Display);
        // HasQuantity is false for a bare unit with no count, such as kapsül, and when nothing was
        // parsed.
        Assert.Equal(display is not null && display != "kapsül", TurkishCatalogNormalizer.HasQuantity(hint));
    }

    /// <summary>
    /// Units are canonicalised (Tablet and tb become tablet), a saved display text wins over the
    /// built one, and with no unit the basis falls back to adet.
    /// </summary>
    [Theory]
    [InlineData(60, "Tablet", null, "60 tablet", "Tablet başına")]
    [InlineData(2.5, "ml", null, "2,5 ml", "ml başına")]
    [InlineData(100, "ml", "100 ML", "100 ml", "ml başına")]
    [InlineData(60, "tb", "60'lı kutu", "60'lı kutu", "Tablet başına")]
    [InlineData(1.5, null, null, "1,5 adet", "Adet başına")]
    public void FromSaved_builds_the_unit_basis(double qty, string? unit, string? display, string expected, string title)
    {
        var basis = UnitPriceResolver.FromSaved((decimal)qty, unit, display);
        Assert.Equal(expected, basis!.PackageDisplay);
        Assert.Equal(title, UnitPriceResolver.Title(basis));
    }

    [Fact]
    public void PerUnit_divides_and_rounds_half_away_from_zero()
    {
        var basis = UnitPriceResolver.FromSaved(60, "tablet", null);
        // 129.90 / 60 = 2.165, which rounds half away from zero to 2.17 where banker's rounding
        // would give 2.16.
        Assert.Equal(2.17m, UnitPriceResolver.PerUnit(129.90m, basis));
        // A zero price or zero quantity yields null, and a null basis gets the generic title.
        Assert.Null(UnitPriceResolver.PerUnit(0, basis));
        Assert.Null(UnitPriceResolver.FromSaved(0, "tablet", null));
        Assert.Equal("Birim fiyat", UnitPriceResolver.Title(null));
    }

    /// <summary>
    /// Lists come from JSON or an İçindekiler section split on commas, semicolons or br tags;
    /// amounts and units are split from names, a case-only duplicate is merged, and no list gives
    /// an empty result.
    /// </summary>
    [Theory]
    [InlineData("<script>{\"ingredients\":\"Magnezyum 250 mg; Çinko 10 mg\"}</script>", "Magnezyum|Çinko")]
    [InlineData("<p>İçindekiler: Su, Gliserin, Panthenol</p>", "Su|Gliserin|Panthenol")]
    [InlineData("<div>İçindekiler: Magnezyum 250 mg<br>Çinko 10 mg<br/>D3 vitamini 25 mcg</div>", "Magnezyum|Çinko|D3 vitamini")]
    [InlineData("<p>İçindekiler: Su; su</p>", "Su")]
    [InlineData("<p>Açıklama</p>", "")]
    public void Extract_splits_the_ingredient_list(string html, string names)
    {
        var list = CatalogIngredientExtractor.Extract(html);
        Assert.Equal(names, string.Join("|", list.Select(x => x.RawName)));
        if (names.StartsWith("Magnezyum"))
            Assert.Equal(("250", "mg"), (list[0].Amount, list[0].Unit));
    }

    [Fact]
    public void FactQuality_rejects_code_and_headings()
    {
        // ReadableOrNull trims and collapses whitespace; code-like text and bare numbers are
        // rejected, and a heading word is refused as a name.
        Assert.Equal("Günlük bir tablet", CatalogFactQuality.ReadableOrNull("  Günlük   bir tablet "));
        Assert.Null(CatalogFactQuality.ReadableOrNull("{x: 1}"));
        Assert.False(CatalogFactQuality.IsReadable("500"));
        Assert.False(CatalogFactQuality.IsReadableName("İçindekiler"));
        Assert.True(CatalogFactQuality.IsReadableName("Magnezyum"));
        Assert.False(CatalogFactQuality.LooksLikeCode("Parol"));
    }

    /// <summary>
    /// Vitamin names are rewritten letter first, so Vitamin D3 becomes D3 vitamini; with two
    /// actives, Magnezyum is listed first.
    /// </summary>
    [Theory]
    [InlineData("Vitamin B12 1000 mcg", "B12 vitamini")]
    [InlineData("Vitamin D3 1000 IU", "D3 vitamini")]
    [InlineData("Vitamin K2 100 mcg", "K2 vitamini")]
    [InlineData("Koenzim Q10 Magnezyum", "Magnezyum|Koenzim Q10")]
    public void Write_names_each_active_once(string name, string actives)
    {
        var facts = CatalogFactsCopyWriter.Write("Solgar", name, "60 tablet", "");
        Assert.Equal(actives, string.Join("|", facts.Ingredients.Select(x => x.RawName)));
        // The description starts with brand, product name and the first active in lower case.
        Assert.StartsWith($"Solgar {name}, {actives.Split('|')[0].ToLowerInvariant()}", facts.Description);
    }

    [Fact]
    public void Write_knows_the_softjel_spelling_as_a_softgel()
    {
        // The Softjel spelling ends the description as a softgel product, and the default usage
        // text is filled in.
        var facts = CatalogFactsCopyWriter.Write("Ocean", "Ocean Omega-3 1200 mg 60 Softjel", "60 softjel", "");
        Assert.EndsWith("bir softgel ürünüdür.", facts.Description);
        Assert.Equal("Etiket üzerindeki günlük kullanma tavsiyesine göre alınız.", facts.UsageText);
    }

    [Fact]
    public void Write_fills_defaults_and_keeps_each_hint_in_its_slot()
    {
        // Without hints the company is the brand, the manufacturer is null, and default usage and
        // warning texts apply.
        var plain = CatalogFactsCopyWriter.Write("Solgar", "Vitamin C", "60 tablet", "");
        Assert.Equal("Solgar", plain.CompanyName);
        Assert.Null(plain.ManufacturerName);
        Assert.Equal("Etiket üzerindeki günlük kullanma tavsiyesine göre alınız.", plain.UsageText);
        Assert.StartsWith("Çocukların", plain.WarningsText);

        // Hint values replace the description, manufacturer, company and category; the active
        // taken from the name, C vitamini, comes before the hint's ingredient.
        var hints = new CatalogPageFacts("Resmî sayfadaki açıklama.", "Üretici A.Ş.", "Dağıtıcı Ltd.", null, null, null, "Vitamin",
            [new ExtractedIngredient("Biotin", "5", "mg", "Biotin 5 mg", CatalogIngredientBasis.Unknown)]);
        var facts = CatalogFactsCopyWriter.Write("Solgar", "Vitamin C", "60 tablet", "", hints);
        Assert.Equal(("Resmî sayfadaki açıklama.", "Üretici A.Ş.", "Dağıtıcı Ltd.", "Vitamin"),
            (facts.Description, facts.ManufacturerName, facts.CompanyName, facts.Category));
        Assert.Equal(new[] { "C vitamini", "Biotin" }, facts.Ingredients.Select(x => x.RawName));
    }

    /// <summary>
    /// Protocol-relative and http URLs become https, fragments are dropped, relative paths resolve
    /// against the page URL, and icons, other schemes and blank input give null.
    /// </summary>
    [Theory]
    [InlineData("//cdn.x.com/a.jpg", "https://cdn.x.com/a.jpg")]
    [InlineData("http://x.com/a.jpg#top", "https://x.com/a.jpg")]
    [InlineData("/img/p.jpg", "https://site.com/img/p.jpg")]
    [InlineData("img/p.jpg", "https://site.com/urun/img/p.jpg")]
    [InlineData("https://x.com/favicon.ico", null)]
    [InlineData("ftp://x.com/a.jpg", null)]
    [InlineData(" ", null)]
    public void NormalizeUrl_makes_packshots_absolute_https(string raw, string? expected) =>
        Assert.Equal(expected, CatalogPackshot.NormalizeUrl(raw, "https://site.com/urun/x"));

    /// <summary>
    /// A JSON gtin13 beats the element id, spaces inside the digits are removed, labelled text and
    /// a script barcode field are later tiers, and no barcode gives null.
    /// </summary>
    [Theory]
    [InlineData("{\"gtin13\":\"4006381333931\"}<span id=\"barkod-degeri\">5901234123457</span>", "4006381333931")]
    [InlineData("<span id=\"product-barcode-code\">5901 2341 23457</span>", "5901234123457")]
    [InlineData("<b>Barkod: 5901234123457</b>", "5901234123457")]
    [InlineData("productDetailModel = {\"barcode\": 5901234123457};", "5901234123457")]
    [InlineData("<p>Barkod yok</p>", null)]
    public void Extract_takes_the_first_trusted_barcode_tier(string html, string? expected) =>
        Assert.Equal(expected, TrustedBarcodeExtractor.Extract(html));

    /// <summary>
    /// JSON-LD name comes first, then og:title with entities decoded, then the trimmed title; an
    /// empty page gives null.
    /// </summary>
    [Theory]
    [InlineData("{\"name\":\"Parol\"}<title>T</title>", "Parol")]
    [InlineData("<meta property=\"og:title\" content=\"Parol &amp; Co\"><title>T</title>", "Parol & Co")]
    [InlineData("<title> T </title>", "T")]
    [InlineData("<p></p>", null)]
    public void ProductName_falls_back_from_json_ld_to_og_title_to_title(string html, string? expected) =>
        Assert.Equal(expected, TrustedBarcodeExtractor.ProductName(html));

    [Fact]
    public void Page_brand_image_and_sitemap_are_read()
    {
        Assert.Equal("Solgar", TrustedBarcodeExtractor.BrandFromJsonLd("\"brand\": {\"@type\": \"Brand\", \"name\": \"Solgar\"}"));
        Assert.Equal("https://site.com/media/p1.jpg",
            TrustedBarcodeExtractor.ProductImage("<meta property=\"og:image\" content=\"/media/p1.jpg\">", "https://site.com/urun/x"));
        // Locations are trimmed and entity-decoded, a URL differing only in case from an earlier
        // one is dropped, and lastmod is kept when present.
        var urls = TrustedBarcodeExtractor.ParseSitemap(
            "<url><loc> https://a.com/x?a=1&amp;b=2 </loc><lastmod>2024-01-01</lastmod></url><url><loc>https://A.com/X?a=1&amp;b=2</loc></url><url><loc>https://a.com/y</loc></url>");
        Assert.Equal(new[] { new SitemapUrl("https://a.com/x?a=1&b=2", "2024-01-01"), new SitemapUrl("https://a.com/y", null) }, urls);
    }

    private const string ShopPage = "<script type=\"application/ld+json\">{\"@type\":\"Product\",\"name\":\"Bioderma Sensibio H2O 500 ml\"," +
        "\"gtin13\":\"3401345935571\",\"image\":\"https://cdn.x.com/p.jpg\",\"brand\":{\"@type\":\"Brand\",\"name\":\"Bioderma\"}}</script>";

    [Theory]
    [InlineData(DermoeczanemCatalog.SourceCode)]
    [InlineData(EczasepetiCatalog.SourceCode)]
    [InlineData(ReceteCatalog.SourceCode)]
    public void Shop_pages_give_a_secondary_product(string code)
    {
        // The three parsers share one signature, so one set of assertions checks all of them:
        // JSON-LD fills every field including the 500 ml pack, a bare title gives its first word
        // as brand, and an empty page gives null.
        Func<string, string, SecondaryProduct?> parse = code switch
        {
            DermoeczanemCatalog.SourceCode => DermoeczanemCatalog.Parse,
            EczasepetiCatalog.SourceCode => EczasepetiCatalog.Parse,
            _ => ReceteCatalog.Parse,
        };
        Assert.Equal(new SecondaryProduct(code, "Bioderma Sensibio H2O 500 ml", "Bioderma", "3401345935571", "https://x.com/p", "500 ml", null, "https://cdn.x.com/p.jpg"),
            parse(ShopPage, "https://x.com/p"));
        Assert.Equal("Avene", parse("<title>Avene Krem</title>", "https://x.com/p")!.Brand);
        Assert.Null(parse("<p></p>", "https://x.com/p"));
        Assert.True(EczasepetiCatalog.IsProductSitemap("https://www.eczasepeti.com/Sitemap/Products/1.xml"));
    }

    [Fact]
    public void Swalif_reads_image_title_and_brand()
    {
        // The extractor falls back to og:image and og:title with no brand, and returns the default
        // tuple for empty input.
        Assert.Equal(("https://cdn.x.com/p.jpg", "Bioderma Sensibio H2O 500 ml", "Bioderma"), SwalifImageExtractor.Extract(ShopPage));
        Assert.Equal(("https://x.com/o.png", "Og", (string?)null),
            SwalifImageExtractor.Extract("<meta property=\"og:image\" content=\"https://x.com/o.png\"><meta property=\"og:title\" content=\"Og\">"));
        Assert.Equal(default, SwalifImageExtractor.Extract(""));
    }

    /// <summary>
    /// The group naming this agent or * applies; a longer Allow beats a shorter Disallow, stacked
    /// User-agent lines share one group, comment lines are skipped, and p/no is refused.
    /// </summary>
    [Theory]
    [InlineData("User-agent: *\nDisallow:", "/x", true)]
    [InlineData("User-agent: *\nDisallow: /p\nAllow: /p/ok", "/p/ok", true)]
    [InlineData("User-agent: *\nDisallow: /p\nAllow: /p/ok", "p/no", false)]
    [InlineData("User-agent: EczaneBot\nUser-agent: OtherBot\nDisallow: /private", "/private", false)]
    [InlineData("User-agent: *\nDisallow: /a\n\nUser-agent: Googlebot\nDisallow: /b", "/b", true)]
    [InlineData("# c\nUser-agent: *\nDisallow: /a\n\nUser-agent: Googlebot\nDisallow: /b", "/a/1", false)]
    public void Robots_rules_follow_the_agent_groups(string content, string path, bool allowed) =>
        Assert.Equal(allowed, RobotsTxtRules.Parse(content, "EczaneBot/1.0").IsAllowed(path));

    [Fact]
    public void Sancak_csv_is_read_with_header_swapped_columns_and_duplicates()
    {
        // The header is skipped, swapped barcode and name columns are recognised, the third row's
        // supplier becomes the passed default, and the repeated barcode keeps only its first row.
        var rows = SancakManufacturerCatalog.ParseCsv(
            "Ürün;Barkod;Tedarikçi\n\"Parol 500 mg 20 tablet\";\"8699514010019\";\"Atabay\"\n4006381333931;Ocean Kids;123\nParol;8699514010019\n", "Sancak");
        Assert.Equal(new SancakManufacturerRow[] { new("Parol 500 mg 20 tablet", "8699514010019", "Atabay"), new("Ocean Kids", "4006381333931", "Sancak") }, rows);
    }

    [Fact]
    public void Sancak_csv_round_trips_quotes_and_reads_windows_1254()
    {
        SancakManufacturerRow[] rows = [new("Ocean \"Kids\" Şurup 150 ml", "4006381333931", "Ocean; Co")];
        // Fields holding quotes or semicolons survive a WriteCsv then ParseCsv round trip
        // unchanged.
        Assert.Equal(rows, SancakManufacturerCatalog.ParseCsv(SancakManufacturerCatalog.WriteCsv(rows)));
        // Code page 1254 needs the CodePages provider registered; the byte overload decodes it
        // with or without a header row.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var bytes = Encoding.GetEncoding(1254).GetBytes("Çörek Şurup;8699514010019");
        Assert.Equal("Çörek Şurup", SancakManufacturerCatalog.ParseCsv(bytes).Single().ProductName);
        var withHeader = Encoding.GetEncoding(1254).GetBytes("Ürün;Barkod\nÇörek Şurup;8699514010019");
        Assert.Equal("Çörek Şurup", SancakManufacturerCatalog.ParseCsv(withHeader).Single().ProductName);
    }

    [Fact]
    public void Sancak_pages_give_manufacturers_items_and_export_state()
    {
        var token = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"ManufacturerID\":12,\"Name\":\"Atabay\"}"));
        // Manufacturers sharing a token collapse to the first link's text, ID 12 comes from the
        // token's JSON, and the last link is dropped.
        Assert.Equal(new[] { new SancakManufacturer(12, "Atabay İlaç", token) }, SancakManufacturerCatalog.ParseManufacturers(
            $"<a data-value=\"{token}\">Atabay İlaç</a><a data-value=\"{token}\">Atabay</a><a data-value=\"e30=\">x</a>"));
        Assert.Equal("Parol & Co", SancakManufacturerCatalog.ParseItemsHtml(
            "<td class=\"text_column\">8699514010019</td> <td class=\"text_column\"> Parol &amp; Co </td>").Single().ProductName);
        // Both requestData and totalData are needed; with one missing the result is null.
        Assert.Equal(new SancakExportJob("YWJj=", 42), SancakManufacturerCatalog.ParseExportJob("var requestData = 'YWJj='; var totalData = 42;"));
        Assert.Null(SancakManufacturerCatalog.ParseExportJob("var totalData = 42"));
        Assert.Equal("xyz", SancakManufacturerCatalog.ParseBeforeRequest("<input id=\"beforeRequest\" value=\"xyz\">"));
        // The last page is the highest number in the pager calls, and 1 when there are none.
        Assert.Equal(5, SancakManufacturerCatalog.ParseLastPage("GetManufacturerItems(2) GetManufacturerItems(5)"));
        Assert.Equal(1, SancakManufacturerCatalog.ParseLastPage(""));
        Assert.True(SancakManufacturerCatalog.IsIdentityUrl(SancakManufacturerCatalog.ManufacturerItemsUrl));
        // A result URL is returned only when Result is true; malformed JSON gives null.
        Assert.Equal("f.csv", SancakManufacturerCatalog.ParseExportResultUrl("{\"Result\":true,\"ResultUrl\":\"f.csv\"}"));
        Assert.Null(SancakManufacturerCatalog.ParseExportResultUrl("{\"Result\":false,\"ResultUrl\":\"f.csv\"}"));
        Assert.Null(SancakManufacturerCatalog.ParseExportResultUrl("{"));
    }

    /// <summary>
    /// Known short names map to full brands first, then a hint is title-cased, and otherwise the
    /// name's first word is used.
    /// </summary>
    [Theory]
    [InlineData("NB Omega 3", null, "Nature's Bounty")]
    [InlineData("Nbl Krem", null, "NBL")]
    [InlineData("Xyz Krem", "ATABAY İLAÇ", "Atabay İlaç")]
    [InlineData("Xyz Krem", null, "Xyz")]
    public void InferBrand_uses_known_names_then_the_hint_then_the_first_word(string name, string? hint, string brand) =>
        Assert.Equal(brand, SancakManufacturerCatalog.InferBrand(name, hint));

    [Fact]
    public void Sancak_row_becomes_a_secondary_product() =>
        Assert.Equal(new SecondaryProduct("SANCAK", "Parol 500 mg 20 tablet", "Atabay", "8699514010019",
                SancakManufacturerCatalog.ManufacturerItemsUrl + "?ean=8699514010019", "20 tablet", null, null),
            SancakManufacturerCatalog.ToProduct(new("Parol 500 mg 20 tablet", "8699514010019", "Atabay")));
}
