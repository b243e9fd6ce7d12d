/*
 * The daily favourite price check that the home screen starts when it opens: once a calendar day
 * (the day is kept in favori-izleme.json in the app-data folder) it scans each favourite through
 * the price orchestration, records the scan in the price history, and reports the favourites whose
 * lowest price differs from the lowest of their last recorded scan. Later calls that day answer
 * nothing. Each favourite's scan is capped at 60 seconds; a failed scan is skipped.
 */
using EczaneOtcFiyat.Api.Services.Orchestration;

namespace EczaneOtcFiyat.Api.Desktop;

/// <summary>Fiyatı değişen bir favori.</summary>
public sealed record FavoriFiyatDegisiklik(string Barkod, string UrunAdi, decimal OncekiPtsf, decimal YeniPtsf);

/// <summary>Favorilerin günlük fiyat kontrolü.</summary>
public sealed class FavoriFiyatIzlemeService
{
    private static readonly TimeSpan TaramaSiniri = TimeSpan.FromSeconds(60);

    private readonly FavoriUrunlerService _favoriler;
    private readonly FiyatGecmisiService _gecmis;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<FavoriFiyatIzlemeService> _logger;
    private readonly object _gate = new();
    private readonly string _path;

    public FavoriFiyatIzlemeService(FavoriUrunlerService favoriler, FiyatGecmisiService gecmis,
        IServiceScopeFactory scopeFactory, ILogger<FavoriFiyatIzlemeService> logger, string? path = null)
    {
        _favoriler = favoriler;
        _gecmis = gecmis;
        _scopeFactory = scopeFactory;
        _logger = logger;
        _path = JsonDosya.Yol(path, "favori-izleme.json");
    }

    private sealed record Durum(DateTime? SonKontrolGunu);

    public async Task<IReadOnlyList<FavoriFiyatDegisiklik>> CheckDailyIfNeededAsync()
    {
        var bugun = DateTime.Now.Date;
        lock (_gate)
        {
            if (JsonDosya.Oku<Durum>(_path, () => new(null)).SonKontrolGunu == bugun)
                return [];
            JsonDosya.Yaz(_path, new Durum(bugun));
        }

        var degisiklikler = new List<FavoriFiyatDegisiklik>();
        foreach (var favori in _favoriler.GetAll())
        {
            var onceki = _gecmis.Get(favori.Barkod).LastOrDefault()?.EnDusukPtsf;
            try
            {
                using var cts = new CancellationTokenSource(TaramaSiniri);
                using var scope = _scopeFactory.CreateScope();
                var orkestrasyon = scope.ServiceProvider.GetRequiredService<IFiyatOrchestrationService>();
                var fiyatlar = new List<Models.UrunFiyatModel>();
                await foreach (var parca in orkestrasyon.StreamKonsolideFiyatAsync(favori.Barkod, cts.Token))
                    if (parca.Fiyat is not null)
                        fiyatlar.Add(parca.Fiyat);
                if (fiyatlar.Count == 0)
                    continue;

                await _gecmis.RecordAsync(favori.Barkod, favori.UrunAdi, fiyatlar);
                var yeni = _gecmis.Get(favori.Barkod)[^1].EnDusukPtsf;
                if (onceki is { } o && yeni is { } y && o != y)
                    degisiklikler.Add(new FavoriFiyatDegisiklik(favori.Barkod, favori.UrunAdi, o, y));
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Favori fiyat kontrolü yapılamadı. Barkod: {Barkod}", favori.Barkod);
            }
        }

        return degisiklikler;
    }
}
