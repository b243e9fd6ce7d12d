/*
 * The price panel of one barcode, as the product board embeds it: it streams the price
 * orchestration's parts for the barcode and lists each source as its part arrives (price and stock,
 * the marketplace listings, or why there is no price), with the count of sources answered so far.
 * The orchestration is scoped, so each scan takes it from a scope of its own. A new barcode, or the
 * board's rescan request for this barcode, cancels the running scan and starts again. A finished
 * scan is written to the search and price history the way the mobile bridge writes its scans. The
 * star adds the product to the favourites or takes it out. Dispose cancels the scan and unhooks the
 * events.
 */
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Desktop.FiyatKoprusu;
using EczaneOtcFiyat.Api.Models;
using EczaneOtcFiyat.Api.Services.Common;
using EczaneOtcFiyat.Api.Services.Orchestration;
using Microsoft.AspNetCore.Components;

namespace EczaneOtcFiyat.Api.Components;

/// <summary>Bir barkodun kaynak kaynak fiyat sonuçları.</summary>
public partial class UrunSonucPaneli : ComponentBase, IDisposable
{
    [Parameter] public string? Barkod { get; set; }
    /// <summary>Geçmişe yazılan kategori (okutma ya da isim araması).</summary>
    [Parameter] public AramaKayitKategori KayitKategori { get; set; }
    [Parameter] public bool ShowClose { get; set; }
    [Parameter] public bool ShowTevzi { get; set; }
    /// <summary>Barkod yokken "hazır" istemini gösterir.</summary>
    [Parameter] public bool ShowIdleBanner { get; set; }

    [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = null!;
    [Inject] private UrunSonucTahtaService Tahta { get; set; } = null!;
    [Inject] private AramaKayitService AramaKayitlari { get; set; } = null!;
    [Inject] private FiyatGecmisiService FiyatGecmisi { get; set; } = null!;
    [Inject] private FavoriUrunlerService Favoriler { get; set; } = null!;
    [Inject] private TevziUrunlerService Tevziler { get; set; } = null!;

    private readonly Dictionary<FiyatKaynak, DepoFiyatParcasi> _parcalar = [];
    private CancellationTokenSource? _cts;
    private string? _taranan;
    private string? _urunAdi;
    private string? _hata;
    private int _toplam;
    private bool _bitti;
    private bool _favori;

    protected override void OnInitialized()
    {
        Tahta.YenidenTaramaIstendi += OnYenidenTara;
        Favoriler.Changed += OnDegisti;
        Tevziler.Changed += OnDegisti;
    }

    protected override void OnParametersSet()
    {
        _favori = !string.IsNullOrWhiteSpace(Barkod) && Favoriler.IsFavori(Barkod);
        if (Barkod != _taranan)
            _ = TaraAsync();
    }

    private void OnYenidenTara(string? barkod)
    {
        if (barkod is null || barkod == Barkod)
            _ = InvokeAsync(TaraAsync);
    }

    private void OnDegisti() => _ = InvokeAsync(() =>
    {
        _favori = !string.IsNullOrWhiteSpace(Barkod) && Favoriler.IsFavori(Barkod);
        StateHasChanged();
    });

    private async Task TaraAsync()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var barkod = _taranan = Barkod;
        _parcalar.Clear();
        _urunAdi = null;
        _hata = null;
        _bitti = false;
        if (string.IsNullOrWhiteSpace(barkod))
            return;

        using var scope = ScopeFactory.CreateScope();
        var orkestrasyon = scope.ServiceProvider.GetRequiredService<IFiyatOrchestrationService>();
        _toplam = scope.ServiceProvider.GetServices<IDepoFiyatService>().Count();
        try
        {
            await foreach (var parca in orkestrasyon.StreamKonsolideFiyatAsync(barkod, ct))
            {
                if (ct.IsCancellationRequested)
                    return;
                _parcalar[parca.Kaynak] = parca;
                _urunAdi = UrunGorunenAdSecici.PickFromFiyatlar(Fiyatlar(), barkod) ?? _urunAdi;
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            _hata = "Fiyat taraması tamamlanamadı.";
        }

        if (ct.IsCancellationRequested)
            return;
        _bitti = true;
        await InvokeAsync(StateHasChanged);
        await GecmiseYazAsync(barkod);
    }

    /// <summary>
    /// As the mobile bridge records a scan: nothing for a scan with no parts or one where every
    /// source lacks its sign-in; price history only when some source gave a price.
    /// </summary>
    private async Task GecmiseYazAsync(string barkod)
    {
        if (_parcalar.Count == 0)
            return;
        var durumlar = _parcalar.ToDictionary(p => p.Key, p => p.Value.Durum);
        if (durumlar.Values.All(d => d == DepoSorguDurumu.KimlikBilgisiEksik))
            return;

        var fiyatlar = Fiyatlar();
        var sonuc = new KonsolideFiyatSonuc
        {
            Barkod = barkod,
            UrunAdi = _urunAdi ?? string.Empty,
            SorguTarihi = DateTime.UtcNow,
            KaynakFiyatlari = fiyatlar,
        };
        await AramaKayitlari.KaydetDepoAsync(sonuc, durumlar, null, KayitKategori);
        if (fiyatlar.Count > 0)
            await FiyatGecmisi.RecordAsync(barkod, sonuc.UrunAdi, fiyatlar);
    }

    private List<UrunFiyatModel> Fiyatlar() =>
        _parcalar.Values.Where(p => p.Fiyat is not null).Select(p => p.Fiyat!).ToList();

    /// <summary>Fiyatı olanlar ucuzdan pahalıya, sonra fiyatsızlar; eşitlikte kaynak adı.</summary>
    private IEnumerable<DepoFiyatParcasi> Sirali() => _parcalar.Values
        .OrderBy(p => p.Fiyat is { Ptsf: > 0 } ? 0 : 1)
        .ThenBy(p => p.Fiyat is { Ptsf: > 0 } f ? f.Ptsf : decimal.MaxValue)
        .ThenBy(p => p.Kaynak.ToString(), StringComparer.OrdinalIgnoreCase);

    private void FavoriToggle() => Favoriler.Toggle(Barkod!, _urunAdi ?? Barkod!);

    private Task TevziToggleAsync() => Tevziler.ToggleAsync(Barkod!, _urunAdi ?? Barkod!);

    private void Kapat()
    {
        foreach (var kalem in Tahta.GetItems().Where(k => k.Barkod == Barkod).ToList())
            Tahta.Kaldir(kalem.Id);
    }

    private static string StokMetni(StokDurumu stok) => stok switch
    {
        StokDurumu.Var => "Stokta var",
        StokDurumu.Yok => "Stokta yok",
        _ => "Stok bilinmiyor",
    };

    private static string DurumMetni(DepoSorguDurumu durum) => durum switch
    {
        DepoSorguDurumu.Bulunamadi => "Bulunamadı",
        DepoSorguDurumu.KimlikBilgisiEksik => "Giriş bilgisi yok",
        DepoSorguDurumu.Devredisi => "Devre dışı",
        _ => "Hata",
    };

    public void Dispose()
    {
        Tahta.YenidenTaramaIstendi -= OnYenidenTara;
        Favoriler.Changed -= OnDegisti;
        Tevziler.Changed -= OnDegisti;
        _cts?.Cancel();
        _cts?.Dispose();
    }
}
