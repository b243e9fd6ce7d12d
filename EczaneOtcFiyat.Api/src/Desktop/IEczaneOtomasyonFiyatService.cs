/*
 * The pharmacy automation that the chosen price is handed to: the settings page lists the supported
 * types and keeps the one the pharmacist picks.
 */
namespace EczaneOtcFiyat.Api.Desktop;

/// <summary>Fiyatın aktarılacağı eczane otomasyonu.</summary>
public enum EczaneOtomasyonTipi
{
    Tebeos,
    Botanik,

    /// <summary>Otomasyona yazmadan yalnız panoya kopyalar.</summary>
    GenelYapistir
}

/// <summary>Desteklenen otomasyonlar ve seçili olanı.</summary>
public interface IEczaneOtomasyonFiyatService
{
    IEnumerable<EczaneOtomasyonTipi> DesteklenenTipler { get; }

    EczaneOtomasyonTipi SeciliTip { get; }

    void SetTip(EczaneOtomasyonTipi tip);
}
