/*
 * The two account types the sign-in screen offers: the pharmacy's owner, and a staff user of that
 * pharmacy. LoginPreferencesStore writes the last one used by name and reads it back.
 */
namespace EczaneOtcFiyat.Api.Services.Auth;

/// <summary>Giriş ekranının hesap türü.</summary>
public enum LoginMode
{
    /// <summary>Eczane sahibi (eczacı).</summary>
    Owner,

    /// <summary>Eczanenin personeli (alt kullanıcı).</summary>
    Staff
}
