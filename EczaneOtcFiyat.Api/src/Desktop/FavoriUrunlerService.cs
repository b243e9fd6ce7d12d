/*
 * Keeps the pharmacist's favourite products (barcode and name) in favoriler.json in the app-data
 * folder. The price panel's star adds or removes one; the home screen shows them as chips and the
 * daily favourite check scans them. Changed is raised outside the lock after each change.
 */
namespace EczaneOtcFiyat.Api.Desktop;

public sealed record FavoriUrunKayit(string Barkod, string UrunAdi);

/// <summary>Favori ürünler.</summary>
public sealed class FavoriUrunlerService
{
    private readonly object _gate = new();
    private readonly string _path;
    private readonly List<FavoriUrunKayit> _favoriler;

    public FavoriUrunlerService(string? path = null)
    {
        _path = JsonDosya.Yol(path, "favoriler.json");
        _favoriler = JsonDosya.Oku<List<FavoriUrunKayit>>(_path, () => []);
    }

    public event Action? Changed;

    public IEnumerable<FavoriUrunKayit> GetAll() { lock (_gate) return _favoriler.ToList(); }

    public bool IsFavori(string barkod) { lock (_gate) return _favoriler.Any(f => f.Barkod == barkod); }

    /// <summary>Favorideyse çıkarır, değilse ekler.</summary>
    public void Toggle(string barkod, string urunAdi)
    {
        lock (_gate)
        {
            if (_favoriler.RemoveAll(f => f.Barkod == barkod) == 0)
                _favoriler.Add(new FavoriUrunKayit(barkod, urunAdi));
            JsonDosya.Yaz(_path, _favoriler);
        }

        Changed?.Invoke();
    }
}
