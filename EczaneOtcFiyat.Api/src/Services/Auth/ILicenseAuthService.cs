using EczaneOtcFiyat.Shared.Auth;

namespace EczaneOtcFiyat.Api.Services.Auth;

/// <summary>
/// Lisans sunucusundaki oturum: ekranlar ve servisler oturumu, kilit durumunu ve değişimini buradan okur.
/// </summary>
public interface ILicenseAuthService
{
    /// <summary>Açık oturum; oturum yoksa null.</summary>
    PharmacySessionDto? Current { get; }

    bool IsAuthenticated { get; }

    /// <summary>Oturum açık ama lisans uygulamanın kullanılmasına izin vermiyor.</summary>
    bool IsLocked { get; }

    event Action? StateChanged;

    /// <summary>Oturumu lisans sunucusundan tazeler; sunucu reddederse oturum kapanır.</summary>
    Task RefreshSessionAsync();
}
