/*
 * Exercises UrunSonucTahtaService alone. It covers adding products, the newest-first visible order
 * against the insertion-order tabs, moving and selecting tabs, opening and closing pages, and
 * which calls raise Changed.
 */
using EczaneOtcFiyat.Api.Desktop;

namespace EczaneOtcFiyat.Tests.Home;

public class UrunSonucTahtaServiceTests
{
    [Fact]
    public void Pages_tabs_order_and_moves_follow_the_board_rules()
    {
        var tahta = new UrunSonucTahtaService();
        var degisiklik = 0;
        tahta.Changed += () => degisiklik++;
        string Id(string barkod) => tahta.GetItems().Single(k => k.Barkod == barkod && k.SayfaNo == tahta.AktifSayfaNo).Id;
        string[] Sira(IEnumerable<string> ids) => ids.Select(id => tahta.GetItems().Single(k => k.Id == id).Barkod!).ToArray();

        foreach (var b in new[] { "A", "B", "C" })
            tahta.EkleUrun(b, AramaKayitKategori.Barkod, b);
        Assert.Equal(["C", "B", "A"], Sira(tahta.GetGorunenSirasi()));
        Assert.Equal(["A", "B", "C"], Sira(tahta.GetSekmeSirasi()));

        // A barcode already on the page under another category is not duplicated; A only moves to
        // the front of the visible order.
        tahta.EkleUrun("A", AramaKayitKategori.Isim, null);
        Assert.Equal(3, tahta.GetItems().Count());
        Assert.Equal(["A", "C", "B"], Sira(tahta.GetGorunenSirasi()));
        // Tasi puts B at A's position, giving B, A, C.
        tahta.Tasi(Id("B"), Id("A"));
        Assert.Equal(["B", "A", "C"], Sira(tahta.GetGorunenSirasi()));
        // Selecting C's tab brings C to the front.
        tahta.SekmeSec(Id("C"));
        Assert.Equal(["C", "B", "A"], Sira(tahta.GetGorunenSirasi()));

        tahta.YeniSayfa();
        // Page 2 starts empty and takes its own A, so the board holds four items across two pages.
        tahta.EkleUrun("A", AramaKayitKategori.Barkod, "A");
        Assert.Equal((2, 4), (tahta.AktifSayfaNo, tahta.GetItems().Count()));
        Assert.Equal(["A"], Sira(tahta.GetGorunenSirasi()));
        tahta.SayfaSec(1);
        // Closing page 1 while on it renumbers page 2 as page 1, leaving only its A.
        tahta.SayfaKapat(1);
        Assert.Equal([1], tahta.SayfaNumaralari());
        Assert.Equal(1, tahta.AktifSayfaNo);
        Assert.Equal(1, Assert.Single(tahta.GetItems()).SayfaNo);
        Assert.Equal(["A"], Sira(tahta.GetGorunenSirasi()));

        // Closing the only page leaves an empty page 1.
        tahta.SayfaKapat(1);
        Assert.Equal([1], tahta.SayfaNumaralari());
        Assert.False(tahta.HasBarkod("A"));

        var once = degisiklik;
        // Only the first limit change raises Changed; setting the same limit again and removing an
        // unknown id raise nothing.
        tahta.GorunenLimitiAyarla(2);
        tahta.GorunenLimitiAyarla(2);
        tahta.Kaldir("yok");
        Assert.Equal((2, once + 1), (tahta.GorunenLimit, degisiklik));
    }
}
