/*
 * Parser tests for two official product sites, the Imuneks catalogue and the Dermokozmetika shop.
 * They feed small HTML strings in and check the barcodes, sizes, Turkish-formatted prices and
 * canonical product URLs that come out. URL helpers are checked for which links count as product
 * pages and how they are canonicalized. Host and barcode helpers are checked for which inputs they
 * accept.
 */
using EczaneOtcFiyat.Catalog;
using EczaneOtcFiyat.PriceCollectors;

namespace EczaneOtcFiyat.Tests.Library;

public class PriceCollectorTests
{
    /// <summary>
    /// Opening markup of one search-result card up to its href, so each hit only appends the URL
    /// and title.
    /// </summary>
    private const string Card = "<div class=\"productWrapper__products__bg\"><h2><a href=\"";
    private const string I = "https://imuneksfarma.com/urun/", D = "https://www.dermokozmetika.com.tr/";

    /// <summary>
    /// Lists two barcodes, each tied to a size, and one price block with a price per size. Prices
    /// use Turkish format, "." for thousands and "," for decimals.
    /// </summary>
    private const string ImuneksPage = "<title>Imuneks D3 - Imuneks Farma</title><h1> Imuneks <b>D3</b> Sprey </h1>" +
        "<p><b>Barkod</b>: 20 ml: 8680176000012, 50 ml: 8680176000029</p>" +
        "<h3>Tavsiye Edilen Satış Fiyatı</h3><div class=\"product__content-dic\">20 ml 1.250 TL<br>50 ml 2.100,50 TL</div>";

    /// <summary>
    /// A barcode is matched to its size and that size to its price: 8680176000012 → 20 ml → "1.250
    /// TL" → 1250. The name joins the tag-stripped h1 with the size.
    /// </summary>
    [Theory]
    [InlineData("8680176000012", 1250, "20 ml")]
    [InlineData("8680176000029", 2100.50, "50 ml")]
    public void ParseProduct_ties_the_listed_price_to_the_barcode_size(string barcode, double price, string size)
    {
        var product = ImuneksOfficialCatalog.ParseProduct(ImuneksPage, "http://www.imuneksfarma.com/urun/d3?x=1", barcode)!;
        Assert.Equal(((decimal)price, size, $"Imuneks D3 Sprey {size}"), (product.Prices.Single().Amount, product.Size, product.ProductName));
        // The source URL is canonicalized: https, no www, no query, trailing slash.
        Assert.Equal((I + "d3/", barcode), (product.SourceUrl, product.Barcode));
    }

    /// <summary>
    /// With no size list, the single price on the page is used. "89,90" reads as 89.90, and "1.250"
    /// as 1250, not 1.25.
    /// </summary>
    [Theory]
    [InlineData("<h1>Imuneks D3</h1>Barkod: 8680176000012<div>89,90 TL</div>", 89.90)]
    [InlineData("<h1>Imuneks D3</h1>Barkod: 8680176000012<div>1.250 TL</div>", 1250)]
    public void ParseProduct_reads_a_sole_price_anywhere_on_the_page(string html, double price) =>
        Assert.Equal((decimal)price, ImuneksOfficialCatalog.ParseProduct(html, I + "d3/", "8680176000012")!.Prices[0].Amount);

    [Theory]
    [InlineData("8680176000099")]
    [InlineData("123")]
    public void ParseProduct_gives_nothing_for_a_barcode_not_on_the_page(string barcode) =>
        Assert.Null(ImuneksOfficialCatalog.ParseProduct(ImuneksPage, I + "d3/", barcode));

    /// <summary>
    /// One row per barcode on the page, each carrying its size. Without an h1, the name comes from
    /// the title before " - ". Null HTML gives an empty list.
    /// </summary>
    [Fact]
    public void ReadCatalogProducts_gives_a_row_per_barcode()
    {
        Assert.Equal(new[] { ("Imuneks D3 Sprey", "8680176000012", (string?)"20 ml"), ("Imuneks D3 Sprey", "8680176000029", "50 ml") },
            ImuneksOfficialCatalog.ReadCatalogProducts(ImuneksPage));
        Assert.Equal("Imuneks D3", ImuneksOfficialCatalog.ReadCatalogProducts("<title>Imuneks D3 - Imuneks Farma</title>Barkod: 8680176000012").Single().Name);
        Assert.Empty(ImuneksOfficialCatalog.ReadCatalogProducts(null));
    }

    /// <summary>
    /// The relative href is resolved against the search page. The second card has an upper-case
    /// host and no trailing slash, so it is the same product and is dropped. A card without a size
    /// span gets a null size.
    /// </summary>
    [Fact]
    public void Search_hits_resolve_to_public_product_urls()
    {
        var hits = ImuneksOfficialCatalog.ParseSearchHits(
            Card + "/urun/d3/\">Imuneks D3</a></h2><span>20 ml</span></div>" +
            Card + "https://IMUNEKSFARMA.com/urun/d3\">Tekrar</a></h2></div>" +
            Card + "https://imuneksfarma.com/urun/c/\">Imuneks C</a></h2></div>",
            "https://imuneksfarma.com/?s=868");
        Assert.Equal(new[] { new ImuneksSearchHit("Imuneks D3", I + "d3/", "20 ml"),
            new ImuneksSearchHit("Imuneks C", I + "c/", null) }, hits);
    }

    /// <summary>
    /// Only root-level /urun/{slug} paths on the Imuneks host survive, stripped of www, query and
    /// fragment. Deeper paths and other hosts give null. CanParseUrl further needs an absolute
    /// https address, so the relative "/urun/d3" converts but is not parseable.
    /// </summary>
    [Theory]
    [InlineData("https://www.imuneksfarma.com/urun/d3?a=1#x", I + "d3/")]
    [InlineData("/urun/d3", I + "d3/")]
    [InlineData(I + "d3/x/", null)]
    [InlineData("https://example.com/urun/d3/", null)]
    public void ToPublicProductUrl_keeps_only_product_pages(string raw, string? expected)
    {
        Assert.Equal(expected, ImuneksOfficialCatalog.ToPublicProductUrl(raw));
        Assert.Equal(expected is not null && raw.StartsWith("https"), ImuneksOfficialCatalog.CanParseUrl(raw));
    }

    [Fact]
    public void Imuneks_hosts_and_barcodes_are_recognised()
    {
        // Host checks ignore case and a leading dot but need the full site name. Barcode helpers
        // ignore spacing, an 11-digit code normalizes to null, and the search URL keeps only the
        // digits.
        Assert.True(ImuneksOfficialCatalog.IsImuneksHost(".IMUNEKSFARMA.com"));
        Assert.False(ImuneksOfficialCatalog.IsImuneksHost("imuneks.com"));
        Assert.True(ImuneksOfficialCatalog.LooksLikeImuneksBarcode("8680 1760 00012"));
        Assert.Null(ImuneksOfficialCatalog.NormalizeBarcode("12345678901"));
        Assert.Equal("https://imuneksfarma.com/?s=868017", ImuneksOfficialCatalog.BuildSearchUrl("868-017"));
    }

    /// <summary>
    /// The h1 carries a " - Avene Türkiye" suffix. Barcode and product code sit in spans found by
    /// their id and class.
    /// </summary>
    private const string DermoPage = "<title>x</title><h1>Avene Cicalfate Krem 40 ml - Avene Türkiye</h1>" +
        "<span id=\"barkod-degeri\">3282770100000</span><span class=\"kopyalanacak-deger\">AV-123</span>";

    [Fact]
    public void ParseIdentity_reads_the_shop_product()
    {
        // The name is the h1 before " - ", with "Avene" as the brand and "40 ml" as the size. The
        // URL is canonicalized to https with www and without query or fragment.
        Assert.Equal(new DermokozmetikaProductIdentity("Avene Cicalfate Krem 40 ml", "Avene", "3282770100000", "AV-123",
                D + "avene-krem", "40 ml"),
            DermokozmetikaCatalog.ParseIdentity(DermoPage, "http://dermokozmetika.com.tr/avene-krem?x=1#y"));
        // An h1 with no suffix, size or spans still parses, leaving the optional fields null. A
        // page with no h1 gives no identity at all.
        var bare = DermokozmetikaCatalog.ParseIdentity("<h1>12 Krem</h1>", D + "k-1")!;
        Assert.Equal((null, null, null, null), (bare.Brand, bare.Barcode, bare.ProductCode, bare.Size));
        Assert.Null(DermokozmetikaCatalog.ParseIdentity("<p></p>", "u"));
    }

    /// <summary>
    /// The secondary parser wraps the same identity under the source key "DERMOKOZMETIKA", with the
    /// last field left null.
    /// </summary>
    [Fact]
    public void Dermokozmetika_secondary_parser_takes_the_identity() =>
        Assert.Equal(new SecondaryProduct("DERMOKOZMETIKA", "Avene Cicalfate Krem 40 ml", "Avene", "3282770100000",
                D + "avene-krem", "40 ml", "AV-123", null),
            DermokozmetikaSecondaryParser.Parse(DermoPage, "https://dermokozmetika.com.tr/avene-krem"));

    /// <summary>
    /// A product page is one path segment on the shop host. "kampanya-" slugs, nested paths and the
    /// brand list page are refused, and the bare host without www is accepted.
    /// </summary>
    [Theory]
    [InlineData("https://dermokozmetika.com.tr/avene-krem", true)]
    [InlineData(D + "kampanya-yaz", false)]
    [InlineData(D + "a/b-c", false)]
    [InlineData(D + "markalar", false)]
    [InlineData("https://example.com/avene-krem", false)]
    public void CanParseUrl_accepts_single_slug_product_pages(string url, bool expected) =>
        Assert.Equal(expected, DermokozmetikaCatalog.CanParseUrl(url));

    [Fact]
    public void Listing_search_and_barcode_rules()
    {
        // Only anchors with a product-title id are read, whatever the attribute order. Campaign
        // links are skipped, and the upper-case duplicate folds into the first URL.
        Assert.Equal(new[] { D + "avene-krem" }, DermokozmetikaCatalog.DiscoverProductUrls(
            "<a id=\"product-title-1\" href=\"/avene-krem\">A</a><a href=\"/kampanya-yaz\" id=\"product-title-2\">K</a>" +
            "<a href=\"/AVENE-KREM\" id=\"product-title-3\">A</a>", D + "arama?q=1"));
        Assert.Equal(DermokozmetikaCatalog.SearchUrlPrefix + "8691234", DermokozmetikaCatalog.BuildSearchUrl("869 123-4"));
        Assert.True(DermokozmetikaCatalog.IsDermokozmetikaHost(".Dermokozmetika.com"));
        // A leading zero is tolerated when comparing barcodes, but "0000001" and "1" still do not
        // match.
        Assert.True(DermokozmetikaCatalog.BarcodesMatch("03282770100000", "3282770100000"));
        Assert.False(DermokozmetikaCatalog.BarcodesMatch("0000001", "1"));
    }
}
