/*
 * Answers what the signed-in user may do, from the licence session: the owner holds every
 * permission, a staff user holds the keys the session lists. It also lists the settings pages in
 * the order the settings menu shows them and names the first one the user may open. Changed is
 * raised whenever the session changes.
 */
using EczaneOtcFiyat.Api.Services.Auth;

namespace EczaneOtcFiyat.Api.Desktop;

public sealed class UserAccessService : IDisposable
{
    /// <summary>Ayarlar menüsünün sayfaları, gösterilme sırasıyla; izni boş olan herkese açıktır.</summary>
    public static IReadOnlyList<(string Path, string Baslik, string? Izin)> AyarSayfalari { get; } =
    [
        ("/ayarlar/gorunum", "Görünüm", null),
        ("/ayarlar/otomasyon", "Otomasyon", null),
        ("/ayarlar/mobil", "Mobil Cihazlar", null),
        ("/ayarlar/iletisim", "İletişim", null),
        ("/ayarlar/hakkinda", "Hakkında", null)
    ];

    private readonly ILicenseAuthService _auth;

    public UserAccessService(ILicenseAuthService auth)
    {
        _auth = auth;
        _auth.StateChanged += OnAuthChanged;
    }

    public event Action? Changed;

    public bool IsOwner => _auth.IsAuthenticated && _auth.Current!.IsOwner;

    public string? DisplayName => _auth.Current?.UserDisplayName;

    public string RoleLabel => IsOwner
        ? "Eczacı"
        : string.IsNullOrWhiteSpace(_auth.Current?.RoleName) ? "Personel" : _auth.Current!.RoleName!.Trim();

    /// <summary>Ayarlar'da kullanıcının açabileceği ilk sayfa.</summary>
    public string FirstSettingsPath =>
        AyarSayfalari.FirstOrDefault(s => s.Izin is null || Has(s.Izin)).Path ?? AyarSayfalari[0].Path;

    /// <summary>Sahip her izne sahiptir; alt kullanıcı oturumda listelenen izinlere.</summary>
    public bool Has(string permission)
    {
        if (!_auth.IsAuthenticated)
            return false;

        var session = _auth.Current!;
        return session.IsOwner || session.Permissions.Contains(permission, StringComparer.OrdinalIgnoreCase);
    }

    private void OnAuthChanged() => Changed?.Invoke();

    public void Dispose() => _auth.StateChanged -= OnAuthChanged;
}
