/*
 * Turns scan commands raised by the mobile transport into a stream of price updates sent back over
 * the same transport. Each command is parsed as a barcode or GS1 code. When possible it is
 * answered from a five-minute cache keyed by barcode. Otherwise it runs as a full scan under a
 * shared semaphore and a 60-second cap: an optional Botanik snapshot first, then one update per
 * source part yielded by the orchestration service, then a closing update if no part reported
 * completion. Results are cached and written to search and price history. Start must be called to
 * subscribe, and Dispose unsubscribes and cancels running scans through a shared token.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using EczaneOtcFiyat.Api.Desktop.FiyatKoprusu;
using EczaneOtcFiyat.Api.Models;
using EczaneOtcFiyat.Api.Services.Common;
using EczaneOtcFiyat.Api.Services.Orchestration;
using EczaneOtcFiyat.Shared.Mobile;

namespace EczaneOtcFiyat.Api.Desktop;

/// <summary>
/// Mobil istemci için tam fiyat taraması: Capsule, Farmazon, Novadan vb. kaynaklar.
/// Kaynak listesi <see cref="IFiyatOrchestrationService"/> üzerinden alınır.
/// </summary>
public sealed class MobilePriceBridgeService : IDisposable
{
    /// <summary>
    /// Entries older than this are not served by TryGetFreshCache and are removed by
    /// PurgeExpiredCache.
    /// </summary>
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Cap for one full scan, applied through a linked token that covers both the Botanik lookup
    /// and the streaming loop.
    /// </summary>
    private static readonly TimeSpan MaxScanDuration = TimeSpan.FromSeconds(60);

    private readonly IMobileBridgeTransport _transport;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly AramaKayitService _aramaKayitlari;
    private readonly FiyatGecmisiService _fiyatGecmisi;
    /// <summary>
    /// Barcodes this service reports through HasBarkod make RecordHistoryAsync skip all history
    /// writes.
    /// </summary>
    private readonly UrunSonucTahtaService _tahta;
    /// <summary>
    /// Optional. When it is null, or the process is not on Windows, the snapshot step yields
    /// nothing and the scan goes straight to streaming.
    /// </summary>
    private readonly BotanikFiyatKopruService? _botanik;
    private readonly ILogger<MobilePriceBridgeService> _logger;
    /// <summary>
    /// Lifecycle flag: 0 before Start, 1 subscribed, 2 disposed. Start and Dispose swap it
    /// atomically, so the event is attached at most once and detached only if it was attached.
    /// </summary>
    private int _started;

    /// <summary>
    /// Last completed result for a barcode. Kaynaklar is the already ordered list from the final
    /// update and is sent unchanged on a cache hit.
    /// </summary>
    private sealed class CachedScan
    {
        public required DateTimeOffset CompletedAtUtc { get; init; }
        public required string UrunAdi { get; init; }
        public required decimal? EczaneSatisFiyati { get; init; }
        public required decimal? Psf { get; init; }
        public required List<MobilePriceSourceItemDto> Kaynaklar { get; init; }
    }

    public MobilePriceBridgeService(
        IMobileBridgeTransport transport,
        IServiceScopeFactory scopeFactory,
        AramaKayitService aramaKayitlari,
        FiyatGecmisiService fiyatGecmisi,
        UrunSonucTahtaService tahta,
        ILogger<MobilePriceBridgeService> logger,
        BotanikFiyatKopruService? botanik = null)
    {
        _transport = transport;
        _scopeFactory = scopeFactory;
        _aramaKayitlari = aramaKayitlari;
        _fiyatGecmisi = fiyatGecmisi;
        _tahta = tahta;
        _logger = logger;
        _botanik = botanik;
    }

    public void Start()
    {
        // A repeated call, or a call after Dispose has set 2, returns without subscribing again,
        // so one command never triggers two scans.
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        _transport.MobileScanRequested += OnScanRequested;
    }

    private void OnScanRequested(MobilePriceScanCommandDto command)
    {
        // The event handler returns at once and the scan runs on the thread pool, cancelled by the
        // dispose token.
        _ = Task.Run(() => HandleScanCommandAsync(command, _disposeCts.Token));
    }

    // Aynı anda çalışacak TAM tarama sayısını sınırlar. Bekleyen istekler için kısa
    // (5 sn) bir zaman aşımı vardır; önbellekteki sonuçlar bu sınırdan etkilenmez.
    private readonly SemaphoreSlim _concurrencyGate = new(3, 3);
    /// <summary>
    /// Keys are case-insensitive, so the same barcode typed in different letter case shares one
    /// entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedScan> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _disposeCts = new();

    /// <summary>
    /// Bir mobil istemciden gelen tarama komutunu çalıştırıp sonuçları bridge
    /// üzerinden geri gönderir. Yalnızca <see cref="Start"/> ile bağlanan
    /// transport olayı tarafından tetiklenir.
    ///
    /// Sıra:
    /// 1. Geçerli önbellek varsa: anında yanıt (snapshot).
    /// 2. Botanik adı/fiyatı bulunursa: snapshot.
    /// 3. Tam tarama: her kaynak sonucu bridge'e anında akar;
    ///    concurrency gate sayesinde aynı anda en fazla 3 tarama çalışır.
    /// </summary>
    internal async Task HandleScanCommandAsync(MobilePriceScanCommandDto command, CancellationToken outerToken)
    {
        // Barkod is used when it has non-blank text; otherwise the raw scanned code is parsed,
        // which lets a full GS1 string supply barcode, expiry and batch.
        var parsed = Gs1KarekodParser.Parse(!string.IsNullOrWhiteSpace(command.Barkod)
            ? command.Barkod
            : command.RawCode);
        if (!parsed.IsValid)
        {
            await _transport.SendMobilePriceUpdateAsync(new MobilePriceUpdateDto
            {
                RequestId = command.RequestId,
                Barkod = command.Barkod,
                IsCompleted = true,
                ErrorMessage = "Geçersiz barkod veya karekod.",
                WorkerMachineName = Environment.MachineName,
            }, outerToken);
            return;
        }

        var barkod = parsed.Barkod;
        // Values sent by the client take precedence over parsed ones. The karekod flag is true if
        // either side sets it.
        var isKarekod = command.IsGs1Karekod || parsed.IsGs1Karekod;
        var expiry = command.ExpiryDate ?? parsed.ExpiryDate;
        var batch = command.BatchNumber ?? parsed.BatchNumber;

        // ForceRefresh only bypasses the read. The fresh result still overwrites the entry at the
        // end.
        if (!command.ForceRefresh && TryGetFreshCache(barkod, out var cached))
        {
            // A cache hit is answered in a single message marked both snapshot and completed, with
            // both counts equal to the cached source count. It never waits on the semaphore.
            await _transport.SendMobilePriceUpdateAsync(new MobilePriceUpdateDto
            {
                RequestId = command.RequestId,
                Barkod = barkod,
                IsGs1Karekod = isKarekod,
                ExpiryDate = expiry,
                BatchNumber = batch,
                UrunAdi = cached.UrunAdi,
                EczaneSatisFiyati = cached.EczaneSatisFiyati,
                Psf = cached.Psf,
                Kaynaklar = cached.Kaynaklar,
                CompletedCount = cached.Kaynaklar.Count,
                TotalCount = cached.Kaynaklar.Count,
                IsSnapshot = true,
                IsCompleted = true,
                WorkerMachineName = Environment.MachineName,
            }, outerToken);
            return;
        }

        // Records whether this call holds a semaphore slot, so finally releases only what was
        // taken. A timeout leaves it false.
        var acquired = false;
        try
        {
            // Aynı anda çalışacak TAM tarama sayısı sınırlı. Kuyruk beklemesi var ise kısa
            // timeout ve basit hata mesajı ile iletim kesilir. Önbellekli okuyucular bu
            // adımdan etkilenmez (önbellek kısmı dışarıda); yalnız önbellekte yoksa kuyruğa
            // katılırlar.
            acquired = await _concurrencyGate.WaitAsync(TimeSpan.FromSeconds(5), outerToken);
            if (!acquired)
            {
                await _transport.SendMobilePriceUpdateAsync(new MobilePriceUpdateDto
                {
                    RequestId = command.RequestId,
                    Barkod = barkod,
                    IsGs1Karekod = isKarekod,
                    ExpiryDate = expiry,
                    BatchNumber = batch,
                    IsCompleted = true,
                    ErrorMessage = "Eczane bilgisayarı şu an yoğun. Birkaç saniye sonra tekrar okutun.",
                    WorkerMachineName = Environment.MachineName,
                }, outerToken);
                return;
            }

            // Linked to outerToken so that Dispose still cancels the scan; CancelAfter adds the
            // 60-second cap on top.
            using var scanCts = CancellationTokenSource.CreateLinkedTokenSource(outerToken);
            scanCts.CancelAfter(MaxScanDuration);
            var ct = scanCts.Token;

            // Botanik ürün adı ve satış fiyatı tam taramadan önce okunur; bulunursa
            // snapshot olarak hemen gönderilir, böylece mobil istemci tam taramanın
            // sonunu beklemeden adı ve fiyatı gösterebilir.
            var (botanikAdSnapshot, botanikSatisFiyatiSnapshot) = await TryLookupBotanikAsync(barkod, ct);
            var bestName = botanikAdSnapshot;
            decimal? psf = null;

            // A snapshot is sent only for a non-blank name or a positive price. A zero price
            // counts as missing.
            if (!string.IsNullOrWhiteSpace(bestName) || botanikSatisFiyatiSnapshot is > 0)
            {
                await _transport.SendMobilePriceUpdateAsync(new MobilePriceUpdateDto
                {
                    RequestId = command.RequestId,
                    Barkod = barkod,
                    IsGs1Karekod = isKarekod,
                    ExpiryDate = expiry,
                    BatchNumber = batch,
                    UrunAdi = bestName,
                    EczaneSatisFiyati = botanikSatisFiyatiSnapshot,
                    Kaynaklar = new List<MobilePriceSourceItemDto>(),
                    CompletedCount = 0,
                    TotalCount = 0,
                    IsSnapshot = true,
                    IsCompleted = false,
                    WorkerMachineName = Environment.MachineName,
                }, ct);
            }

            // Keeps the latest part per source. A source that yields twice replaces its earlier
            // entry, so counts reflect distinct sources.
            var parcalarByKaynak = new Dictionary<FiyatKaynak, DepoFiyatParcasi>();
            var itemsByKaynak = new Dictionary<FiyatKaynak, MobilePriceSourceItemDto>();
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var orchestration = scope.ServiceProvider.GetRequiredService<IFiyatOrchestrationService>();

                await foreach (var parca in orchestration.StreamKonsolideFiyatAsync(barkod, ct))
                {
                    parcalarByKaynak[parca.Kaynak] = parca;
                    var item = MapSourceItem(parca);
                    itemsByKaynak[parca.Kaynak] = item;

                    // PSF comes only from Tebrp or MerkeziFiyat with a positive Ptsf. Tebrp always
                    // overwrites it, while MerkeziFiyat only fills an empty value. For example,
                    // MerkeziFiyat 120 followed by Tebrp 118 gives 118, and Tebrp 118 followed by
                    // MerkeziFiyat 120 keeps 118.
                    if (parca.Fiyat is { Ptsf: > 0m }
                        && (parca.Kaynak == FiyatKaynak.Tebrp || parca.Kaynak == FiyatKaynak.MerkeziFiyat)
                        && (psf is null || parca.Kaynak == FiyatKaynak.Tebrp))
                    {
                        psf = parca.Fiyat.Ptsf;
                    }

                    // The name is re-picked from all priced parts after every part. A null pick
                    // keeps the previous name, which may be Botanik's.
                    bestName = UrunGorunenAdSecici.PickFromFiyatlar(
                        parcalarByKaynak.Values.Where(p => p.Fiyat is not null).Select(p => p.Fiyat!).ToList(),
                        barkod) ?? bestName;

                    // Every update carries the full ordered list so far, not just the new source.
                    var completed = OrderItems(itemsByKaynak.Values);
                    var isDone = parca.TumKaynaklarTamamlandi;
                    // TotalCount stays 0 until the part flagged as final, so the client sees no
                    // total while sources are still arriving.
                    await _transport.SendMobilePriceUpdateAsync(new MobilePriceUpdateDto
                    {
                        RequestId = command.RequestId,
                        Barkod = barkod,
                        IsGs1Karekod = isKarekod,
                        ExpiryDate = expiry,
                        BatchNumber = batch,
                        UrunAdi = bestName,
                        EczaneSatisFiyati = botanikSatisFiyatiSnapshot,
                        Psf = psf,
                        Kaynaklar = completed,
                        CompletedCount = completed.Count,
                        TotalCount = isDone ? completed.Count : 0,
                        IsSnapshot = false,
                        IsCompleted = isDone,
                        WorkerMachineName = Environment.MachineName,
                    }, ct);

                    // Enumeration stops as soon as orchestration flags all sources done.
                    if (isDone)
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException) when (!outerToken.IsCancellationRequested)
            {
                // Süre sınırı dolduysa kısmi sonuçlar zaten akıtıldı
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Mobil köprü fiyat taraması hata verdi. Barkod: {Barkod}", barkod);
            }

            var finalItems = OrderItems(itemsByKaynak.Values);
            // The closing message is sent only when no part carried the completion flag, for
            // example after the time cap, an error or an early end of the stream. It uses
            // outerToken because ct may already be cancelled.
            if (!parcalarByKaynak.Values.Any(p => p.TumKaynaklarTamamlandi))
            {
                await _transport.SendMobilePriceUpdateAsync(new MobilePriceUpdateDto
                {
                    RequestId = command.RequestId,
                    Barkod = barkod,
                    IsGs1Karekod = isKarekod,
                    ExpiryDate = expiry,
                    BatchNumber = batch,
                    UrunAdi = bestName,
                    EczaneSatisFiyati = botanikSatisFiyatiSnapshot,
                    Psf = psf,
                    Kaynaklar = finalItems,
                    CompletedCount = finalItems.Count,
                    TotalCount = finalItems.Count,
                    IsSnapshot = false,
                    IsCompleted = true,
                    WorkerMachineName = Environment.MachineName,
                }, outerToken);
            }

            // A result is cached only if it has a source item or a positive Botanik price. An
            // empty scan therefore does not block retries for five minutes.
            if (finalItems.Count > 0 || botanikSatisFiyatiSnapshot is > 0)
            {
                _cache[barkod] = new CachedScan
                {
                    CompletedAtUtc = DateTimeOffset.UtcNow,
                    UrunAdi = bestName,
                    EczaneSatisFiyati = botanikSatisFiyatiSnapshot,
                    Psf = psf,
                    Kaynaklar = finalItems,
                };
                // Expired entries are removed only here, after a write. Reads merely ignore them.
                PurgeExpiredCache();
            }

            // History is written after the closing update, while the semaphore slot is still held.
            await RecordHistoryAsync(barkod, bestName, parcalarByKaynak.Values.ToList());
        }
        finally
        {
            if (acquired)
            {
                _concurrencyGate.Release();
            }
        }
    }

    /// <summary>
    /// Botanik ürün adını ve ETİKET (yoksa KAMU) fiyatını okuyup ürün adı + eczane
    /// satış fiyatı çiftini döner. Bulunamazsa, süre dolarsa veya hata olursa boş çift döner.
    /// </summary>
    private async Task<(string? UrunAdi, decimal? EczaneSatisFiyati)> TryLookupBotanikAsync(string barkod, CancellationToken ct)
    {
        if (_botanik is null || !OperatingSystem.IsWindows())
        {
            return (null, null);
        }

        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The lookup has its own 1.5-second limit, linked to the scan token, so a slow lookup
            // delays streaming by at most that much.
            timeoutCts.CancelAfter(BotanikLookupTimeout);
            var botanik = await _botanik.UrunBulAsync(barkod, timeoutCts.Token);
            if (botanik is null)
            {
                return (null, null);
            }

            // Etiket is preferred, Kamu is used when Etiket is not positive, and null is returned
            // when neither is positive. For example, Etiket 0 and Kamu 45.50 give 45.50.
            var satis = botanik.Etiket > 0m ? botanik.Etiket
                : botanik.Kamu > 0m ? botanik.Kamu
                : (decimal?)null;
            var ad = string.IsNullOrWhiteSpace(botanik.UrunAdi) ? null : botanik.UrunAdi.Trim();
            return (ad, satis);
        }
        catch
        {
            // Every failure, including the timeout, yields an empty pair, so the scan continues
            // without a snapshot.
            return (null, null);
        }
    }

    private static readonly TimeSpan BotanikLookupTimeout = TimeSpan.FromMilliseconds(1500);

    private async Task RecordHistoryAsync(string barkod, string? bestName, List<DepoFiyatParcasi> parcalar)
    {
        try
        {
            // Nothing is recorded for a scan with no parts or for a barcode that _tahta already
            // holds.
            if (parcalar.Count == 0 || _tahta.HasBarkod(barkod))
            {
                return;
            }

            // Keys are unique here because the parts come from the values of a dictionary keyed by
            // source.
            var durumByKaynak = parcalar.ToDictionary(p => p.Kaynak, p => p.Durum);
            // A search where every source reports missing credentials is not recorded.
            if (durumByKaynak.Values.All(d => d == DepoSorguDurumu.KimlikBilgisiEksik))
            {
                return;
            }

            var fiyatlar = parcalar.Where(p => p.Fiyat is not null).Select(p => p.Fiyat!).ToList();
            var sonuc = new KonsolideFiyatSonuc
            {
                Barkod = barkod,
                UrunAdi = bestName ?? UrunGorunenAdSecici.PickFromFiyatlar(fiyatlar, barkod) ?? string.Empty,
                Veritabanindan = false,
                SorguTarihi = DateTime.UtcNow,
                KaynakFiyatlari = fiyatlar,
            };

            await _aramaKayitlari.KaydetDepoAsync(sonuc, durumByKaynak, null, AramaKayitKategori.Barkod);
            // Price history is written only when at least one source returned a price. The search
            // record is written either way.
            if (fiyatlar.Count > 0)
            {
                await _fiyatGecmisi.RecordAsync(barkod, sonuc.UrunAdi, fiyatlar);
            }
        }
        catch (Exception ex)
        {
            // Logged at debug level. A failure here never affects the reply already sent to the
            // client.
            _logger.LogDebug(ex, "Mobil arama geçmişe kaydedilemedi. Barkod: {Barkod}", barkod);
        }
    }

    private bool TryGetFreshCache(string barkod, [NotNullWhen(true)] out CachedScan? cached)
    {
        // An entry exactly CacheLifetime old still counts as fresh because the comparison is <=.
        if (_cache.TryGetValue(barkod, out var entry) && DateTimeOffset.UtcNow - entry.CompletedAtUtc <= CacheLifetime)
        {
            cached = entry;
            return true;
        }

        cached = null;
        return false;
    }

    private void PurgeExpiredCache()
    {
        var now = DateTimeOffset.UtcNow;
        // ConcurrentDictionary allows removal during enumeration. Entries added by other scans
        // meanwhile may or may not be visited.
        foreach (var (key, value) in _cache)
        {
            if (value.CompletedAtUtc < now - CacheLifetime)
            {
                _cache.TryRemove(key, out _);
            }
        }
    }

    /// <summary>
    /// Sources with a positive Ptsf come first, cheapest first, then sources without a price;
    /// KaynakAdi breaks ties. For example, prices 30, none and 25 are ordered 25, 30, none.
    /// </summary>
    private static List<MobilePriceSourceItemDto> OrderItems(IEnumerable<MobilePriceSourceItemDto> items)
        => items
            .OrderBy(x => x.Ptsf is null or <= 0 ? 1 : 0)
            .ThenBy(x => x.Ptsf ?? decimal.MaxValue)
            .ThenBy(x => x.KaynakAdi, StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static MobilePriceSourceItemDto MapSourceItem(DepoFiyatParcasi parca)
    {
        var model = parca.Fiyat;
        List<MobileMarketplaceOfferDto>? pazaryeri = null;
        // Only the first five offers with a positive price are kept, in their original order.
        if (model?.PazaryeriIlanlari is { Count: > 0 } ilanlar)
        {
            pazaryeri = ilanlar
                .Where(i => i.Fiyat is > 0m)
                .Take(5)
                .Select(i => new MobileMarketplaceOfferDto
                {
                    SaticiAdi = i.SaticiAdi,
                    Fiyat = i.Fiyat!.Value,
                    Stok = i.StokAdedi,
                    Miad = i.Miad?.ToString("yyyy-MM-dd"),
                    SaticiTipi = i.SaticiTipi.ToString(),
                })
                .ToList();
        }

        return new MobilePriceSourceItemDto
        {
            Kaynak = parca.Kaynak.ToString(),
            KaynakAdi = KaynakGorunenAd(parca.Kaynak),
            Durum = parca.Durum.ToString(),
            Ptsf = model?.Ptsf > 0m ? model.Ptsf : null,
            StokDurumu = (model?.StokDurumu ?? StokDurumu.Bilinmiyor).ToString(),
            UrunAdi = string.IsNullOrWhiteSpace(model?.UrunAdi) ? null : model.UrunAdi,
            UrunSayfaUrl = model?.UrunSayfaUrl,
            Veritabanindan = model?.Veritabanindan ?? false,
            GuncellenmeTarihi = model is null
                ? DateTimeOffset.UtcNow
                : new DateTimeOffset(DateTime.SpecifyKind(model.GuncellenmeTarihi, DateTimeKind.Utc)),
            HataMesaji = parca.HataMesaji,
            PazaryeriIlanlari = pazaryeri,
        };
    }

    /// <summary>
    /// Display names, also used to break ties in OrderItems. Unlisted enum values fall back to
    /// their enum name.
    /// </summary>
    public static string KaynakGorunenAd(FiyatKaynak kaynak) => kaynak switch
    {
        FiyatKaynak.Tebrp => "Tebrp (PSF)",
        FiyatKaynak.Farmazon => "Farmazon",
        FiyatKaynak.FarmazonRx => "Farmazon Rx",
        FiyatKaynak.SancakEcza => "Sancak Ecza",
        FiyatKaynak.AllianceDepo => "Alliance",
        FiyatKaynak.SelcukEcza => "Selçuk Ecza",
        FiyatKaynak.BekDepo => "BEK",
        FiyatKaynak.NevzatEcza => "Nevzat Ecza",
        FiyatKaynak.MerkeziFiyat => "Merkezi PSF",
        FiyatKaynak.Ecza1 => "Ecza1",
        FiyatKaynak.FarmaBorsa => "FarmaBorsa",
        FiyatKaynak.Capsule => "Capsule",
        FiyatKaynak.Novadan => "Novadan",
        _ => kaynak.ToString(),
    };

    public void Dispose()
    {
        // The handler is detached only if Start had subscribed. Writing 2 also makes any later
        // Start return early.
        if (Interlocked.Exchange(ref _started, 2) == 1)
        {
            _transport.MobileScanRequested -= OnScanRequested;
        }

        // Cancelling ends running scans through their linked tokens.
        _disposeCts.Cancel();
        _disposeCts.Dispose();
        _concurrencyGate.Dispose();
    }
}
