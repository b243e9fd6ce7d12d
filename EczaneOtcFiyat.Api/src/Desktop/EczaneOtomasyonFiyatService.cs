/*
 * Keeps the pharmacy automation the pharmacist picked in one JSON file in the app-data folder, the
 * way AppThemeService keeps the theme: the file is read once when the service is built, an unknown
 * or unreadable value falls back to Tebeos, and each change writes the whole file. Read and write
 * errors are swallowed, so the choice never stops the app.
 */
namespace EczaneOtcFiyat.Api.Desktop;

/// <summary>Seçili eczane otomasyonunu uygulama verisinde (otomasyon.json) saklar.</summary>
public sealed class EczaneOtomasyonFiyatService : IEczaneOtomasyonFiyatService
{
    private readonly string _path;
    private readonly object _gate = new();
    private EczaneOtomasyonTipi _secili;

    public EczaneOtomasyonFiyatService(string? path = null)
    {
        _path = JsonDosya.Yol(path, "otomasyon.json");
        _secili = Load();
    }

    public IEnumerable<EczaneOtomasyonTipi> DesteklenenTipler { get; } =
        [EczaneOtomasyonTipi.Tebeos, EczaneOtomasyonTipi.Botanik, EczaneOtomasyonTipi.GenelYapistir];

    public EczaneOtomasyonTipi SeciliTip
    {
        get
        {
            lock (_gate)
            {
                return _secili;
            }
        }
    }

    public void SetTip(EczaneOtomasyonTipi tip)
    {
        lock (_gate)
        {
            if (_secili == tip)
            {
                return;
            }

            _secili = tip;
        }

        Save(tip);
    }

    private EczaneOtomasyonTipi Load() =>
        Enum.TryParse<EczaneOtomasyonTipi>(JsonDosya.Oku<Kayit?>(_path, () => null)?.Tip, ignoreCase: true, out var tip) && Enum.IsDefined(tip)
            ? tip
            : EczaneOtomasyonTipi.Tebeos;

    private void Save(EczaneOtomasyonTipi tip) => JsonDosya.Yaz(_path, new Kayit { Tip = tip.ToString() });

    private sealed class Kayit
    {
        public string? Tip { get; set; }
    }
}
