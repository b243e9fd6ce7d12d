using EczaneOtcFiyat.Shared.Auth;

namespace EczaneOtcFiyat.Api.Services.Auth;

/// <summary>
/// Oturum açmış hesabın iletişim bilgileri: profili okur, e-posta ve telefon değişikliği için
/// sunucudan kayıtlı e-posta adresine link gönderilmesini ister.
/// </summary>
public interface IAccountService
{
    /// <summary>Sunucudaki profil; oturum yoksa ya da sunucuya ulaşılamazsa null.</summary>
    Task<AccountProfileDto?> GetProfileAsync();

    /// <summary>E-posta değişiklik linki ister (Success/Error: UI'a gösterilecek metin).</summary>
    Task<(bool Ok, string? Success, string? Error)> RequestEmailChangeAsync();

    /// <summary>Telefon değişiklik linki ister (Success/Error: UI'a gösterilecek metin).</summary>
    Task<(bool Ok, string? Success, string? Error)> RequestPhoneChangeAsync();
}
