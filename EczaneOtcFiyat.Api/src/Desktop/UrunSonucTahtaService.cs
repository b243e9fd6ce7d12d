/*
 * The product board behind the home screen: numbered work pages, each holding the products opened
 * on it. A page keeps two orders of its item ids: the visible order (the newest or the chosen item
 * first; drag moves change it), whose first GorunenLimit ids are shown as panels, and the tab
 * order (the order of opening), from which the rest are offered as tabs. A barcode is held once per
 * page: opening it again brings it to the front. Closing a page drops its items and renumbers the
 * later pages; closing the only page empties it. YenidenTara asks the panels of a barcode to scan
 * again. The board lives for the whole program (a singleton) and raises Changed outside its lock.
 */
namespace EczaneOtcFiyat.Api.Desktop;

/// <summary>Tahtadaki bir ürün.</summary>
public sealed record UrunSonucTahtaKalemi
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string? Barkod { get; init; }
    public string? Baslik { get; init; }
    /// <summary>Barkod bir web aramasından bulunduysa o aramanın bulgusu; tahta gösterir.</summary>
    public string? Bulgu { get; init; }
    public AramaKayitKategori Kategori { get; init; }
    public int SayfaNo { get; init; }
}

/// <summary>Ürün sonuç tahtası: çalışma sayfaları, sıralar ve görünen panel sınırı.</summary>
public sealed class UrunSonucTahtaService
{
    private readonly object _gate = new();
    private readonly List<UrunSonucTahtaKalemi> _items = [];
    /// <summary>Sayfa no → görünen sıra (ilk GorunenLimit panel olarak gösterilir).</summary>
    private readonly Dictionary<int, List<string>> _gorunen = new() { [1] = [] };
    /// <summary>Sayfa no → sekme sırası (açılış sırası).</summary>
    private readonly Dictionary<int, List<string>> _sekme = new() { [1] = [] };
    private int _aktifSayfa = 1;
    private int _gorunenLimit = 1;

    public event Action? Changed;

    /// <summary>Bir barkodun panelleri yeniden taransın (null: hepsi).</summary>
    public event Action<string?>? YenidenTaramaIstendi;

    public int AktifSayfaNo { get { lock (_gate) return _aktifSayfa; } }

    public int GorunenLimit { get { lock (_gate) return _gorunenLimit; } }

    public IEnumerable<int> SayfaNumaralari() { lock (_gate) return _gorunen.Keys.Order().ToList(); }

    public IEnumerable<UrunSonucTahtaKalemi> GetItems() { lock (_gate) return _items.ToList(); }

    public IEnumerable<UrunSonucTahtaKalemi> GetItems(AramaKayitKategori kategori) =>
        GetItems().Where(x => x.Kategori == kategori);

    public IEnumerable<string> GetGorunenSirasi() { lock (_gate) return _gorunen[_aktifSayfa].ToList(); }

    public IEnumerable<string> GetSekmeSirasi() { lock (_gate) return _sekme[_aktifSayfa].ToList(); }

    public bool HasBarkod(string barkod) { lock (_gate) return _items.Any(x => x.Barkod == barkod); }

    /// <summary>Ürünü etkin sayfanın önüne açar; sayfada zaten varsa öne getirir.</summary>
    public void EkleUrun(string barkod, AramaKayitKategori kategori, string? urunAdi)
    {
        Degistir(() =>
        {
            var kalem = _items.FirstOrDefault(x => x.SayfaNo == _aktifSayfa && x.Barkod == barkod);
            if (kalem is null)
            {
                kalem = new UrunSonucTahtaKalemi { Barkod = barkod, Baslik = urunAdi, Kategori = kategori, SayfaNo = _aktifSayfa };
                _items.Add(kalem);
                _sekme[_aktifSayfa].Add(kalem.Id);
            }
            else if (!string.IsNullOrWhiteSpace(urunAdi) && string.IsNullOrWhiteSpace(kalem.Baslik))
            {
                _items[_items.IndexOf(kalem)] = kalem with { Baslik = urunAdi };
            }

            OneAl(kalem.Id);
            return true;
        });
    }

    /// <summary>Sekmedeki ürünü panellerin önüne getirir.</summary>
    public void SekmeSec(string id) => Degistir(() => _gorunen[_aktifSayfa].Contains(id) && OneAl(id));

    /// <summary>Sürüklenen paneli hedefin yerine taşır.</summary>
    public void Tasi(string suruklenenId, string hedefId) => Degistir(() =>
    {
        var sira = _gorunen[_aktifSayfa];
        var hedef = sira.IndexOf(hedefId);
        if (suruklenenId == hedefId || hedef < 0 || !sira.Remove(suruklenenId))
            return false;
        sira.Insert(hedef, suruklenenId);
        return true;
    });

    public void Kaldir(string id) => Degistir(() =>
    {
        if (_items.RemoveAll(x => x.Id == id) == 0)
            return false;
        foreach (var liste in _gorunen.Values.Concat(_sekme.Values))
            liste.Remove(id);
        return true;
    });

    public void SayfaSec(int sayfaNo) => Degistir(() =>
    {
        if (sayfaNo == _aktifSayfa || !_gorunen.ContainsKey(sayfaNo))
            return false;
        _aktifSayfa = sayfaNo;
        return true;
    });

    public void YeniSayfa() => Degistir(() =>
    {
        _aktifSayfa = _gorunen.Count + 1;
        _gorunen[_aktifSayfa] = [];
        _sekme[_aktifSayfa] = [];
        return true;
    });

    /// <summary>Sayfayı ürünleriyle kapatır; tek sayfa kaldıysa yalnızca temizler.</summary>
    public void SayfaKapat(int sayfaNo) => Degistir(() =>
    {
        if (!_gorunen.ContainsKey(sayfaNo))
            return false;
        _items.RemoveAll(x => x.SayfaNo == sayfaNo);
        var sayfaSayisi = _gorunen.Count;
        if (sayfaSayisi == 1)
        {
            _gorunen[sayfaNo].Clear();
            _sekme[sayfaNo].Clear();
            return true;
        }

        // Later pages move down one number, with their items and orders.
        for (var no = sayfaNo; no < sayfaSayisi; no++)
        {
            _gorunen[no] = _gorunen[no + 1];
            _sekme[no] = _sekme[no + 1];
        }
        _gorunen.Remove(sayfaSayisi);
        _sekme.Remove(sayfaSayisi);
        for (var i = 0; i < _items.Count; i++)
            if (_items[i].SayfaNo > sayfaNo)
                _items[i] = _items[i] with { SayfaNo = _items[i].SayfaNo - 1 };
        if (_aktifSayfa > sayfaNo || _aktifSayfa == sayfaSayisi)
            _aktifSayfa--;
        return true;
    });

    public void GorunenLimitiAyarla(int limit) => Degistir(() =>
    {
        limit = Math.Max(1, limit);
        if (limit == _gorunenLimit)
            return false;
        _gorunenLimit = limit;
        return true;
    });

    public void YenidenTara(string? barkod) => YenidenTaramaIstendi?.Invoke(barkod);

    /// <summary>Moves an id of the active page to the front of its visible order.</summary>
    private bool OneAl(string id)
    {
        var sira = _gorunen[_aktifSayfa];
        sira.Remove(id);
        sira.Insert(0, id);
        return true;
    }

    private void Degistir(Func<bool> degisiklik)
    {
        lock (_gate)
        {
            if (!degisiklik())
                return;
        }

        Changed?.Invoke();
    }
}
