/*
 * Turns Capsule marketplace JSON into candidate products, a single product and seller listings.
 * Each method takes an already parsed root and walks a fixed path under data: products for search
 * candidates, product for one product's detail, and listings plus pagination for one page of
 * sellers. Ilanlar applies IlanEslestir to each listing; IlanEslestir picks the price, drops
 * listings with a known stock of zero or less, and gathers extra notes through
 * PazaryeriIlanYardimcisi. GorselBarkodu works on its own and takes a barcode from an image URL.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using EczaneOtcFiyat.Api.Models;

namespace EczaneOtcFiyat.Api.Services.Pazaryeri;

/// <summary>
/// Capsule JSON yanıtlarını sayfa modellerine çevirir. İlan fiyatı pozitif olan ilk alandan
/// seçilir: effective_price, discounted_price, price.
/// </summary>
internal static class CapsuleParser
{
    /// <summary>
    /// A fixed Turkish culture formats the seller score, so the output does not depend on the
    /// server's culture; a point of 4.56 prints as "4,6".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    // Ürün görsel URL'sinin sonundaki barkod: .../{barkod}.jpg
    private static readonly Regex GorselBarkodDeseni = new(
        @"/(\d{8,14})\.[A-Za-z0-9]+(?:\?.*)?$", RegexOptions.Compiled);

    /// <summary>
    /// Entries with a blank slug or no id are skipped. A missing name becomes empty and a missing
    /// products_count becomes 0.
    /// </summary>
    public static IReadOnlyList<CapsuleAday> Adaylar(JsonElement kok)
    {
        var sonuc = new List<CapsuleAday>();
        foreach (var p in PazaryeriJson.Dizi(PazaryeriJson.Yol(kok, "data", "products")))
        {
            var slug = PazaryeriJson.Metin(PazaryeriJson.Al(p, "slug"));
            var id = PazaryeriJson.Tam(PazaryeriJson.Al(p, "id"));
            if (string.IsNullOrWhiteSpace(slug) || id is null)
                continue;
            sonuc.Add(new CapsuleAday(
                id.Value,
                PazaryeriJson.Metin(PazaryeriJson.Al(p, "name")) ?? string.Empty,
                slug,
                PazaryeriJson.Metin(PazaryeriJson.Al(p, "image")),
                PazaryeriJson.Tam(PazaryeriJson.Al(p, "products_count")) ?? 0));
        }
        return sonuc;
    }

    /// <summary>Görsel URL'sindeki barkod — ürün detayı barkod döndürmezse geri düşüş.</summary>
    public static string? GorselBarkodu(string? gorselUrl)
    {
        if (string.IsNullOrWhiteSpace(gorselUrl)) return null;
        // The match must reach the end of the URL: a slash, 8 to 14 digits, a file extension and
        // an optional query. So "/img/12345678.png?x=1" yields "12345678", while digits elsewhere
        // in the path are ignored.
        var m = GorselBarkodDeseni.Match(gorselUrl);
        return m.Success ? m.Groups[1].Value : null;
    }

    public static CapsuleUrun? Urun(JsonElement kok)
    {
        var p = PazaryeriJson.Yol(kok, "data", "product");
        var slug = PazaryeriJson.Metin(PazaryeriJson.Al(p, "slug"));
        var id = PazaryeriJson.Tam(PazaryeriJson.Al(p, "id"));
        // Uses the same identity rule as Adaylar: without both a slug and an id there is no
        // product. The barcode itself may still be null.
        if (string.IsNullOrWhiteSpace(slug) || id is null) return null;
        return new CapsuleUrun(
            id.Value,
            PazaryeriJson.Metin(PazaryeriJson.Al(p, "name")) ?? string.Empty,
            slug,
            PazaryeriJson.Metin(PazaryeriJson.Al(p, "barcode")),
            // SFI — yalnızca pozitif değer alınır.
            PazaryeriIlanYardimcisi.PozitifFiyat(
                PazaryeriJson.Ondalik(PazaryeriJson.Al(p, "suggested_retail_price"))));
    }

    /// <summary>
    /// Kalem detayındaki ilanlar ve sonraki sayfanın olup olmadığı.
    /// </summary>
    public static (IReadOnlyList<PazaryeriIlanOzeti> Ilanlar, bool DahaFazlaVarMi) Ilanlar(
        JsonElement kok)
    {
        var ilanlar = new List<PazaryeriIlanOzeti>();
        foreach (var l in PazaryeriJson.Dizi(PazaryeriJson.Yol(kok, "data", "listings")))
        {
            var ilan = IlanEslestir(l);
            if (ilan is not null)
                ilanlar.Add(ilan);
        }
        // Only an explicit true counts. A missing or false has_more ends paging, so a response
        // without pagination is treated as the last page.
        var dahaFazla =
            PazaryeriJson.Mantik(
                PazaryeriJson.Yol(kok, "data", "pagination", "has_more")) == true;
        return (ilanlar, dahaFazla);
    }

    /// <summary>
    /// Capsule listing kaydı → vitrin ilanı. Stok için effective_stock yoksa stock okunur;
    /// stoku sıfır veya altında olan ilan atlanır.
    /// </summary>
    public static PazaryeriIlanOzeti? IlanEslestir(JsonElement l)
    {
        var seller = PazaryeriJson.Al(l, "seller");
        var ham = PazaryeriJson.Metin(PazaryeriJson.Al(seller, "name"));
        var eczane = PazaryeriJson.Metin(PazaryeriJson.Al(seller, "pharmacyName"));
        var satici = ham ?? eczane ?? "Satıcı";
        var stok =
            PazaryeriJson.Tam(PazaryeriJson.Al(l, "effective_stock"))
            ?? PazaryeriJson.Tam(PazaryeriJson.Al(l, "stock"));
        // A null stock does not match the <= 0 pattern. A listing with neither effective_stock nor
        // stock is therefore kept with StokAdedi null, and only a known zero or negative count
        // drops it.
        if (stok is <= 0)
            return null; // stoksuz ilan alışveriş listesini boşuna büyütür

        var fiyat = PazaryeriJson.Ondalik(PazaryeriJson.Al(l, "price"));
        var indirimli = PazaryeriJson.Ondalik(PazaryeriJson.Al(l, "discounted_price"));
        // The fields are tried in the order effective_price, discounted_price, price. The first
        // one that PozitifFiyat passes wins, and Fiyat is null when none passes.
        var teslim =
            PazaryeriIlanYardimcisi.PozitifFiyat(
                PazaryeriJson.Ondalik(PazaryeriJson.Al(l, "effective_price")))
            ?? PazaryeriIlanYardimcisi.PozitifFiyat(indirimli)
            ?? PazaryeriIlanYardimcisi.PozitifFiyat(fiyat);

        return new PazaryeriIlanOzeti
        {
            SaticiAdi = satici,
            SaticiTipi = PazaryeriJson.Mantik(PazaryeriJson.Al(seller, "is_yereldepo")) == true
                ? PazaryeriSaticiTipi.Depo
                : PazaryeriIlanYardimcisi.FirmaUnvaniMi(eczane)
                    ? PazaryeriSaticiTipi.Eczane
                    : PazaryeriSaticiTipi.Belirsiz,
            StokAdedi = stok,
            Miad = PazaryeriJson.Tarih(PazaryeriJson.Al(l, "expiry_date")),
            Fiyat = teslim,
            Ek = PazaryeriIlanYardimcisi.EkBilgi(
                !string.IsNullOrWhiteSpace(eczane) && !string.Equals(eczane, satici, StringComparison.OrdinalIgnoreCase)
                    ? eczane
                    : null,
                fiyat is > 0 && teslim is > 0 && fiyat != teslim
                    ? PazaryeriIlanYardimcisi.Para("Liste", fiyat)
                    : null,
                KampanyaMetni(PazaryeriJson.Al(l, "campaign")),
                PazaryeriIlanYardimcisi.Para("Min. sipariş", PazaryeriJson.Ondalik(PazaryeriJson.Al(seller, "min_order_price"))),
                PazaryeriJson.Ondalik(PazaryeriJson.Al(seller, "point")) is > 0
                    ? "Puan " + PazaryeriJson.Ondalik(PazaryeriJson.Al(seller, "point"))!.Value.ToString("0.0", Tr)
                    : null,
                PazaryeriJson.Tam(PazaryeriJson.Al(l, "estimated_delivery_days")) is > 0
                    ? $"~{PazaryeriJson.Tam(PazaryeriJson.Al(l, "estimated_delivery_days"))} gün teslim"
                    : null),
        };
    }

    private static string? KampanyaMetni(JsonElement kampanya)
    {
        // A missing campaign object, or a null or non-positive discount_value, produces no note.
        if (!PazaryeriJson.Var(kampanya)) return null;
        var deger = PazaryeriJson.Ondalik(PazaryeriJson.Al(kampanya, "discount_value"));
        if (deger is null or <= 0)
            return null;
        // A discount_type of "percentage", in any case, shows the value with up to two decimals.
        // Any other type is shown as an amount off in lira, formatted with N2.
        return string.Equals(PazaryeriJson.Metin(PazaryeriJson.Al(kampanya, "discount_type")),
            "percentage", StringComparison.OrdinalIgnoreCase)
            ? $"Kampanya %{PazaryeriIlanYardimcisi.Sayi(deger.Value, "0.##")}"
            : $"Kampanya -{PazaryeriIlanYardimcisi.Sayi(deger.Value, "N2")} ₺";
    }
}
