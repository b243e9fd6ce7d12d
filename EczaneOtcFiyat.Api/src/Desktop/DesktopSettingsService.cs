/*
 * The desktop's own settings as the pages and the first-run wizard use them: whether the UI runs
 * inside the desktop program (the bootstrap sets IsDesktopApp for the hosts that call it), whether
 * this computer answers phone scans (a JSON file in the app-data folder, read and written the way
 * AppThemeService keeps the theme; errors are swallowed and the default is on), and the depot
 * sign-in form, which is turned into depot keys and saved to the licence account through the
 * credential gateway.
 */
using EczaneOtcFiyat.Api.Configuration;

namespace EczaneOtcFiyat.Api.Desktop;

public sealed class DesktopSettingsService
{
    private readonly IDepotCredentialGateway _depots;
    private readonly string _path;

    public DesktopSettingsService(IDepotCredentialGateway depots, string? path = null)
    {
        _depots = depots;
        _path = JsonDosya.Yol(path, "mobil-kopru.json");
    }

    /// <summary>Arayüz masaüstü programının (veya onun yerine geçen ana makinenin) içinde mi çalışıyor.</summary>
    public bool IsDesktopApp { get; set; }

    /// <summary>Bu bilgisayar telefon taramalarını yanıtlasın mı (varsayılan: evet).</summary>
    public bool LoadAllowsMobileRelay() =>
        JsonDosya.Oku<MobilKopruKayit?>(_path, () => null)?.AllowsMobileRelay ?? true;

    public Task SaveAllowsMobileRelayAsync(bool allows)
    {
        JsonDosya.Yaz(_path, new MobilKopruKayit(allows));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Formdaki depoları hesaba kaydeder; null bırakılan depo değişmez, boş bırakılan silinir.
    /// Kaydedilemezse iletisiyle <see cref="DepotCredentialException"/> atar.
    /// </summary>
    public async Task SaveDepoAyarlariAsync(DepoAyarlariKayit kayit)
    {
        var desired = new Dictionary<string, DepotCredentialValue>(StringComparer.OrdinalIgnoreCase);
        void Ekle(string key, string? username, string? password, string? linkCode = null) =>
            desired[key] = DepotCredentialValue.Create(username, password, linkCode);
        foreach (var (key, depo) in new (string, DepoCredentialKayit?)[]
        {
            (nameof(kayit.BekDepo), kayit.BekDepo), (nameof(kayit.SelcukEcza), kayit.SelcukEcza),
            (nameof(kayit.SancakEcza), kayit.SancakEcza), (nameof(kayit.Farmazon), kayit.Farmazon),
            (nameof(kayit.Ecza1), kayit.Ecza1), (nameof(kayit.FarmaBorsa), kayit.FarmaBorsa),
            (nameof(kayit.Capsule), kayit.Capsule), (nameof(kayit.Novadan), kayit.Novadan),
        })
        {
            if (depo is not null) Ekle(key, depo.Username, depo.Password);
        }
        if (kayit.AllianceDepo is { } alliance) Ekle(nameof(kayit.AllianceDepo), alliance.Username, alliance.Password, alliance.LinkCode);
        if (kayit.NevzatEcza is { } nevzat) Ekle(nameof(kayit.NevzatEcza), nevzat.Username, nevzat.Password, nevzat.LinkCode);

        if (!await _depots.TrySaveAsync(desired))
        {
            throw new DepotCredentialException("Depo bilgileri hesaba kaydedilemedi: sunucu depo bilgilerini desteklemiyor veya bu işlem için yetkiniz yok.");
        }
    }

    private sealed record MobilKopruKayit(bool AllowsMobileRelay);

    /// <summary>Depo formunun tamamı; her özellik bir depo anahtarıdır.</summary>
    public sealed record DepoAyarlariKayit
    {
        public DepoCredentialKayit? BekDepo { get; init; }
        public DepoCredentialKayit? SelcukEcza { get; init; }
        public AllianceCredentialKayit? NevzatEcza { get; init; }
        public AllianceCredentialKayit? AllianceDepo { get; init; }
        public DepoCredentialKayit? SancakEcza { get; init; }
        public DepoCredentialKayit? Farmazon { get; init; }
        public DepoCredentialKayit? Ecza1 { get; init; }
        public DepoCredentialKayit? FarmaBorsa { get; init; }
        public DepoCredentialKayit? Capsule { get; init; }
        public DepoCredentialKayit? Novadan { get; init; }
    }

    public sealed record DepoCredentialKayit
    {
        public string Username { get; init; } = string.Empty;
        public string Password { get; init; } = string.Empty;
    }

    /// <summary>Eczane bağlantı kodu da isteyen depolar (Alliance, Nevzat).</summary>
    public sealed record AllianceCredentialKayit
    {
        public string LinkCode { get; init; } = string.Empty;
        public string Username { get; init; } = string.Empty;
        public string Password { get; init; } = string.Empty;
    }
}
