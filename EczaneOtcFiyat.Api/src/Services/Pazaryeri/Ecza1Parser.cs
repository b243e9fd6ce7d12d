/*
 * Turns Ecza1's JSON replies into models. The product search (Product/GetProductList) answers
 * { "Data": [ { "Id", "Name", "UserProductCount", "MinPrice" } ] }; a product's listings
 * (Shop/SearchSiteProductListUserProducts) answer { "Data": [ { "UserName", "PharmacyName",
 * "IsWarehouse", "Stock", "ExpirationDate", "Price", "Campaign" } ] }. A product without an id and
 * a listing with a known stock of zero or less are skipped, as in CapsuleParser.
 */
using System.Text.Json;
using EczaneOtcFiyat.Api.Models;

namespace EczaneOtcFiyat.Api.Services.Pazaryeri;

/// <summary>
/// Reads Ecza1 replies through the PazaryeriJson readers, so a missing Data array or field gives an
/// empty list or a null value instead of an exception. Urunler turns the product search into
/// candidates. Ilanlar turns one product's listings into summaries with seller, seller type, stock,
/// expiry, price and one note line. Prices of zero or less become null.
/// </summary>
internal static class Ecza1Parser
{
    public static IReadOnlyList<Ecza1Urun> Urunler(JsonElement kok)
    {
        var sonuc = new List<Ecza1Urun>();
        foreach (var p in PazaryeriJson.Dizi(PazaryeriJson.Al(kok, "Data")))
        {
            // Tam accepts only a whole number in int range, sent as a number or a numeric string,
            // so an id of 12.5 or "abc" drops the product.
            if (PazaryeriJson.Tam(PazaryeriJson.Al(p, "Id")) is not { } id) continue;
            // A missing UserProductCount reads as 0.
            sonuc.Add(new Ecza1Urun(
                id,
                PazaryeriJson.Metin(PazaryeriJson.Al(p, "Name")) ?? string.Empty,
                PazaryeriJson.Tam(PazaryeriJson.Al(p, "UserProductCount")) ?? 0,
                PazaryeriIlanYardimcisi.PozitifFiyat(PazaryeriJson.Ondalik(PazaryeriJson.Al(p, "MinPrice")))));
        }
        return sonuc;
    }

    public static IReadOnlyList<PazaryeriIlanOzeti> Ilanlar(JsonElement kok)
    {
        var sonuc = new List<PazaryeriIlanOzeti>();
        foreach (var l in PazaryeriJson.Dizi(PazaryeriJson.Al(kok, "Data")))
        {
            var stok = PazaryeriJson.Tam(PazaryeriJson.Al(l, "Stock"));
            // An absent or non-integer stock reads as null, which this pattern does not match, so
            // that listing is kept with unknown stock.
            if (stok is <= 0) continue;
            var kullanici = PazaryeriJson.Metin(PazaryeriJson.Al(l, "UserName"));
            var eczane = PazaryeriJson.Metin(PazaryeriJson.Al(l, "PharmacyName"));
            // For example, no UserName but a PharmacyName makes the pharmacy name the seller.
            var satici = kullanici ?? eczane ?? "Satıcı";
            // A true IsWarehouse wins over the company-title test. The pharmacy name joins the
            // campaign note only when it differs from the seller, ignoring case, so it is never
            // shown twice.
            sonuc.Add(new PazaryeriIlanOzeti
            {
                SaticiAdi = satici,
                SaticiTipi = PazaryeriJson.Mantik(PazaryeriJson.Al(l, "IsWarehouse")) == true
                    ? PazaryeriSaticiTipi.Depo
                    : PazaryeriIlanYardimcisi.FirmaUnvaniMi(eczane)
                        ? PazaryeriSaticiTipi.Eczane
                        : PazaryeriSaticiTipi.Belirsiz,
                StokAdedi = stok,
                Miad = PazaryeriJson.Tarih(PazaryeriJson.Al(l, "ExpirationDate")),
                Fiyat = PazaryeriIlanYardimcisi.PozitifFiyat(PazaryeriJson.Ondalik(PazaryeriJson.Al(l, "Price"))),
                Ek = PazaryeriIlanYardimcisi.EkBilgi(
                    eczane is not null && !string.Equals(eczane, satici, StringComparison.OrdinalIgnoreCase) ? eczane : null,
                    PazaryeriJson.Metin(PazaryeriJson.Al(l, "Campaign"))),
            });
        }
        return sonuc;
    }
}
