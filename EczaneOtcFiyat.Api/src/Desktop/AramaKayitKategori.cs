/*
 * How a product reached the board and the search history: scanned or typed as a barcode, or picked
 * from a name search.
 */
namespace EczaneOtcFiyat.Api.Desktop;

public enum AramaKayitKategori
{
    Barkod,
    Isim
}
