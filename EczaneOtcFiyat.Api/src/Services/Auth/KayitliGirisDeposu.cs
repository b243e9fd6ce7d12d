/*
 * Keeps up to EnFazla recent sign-in email/password pairs, newest first, in one file encrypted
 * with DPAPI for the current Windows user. Every public method takes _kilit and reads the whole
 * list through Oku. Methods that change the list write it back whole through Yaz. No copy is kept
 * in memory, so each call reflects the file. Emails are normalized with
 * LoginPreferencesStore.EpostaSadelestir before storing or matching.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EczaneOtcFiyat.Api.Desktop;

namespace EczaneOtcFiyat.Api.Services.Auth;

/// <summary>
/// Tek tıkla hesap değiştirmenin kalbi: son girişlerin şifreleri, bu cihazın korunan dosyasında DPAPI ile şifreli
/// tutulur. Atomik yazılır, bozuk dosya boş kabul edilir. Şifreler dahil her şey UTF-8 JSON olarak şifrelenir.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class KayitliGirisDeposu
{
    /// <summary>
    /// The cap is applied after the newest entry is inserted: five stored entries plus a new email
    /// make six, and Take keeps the first five, dropping the oldest.
    /// </summary>
    public const int EnFazla = 5;

    /// <summary>
    /// The same entropy must go to both Protect and Unprotect; if it changes, existing files fail
    /// to decrypt, and Oku then treats them as empty.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EczaneOtcFiyat.KayitliGiris.v1");

    private readonly string _path;
    private readonly object _kilit = new();

    public KayitliGirisDeposu(string? path = null)
    {
        _path = path ?? Path.Combine(DesktopAppBootstrap.GetAppDataDirectory(), "auth.kayitli-girisler.bin");
    }

    /// <summary>Depodaki e-postalar, en son kullanılan başta.</summary>
    public IReadOnlyList<string> Epostalar()
    {
        lock (_kilit)
        {
            // File order is returned as is; Kaydet keeps that order newest first.
            return Oku().Select(k => k.Eposta).ToList();
        }
    }

    /// <summary>Bu e-postanın depodaki şifresi; kayıtlı değilse null.</summary>
    public string? SifreAl(string? eposta)
    {
        var anahtar = LoginPreferencesStore.EpostaSadelestir(eposta);
        // An empty normalized key returns null without reading the file.
        if (anahtar.Length == 0)
        {
            return null;
        }

        lock (_kilit)
        {
            return Oku().FirstOrDefault(k => k.Eposta == anahtar)?.Sifre;
        }
    }

    /// <summary>
    /// Başarılı bir girişten sonra çağrılır: bu e-postanın (varsa eski) kaydı bu şifreyle öne alınır, ardından depo
    /// <see cref="EnFazla"/>'a kırpılır. Boş/e-posta türünde olmayan/boş şifre sessizce yutulur.
    /// </summary>
    public void Kaydet(string? eposta, string? sifre)
    {
        var anahtar = LoginPreferencesStore.EpostaSadelestir(eposta);
        if (anahtar.Length == 0 || !anahtar.Contains('@') || string.IsNullOrEmpty(sifre))
        {
            return;
        }

        lock (_kilit)
        {
            var liste = Oku();
            // Removing before inserting keeps each email at most once, so signing in again with a
            // stored email moves it to the front with the new password.
            liste.RemoveAll(k => k.Eposta == anahtar);
            liste.Insert(0, new Kayit { Eposta = anahtar, Sifre = sifre });
            Yaz(liste.Take(EnFazla).ToList());
        }
    }

    /// <summary>"×" ile tek e-postayı depodan çıkarır.</summary>
    public void Sil(string? eposta)
    {
        // There is no empty-key guard; an empty key matches nothing, because Oku drops entries
        // with blank emails.
        var anahtar = LoginPreferencesStore.EpostaSadelestir(eposta);
        lock (_kilit)
        {
            var liste = Oku();
            // The file is rewritten only when something was actually removed.
            if (liste.RemoveAll(k => k.Eposta == anahtar) > 0)
            {
                Yaz(liste);
            }
        }
    }

    private List<Kayit> Oku()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new List<Kayit>();
            }

            var sifresiz = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            var liste = JsonSerializer.Deserialize<List<Kayit>>(sifresiz) ?? new List<Kayit>();
            // Entries with a blank email or an empty password are dropped on every read.
            return liste.Where(k => !string.IsNullOrWhiteSpace(k.Eposta) && !string.IsNullOrEmpty(k.Sifre)).ToList();
        }
        catch
        {
            // bozuk/okunamaz depo boş kabul edilir.
            return new List<Kayit>();
        }
    }

    private void Yaz(List<Kayit> liste)
    {
        try
        {
            // An empty list deletes the file instead of writing an encrypted empty array.
            if (liste.Count == 0)
            {
                File.Delete(_path);
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var sifresiz = JsonSerializer.SerializeToUtf8Bytes(liste);
            var sifreli = ProtectedData.Protect(sifresiz, Entropy, DataProtectionScope.CurrentUser);
            // The data is written to a temporary file and then moved over the target, so a failure
            // mid-write leaves the previous file intact.
            var gecici = _path + ".tmp";
            File.WriteAllBytes(gecici, sifreli);
            File.Move(gecici, _path, overwrite: true);
        }
        catch
        {
            // diske yazılamazsa giriş akışı bozulmaz.
        }
    }

    private sealed class Kayit
    {
        public string Eposta { get; set; } = string.Empty;

        public string Sifre { get; set; } = string.Empty;
    }
}
