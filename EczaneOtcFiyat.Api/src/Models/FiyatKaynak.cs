/*
 * The price sources the program queries. The depot and marketplace names are exactly the keys of
 * ScraperSourceCatalog.All (health, settings and depot keys parse them by name); Tebrp and
 * MerkeziFiyat are the two PSF sources that have no site of their own.
 */
namespace EczaneOtcFiyat.Api.Models;

public enum FiyatKaynak
{
    Tebrp,
    MerkeziFiyat,
    SancakEcza,
    AllianceDepo,
    SelcukEcza,
    BekDepo,
    NevzatEcza,
    Farmazon,
    FarmazonRx,
    Ecza1,
    FarmaBorsa,
    Capsule,
    Novadan,
}

/// <summary>Kaynağın bildirdiği stok durumu.</summary>
public enum StokDurumu
{
    Bilinmiyor,
    Var,
    Yok,
}

/// <summary>Pazaryeri ilanını verenin türü.</summary>
public enum PazaryeriSaticiTipi
{
    Belirsiz,
    Depo,
    Eczane,
}
