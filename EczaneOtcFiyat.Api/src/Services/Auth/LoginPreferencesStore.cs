/*
 * Keeps the sign-in screen's remembered choices in one JSON file. Every public method takes the
 * instance lock, reads the whole file through Oku, changes a copy with a record `with` expression
 * and writes it all back through Yaz. Oku cleans what it reads: it trims, drops blank or duplicate
 * codes and e-mails, caps each list at five and falls back to defaults, so callers always get a
 * usable LoginPreferences even from a missing or broken file. Yaz swallows every error, so saving
 * never throws to the caller.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using EczaneOtcFiyat.Api.Desktop;

namespace EczaneOtcFiyat.Api.Services.Auth;

/// <summary>Giriş ekranı tercihleri: hesap türü, e-posta ve eczane-kodu hafızası.</summary>
public sealed record LoginPreferences(
    LoginMode Mode,
    bool RememberCode,
    IReadOnlyList<SavedPharmacyCode> Codes,
    bool RememberEmail = true,
    IReadOnlyList<string>? Emails = null)
{
    /// <summary>Dolaptaki e-posta kayıtları.</summary>
    public IReadOnlyList<string> Emails { get; init; } = Emails ?? Array.Empty<string>();
}

/// <summary>
/// Giriş ekranının açılışta hatırladıkları (AppData/.../giris-tercihi.json):
/// son kullanılan hesap türü ve (açıksa) son kullanılan eczane kodları ile e-postalar.
/// Dosya okunamazsa varsayılana düşer — giriş akışı hiçbir zaman takılmaz.
/// </summary>
public sealed class LoginPreferencesStore
{
    /// <summary>Dolapta en çok kaç eczane kodu tutulur (liste + arama).</summary>
    public const int EnFazlaKod = 5;

    /// <summary>Dolapta en çok kaç e-posta tutulur.</summary>
    public const int EnFazlaEposta = 5;

    /// <summary>
    /// Case-insensitive reading lets lowercase keys such as a legacy pharmacyCode bind;
    /// WhenWritingNull keeps the never-set PharmacyCode out of newly written files.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly string _path;
    /// <summary>
    /// Serialises the read-modify-write cycles of this instance so that two saves cannot overwrite
    /// each other's changes; it does not coordinate separate instances on the same path.
    /// </summary>
    private readonly object _kilit = new();

    public LoginPreferencesStore(string? path = null)
    {
        // With no path given, the file lives in the directory returned by the app-data helper.
        _path = path ?? Path.Combine(DesktopAppBootstrap.GetAppDataDirectory(), "giris-tercihi.json");
    }

    public LoginPreferences Load()
    {
        lock (_kilit)
        {
            return Oku();
        }
    }

    /// <summary>
    /// Hesap türünü kaydeder; eczane kodunu da yalnız "beni hatırla" açıkken saklar.
    /// Dolapta en fazla <see cref="EnFazlaKod"/> kod tutulur: son kullanılan
    /// listede çıkar, yalnız unutulanlar aramayla bulunur. Dahilî (ticari) geçiş / "beni
    /// hatırla"ya bakmadan son tercihi de hatırlayıp öne alır.
    /// </summary>
    public void Save(LoginMode mode, string? pharmacyCode, string? pharmacyName, bool rememberCode)
    {
        lock (_kilit)
        {
            LoginPreferences mevcut = Oku();
            // Turning remember off starts from an empty list, so the written file loses every
            // saved code.
            List<SavedPharmacyCode> kodlar = rememberCode ? mevcut.Codes.ToList() : new();
            string kod = Sadelestir(pharmacyCode);
            if (rememberCode && kod.Length > 0)
            {
                // The previous name is kept so that re-saving a known code without a name does not
                // blank it.
                string eskiAd = kodlar.FirstOrDefault(x => x.Code == kod)?.Name ?? string.Empty;
                kodlar.RemoveAll(x => x.Code == kod);
                string ad = (pharmacyName ?? string.Empty).Trim();
                // Most recent first: with A,B,C,D,E saved, saving F gives F,A,B,C,D after the Take
                // below and E drops out, while saving C gives C,A,B,D,E.
                kodlar.Insert(0, new SavedPharmacyCode(kod, ad.Length > 0 ? ad : eskiAd));
            }
            // Mode is written whether or not rememberCode is on.
            Yaz(mevcut with
            {
                Mode = mode,
                RememberCode = rememberCode,
                Codes = kodlar.Take(EnFazlaKod).ToList()
            });
        }
    }

    /// <summary>E-postayı dolaba başa alarak kaydeder; "bunu hatırla" kapalıysa dolap silinir.</summary>
    public void SaveEmail(string? email, bool rememberEmail)
    {
        lock (_kilit)
        {
            LoginPreferences mevcut = Oku();
            // Follows the same pattern as Save: remember off clears the list, otherwise the
            // cleaned address moves to the front and the list is capped at five.
            List<string> epostalar = rememberEmail ? mevcut.Emails.ToList() : new();
            string temiz = EpostaSadelestir(email);
            if (rememberEmail && temiz.Length > 0)
            {
                epostalar.RemoveAll(x => x == temiz);
                epostalar.Insert(0, temiz);
            }
            Yaz(mevcut with
            {
                RememberEmail = rememberEmail,
                Emails = epostalar.Take(EnFazlaEposta).ToList()
            });
        }
    }

    /// <summary>Tek bir e-postayı dolaptan çıkarır (dolaptaki X).</summary>
    public void ForgetEmail(string? email)
    {
        lock (_kilit)
        {
            string temiz = EpostaSadelestir(email);
            LoginPreferences mevcut = Oku();
            // The comparison uses the trimmed, lowercased form, which is how Oku and SaveEmail
            // store entries.
            Yaz(mevcut with { Emails = mevcut.Emails.Where(x => x != temiz).ToList() });
        }
    }

    /// <summary>Yalnız hesap türünü kaydeder — eczane kodu dolabına dokunmaz.</summary>
    public void SaveMode(LoginMode mode)
    {
        lock (_kilit)
        {
            LoginPreferences mevcut = Oku();
            Yaz(mevcut with { Mode = mode });
        }
    }

    /// <summary>Tek bir eczane kodunu dolaptan çıkarır; kod dolapta geçmiyorsa dokunmaz.</summary>
    public void Forget(string? pharmacyCode)
    {
        lock (_kilit)
        {
            // An empty or all-space code becomes empty and matches no stored entry, since Oku
            // never keeps empty codes.
            string kod = Sadelestir(pharmacyCode);
            LoginPreferences mevcut = Oku();
            Yaz(mevcut with { Codes = mevcut.Codes.Where(x => x.Code != kod).ToList() });
        }
    }

    // E-postanın sadeleştirmesi: baştaki ve sondaki boşluk atılır, harfler küçülür
    // (" Ad@Eczane.com " → "ad@eczane.com"); KayitliGirisDeposu ve TebrpHesapDeposu da
    // e-postayı bu kuralla anahtar yapar.
    internal static string EpostaSadelestir(string? eposta) => (eposta ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Removes whitespace anywhere, not only at the ends, so " 1 234 " becomes "1234"; letter case
    /// is left as it is.
    /// </summary>
    internal static string Sadelestir(string? kod) => new((kod ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>
    /// Owner account type, remembering on, no saved codes; Emails falls back to an empty array
    /// through the record's initializer.
    /// </summary>
    private static LoginPreferences Varsayilan => new(LoginMode.Owner, true, Array.Empty<SavedPharmacyCode>());

    private LoginPreferences Oku()
    {
        try
        {
            if (!File.Exists(_path))
                return Varsayilan;

            // A JSON null document deserialises to null and is handled below; malformed JSON
            // throws and is caught.
            Dosya? dosya = JsonSerializer.Deserialize<Dosya>(File.ReadAllText(_path), JsonOptions);
            if (dosya is null)
                return Varsayilan;

            // Unknown or missing mode text falls back to Owner; TryParse also accepts numeric
            // strings.
            LoginMode mode = Enum.TryParse<LoginMode>(dosya.Mode, ignoreCase: true, out LoginMode m) ? m : LoginMode.Owner;
            var kodlar = new List<SavedPharmacyCode>();
            foreach (KodKaydi kayit in dosya.Codes ?? new List<KodKaydi>())
            {
                string kod = Sadelestir(kayit.Code);
                // Stored codes are cleaned again and deduplicated in file order, so a hand-edited
                // file holding "12 34" and "1234" keeps one entry.
                if (kod.Length > 0 && kodlar.All(x => x.Code != kod))
                    kodlar.Add(new SavedPharmacyCode(kod, (kayit.Name ?? string.Empty).Trim()));
            }
            // Eski dosya biçimi: tek "pharmacyCode" alanı — dolapta yoksa sona eklenir.
            string eski = Sadelestir(dosya.PharmacyCode);
            // The legacy single code is appended last, so when five codes are already present the
            // Take below drops it.
            if (eski.Length > 0 && kodlar.All(x => x.Code != eski))
                kodlar.Add(new SavedPharmacyCode(eski, string.Empty));
            var epostalar = new List<string>();
            foreach (string e in dosya.Emails ?? new List<string>())
            {
                string temiz = EpostaSadelestir(e);
                if (temiz.Length > 0 && !epostalar.Contains(temiz))
                    epostalar.Add(temiz);
            }
            // Missing flags default to true, matching Varsayilan.
            bool rememberCode = dosya.RememberCode ?? true;
            bool rememberEmail = dosya.RememberEmail ?? true;
            // When a remember flag is off, the matching list is returned empty even if the file
            // still holds entries.
            return new LoginPreferences(
                mode,
                rememberCode,
                rememberCode ? kodlar.Take(EnFazlaKod).ToList() : new List<SavedPharmacyCode>(),
                rememberEmail,
                rememberEmail ? epostalar.Take(EnFazlaEposta).ToList() : new List<string>());
        }
        catch
        {
            // Any read or parse failure yields the defaults instead of blocking sign-in.
            return Varsayilan;
        }
    }

    private void Yaz(LoginPreferences tercih)
    {
        try
        {
            // Creates the folder on the first save and leaves an existing folder as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var dosya = new Dosya
            {
                Mode = tercih.Mode.ToString(),
                RememberCode = tercih.RememberCode,
                Codes = tercih.Codes.Select(x => new KodKaydi { Code = x.Code, Name = x.Name }).ToList(),
                RememberEmail = tercih.RememberEmail,
                Emails = tercih.Emails.ToList()
            };
            // Overwrites the whole file; PharmacyCode stays null here and is therefore omitted.
            File.WriteAllText(_path, JsonSerializer.Serialize(dosya, JsonOptions));
        }
        catch
        {
            // Hatırlatma dosyası yazılamadı (salt okunur klasör vb.) —
            // eczacı sadece tercihini hatırlatamadı; akış etkilenmez.
        }
    }

    /// <summary>
    /// All members are nullable so that absent keys can be told apart from false or empty values
    /// and given defaults in Oku.
    /// </summary>
    private sealed class Dosya
    {
        public string? Mode { get; set; }
        public bool? RememberCode { get; set; }
        // Eski sürümlerin dosyasında yalnız bu alan vardı — okunur, yeni yazımda gitmez.
        public string? PharmacyCode { get; set; }
        public List<KodKaydi>? Codes { get; set; }
        public bool? RememberEmail { get; set; }
        public List<string>? Emails { get; set; }
    }

    /// <summary>
    /// One saved code entry as stored on disk.
    /// </summary>
    private sealed class KodKaydi
    {
        public string? Code { get; set; }
        public string? Name { get; set; }
    }
}
