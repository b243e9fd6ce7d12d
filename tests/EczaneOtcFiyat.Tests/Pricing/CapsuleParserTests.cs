using System.Text.Json;
using EczaneOtcFiyat.Api.Models;
using EczaneOtcFiyat.Api.Services.Pazaryeri;

namespace EczaneOtcFiyat.Tests.Pricing;

public sealed class CapsuleParserTests
{
    [Theory]
    // The first positive of effective, discounted, list price; pharmacy title; every note.
    [InlineData("""{"seller":{"name":"Ada","pharmacyName":"Ada Eczanesi","min_order_price":250,"point":4.56},"stock":5,"price":100,"discounted_price":90,"effective_price":0,"estimated_delivery_days":2,"campaign":{"discount_value":10,"discount_type":"percentage"}}""",
        "Ada|Eczane|90|5|Ada Eczanesi · Liste 100,00 ₺ · Kampanya %10 · Min. sipariş 250,00 ₺ · Puan 4,6 · ~2 gün teslim")]
    // A local depot; an amount-off campaign.
    [InlineData("""{"seller":{"name":"Depo X","is_yereldepo":true},"effective_stock":3,"price":70,"campaign":{"discount_value":5,"discount_type":"amount"}}""",
        "Depo X|Depo|70|3|Kampanya -5,00 ₺")]
    // Nothing known: default seller, no price, unknown stock kept.
    [InlineData("""{"seller":{},"price":-1}""", "Satıcı|Belirsiz|||")]
    // effective_stock 0 wins over stock and drops the listing.
    [InlineData("""{"seller":{"name":"Y"},"effective_stock":0,"stock":9,"price":50}""", null)]
    public void Listing_rules(string json, string? beklenen)
    {
        using var doc = JsonDocument.Parse(json);

        var ilan = CapsuleParser.IlanEslestir(doc.RootElement);

        Assert.Equal(beklenen, ilan is null ? null : $"{ilan.SaticiAdi}|{ilan.SaticiTipi}|{ilan.Fiyat}|{ilan.StokAdedi}|{ilan.Ek}");
    }

    [Fact]
    public void Listings_page_keeps_stocked_ones_and_reads_has_more()
    {
        using var doc = JsonDocument.Parse("""{"data":{"listings":[{"stock":1,"price":5},{"stock":0}],"pagination":{"has_more":true}}}""");

        var (ilanlar, dahaFazla) = CapsuleParser.Ilanlar(doc.RootElement);

        Assert.Equal((1, true), (ilanlar.Count, dahaFazla));
    }
}
