/*
 * The depot and marketplace sign-in settings, bound from the "DepoAyarlari" configuration section
 * (reloaded on change, so IOptionsMonitor subscribers see new values). One property per depot,
 * named as its FiyatKaynak key; Alliance and Nevzat also carry the pharmacy link code.
 */
namespace EczaneOtcFiyat.Api.Configuration;

public sealed class DepoAyarlari
{
    public DepoBaglantiAyarlari BekDepo { get; set; } = new();
    public DepoBaglantiAyarlari SelcukEcza { get; set; } = new();
    public AllianceBaglantiAyarlari NevzatEcza { get; set; } = new();
    public AllianceBaglantiAyarlari AllianceDepo { get; set; } = new();
    public DepoBaglantiAyarlari SancakEcza { get; set; } = new();
    public DepoBaglantiAyarlari Farmazon { get; set; } = new();
    public DepoBaglantiAyarlari Ecza1 { get; set; } = new();
    public DepoBaglantiAyarlari FarmaBorsa { get; set; } = new();
    public DepoBaglantiAyarlari Capsule { get; set; } = new();
    public DepoBaglantiAyarlari Novadan { get; set; } = new();
}

/// <summary>Bir deponun giriş bilgisi ve (boşsa varsayılan) site adresi.</summary>
public class DepoBaglantiAyarlari
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? BaseUrl { get; set; }
}

/// <summary>Eczane bağlantı kodu da isteyen depolar (Alliance, Nevzat).</summary>
public sealed class AllianceBaglantiAyarlari : DepoBaglantiAyarlari
{
    public string LinkCode { get; set; } = string.Empty;
}

public static class DepoCredentialHelper
{
    /// <summary>Kullanıcı adı ve şifrenin ikisi de dolu mu.</summary>
    public static bool HasUsernamePassword(DepoBaglantiAyarlari? ayarlar) =>
        ayarlar is not null
        && !string.IsNullOrWhiteSpace(ayarlar.Username)
        && !string.IsNullOrWhiteSpace(ayarlar.Password);
}
