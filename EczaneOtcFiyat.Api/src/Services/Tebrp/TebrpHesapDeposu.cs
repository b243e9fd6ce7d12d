/*
 * The TEBRP account of each user who signs in on this computer, keyed by the user's e-mail, in one
 * file in the app-data folder encrypted with DPAPI for the current Windows user, as
 * KayitliGirisDeposu keeps the sign-in passwords. DepotCredentialService moves the old shared
 * "Tebrp" record of the account here. A file that cannot be read counts as empty and a failed
 * write is swallowed; where DPAPI does not exist (not Windows) nothing is kept.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Services.Auth;

namespace EczaneOtcFiyat.Api.Services.Tebrp;

/// <summary>Kullanıcıya özel TEBRP hesap deposu.</summary>
public interface ITebrpHesapDeposu
{
    /// <summary>Oturumdaki kullanıcının anahtarı (sadeleştirilmiş e-posta); oturum yoksa null.</summary>
    string? KullaniciAnahtari { get; }

    /// <summary>Bu kullanıcının kayıtlı TEBRP hesabı; yoksa null.</summary>
    TebrpHesap? Mevcut { get; }

    void Kaydet(string username, string password);
}

public sealed record TebrpHesap(string Username, string Password);

public sealed class TebrpHesapDeposu : ITebrpHesapDeposu
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EczaneOtcFiyat.TebrpHesap.v1");

    private readonly ILicenseAuthService _auth;
    private readonly string _path;
    private readonly object _kilit = new();

    public TebrpHesapDeposu(ILicenseAuthService auth, string? path = null)
    {
        _auth = auth;
        _path = path ?? Path.Combine(DesktopAppBootstrap.GetAppDataDirectory(), "tebrp-hesaplari.bin");
    }

    public string? KullaniciAnahtari =>
        LoginPreferencesStore.EpostaSadelestir(_auth.Current?.Email) is { Length: > 0 } anahtar ? anahtar : null;

    public TebrpHesap? Mevcut
    {
        get
        {
            var anahtar = KullaniciAnahtari;
            lock (_kilit)
            {
                return anahtar is null ? null : Oku().GetValueOrDefault(anahtar);
            }
        }
    }

    public void Kaydet(string username, string password)
    {
        if (KullaniciAnahtari is not { } anahtar || !OperatingSystem.IsWindows())
        {
            return;
        }
        lock (_kilit)
        {
            try
            {
                var hesaplar = Oku();
                hesaplar[anahtar] = new TebrpHesap(username, password);
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllBytes(_path, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(hesaplar), Entropy, DataProtectionScope.CurrentUser));
            }
            catch
            {
                // diske yazılamazsa hesap saklanmaz.
            }
        }
    }

    private Dictionary<string, TebrpHesap> Oku()
    {
        try
        {
            if (OperatingSystem.IsWindows() && File.Exists(_path))
            {
                var acik = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<Dictionary<string, TebrpHesap>>(acik) ?? new();
            }
        }
        catch
        {
            // bozuk/okunamaz depo boş kabul edilir.
        }
        return new();
    }
}
