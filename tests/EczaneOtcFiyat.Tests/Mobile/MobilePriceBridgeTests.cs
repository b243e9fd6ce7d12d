/*
 * Tests the service that answers phone price scans with streamed price updates. The first test
 * runs end to end: a central server stub and an Ecza1 site stub, with depot credentials saved for
 * the account and the desktop's background services started. Once the server lists the desktop as
 * a worker, a paired phone posts scans and polls their results over HTTP. The second test swaps in
 * a fake transport and a fake orchestration held at a gate, to check the per-source updates and
 * the busy reply. Each test instance gets its own temp folder for state files, deleted in Dispose.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using EczaneOtcFiyat.Api.Configuration;
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Models;
using EczaneOtcFiyat.Api.Services.Orchestration;
using EczaneOtcFiyat.Api.Services.Pazaryeri;
using EczaneOtcFiyat.Shared.Admin;
using EczaneOtcFiyat.Shared.Auth;
using EczaneOtcFiyat.Shared.Mobile;
using EczaneOtcFiyat.Stubs.CentralServer;
using EczaneOtcFiyat.Tests.Account;
using EczaneOtcFiyat.Tests.Pricing;
using EczaneOtcFiyat.Tests.TestSupport;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace EczaneOtcFiyat.Tests.Mobile;

public sealed class MobilePriceBridgeTests : IDisposable
{
    /// <summary>
    /// A new folder per instance; xUnit creates one instance per test, so no state file is shared
    /// between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Recursive delete, since the services write several files into the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>The program's registrations, its state files in the test's folder.</summary>
    private IServiceCollection Servisler(Func<HttpMessageHandler> handler, FakeLicenseAuth auth)
    {
        var services = new ServiceCollection().AddDesktopOn(handler, auth);
        // Each file-backed service is given a path inside the test's folder rather than its
        // default location.
        services.AddSingleton<IDepotCredentialCache>(new DepotCredentialCache(Path.Combine(_dir, "onbellek.bin")));
        services.AddSingleton(sp => new DesktopSettingsService(sp.GetRequiredService<IDepotCredentialGateway>(), Path.Combine(_dir, "mobil.json")) { IsDesktopApp = true });
        services.AddSingleton(new AramaKayitService(Path.Combine(_dir, "arama.json")));
        services.AddSingleton(new FiyatGecmisiService(Path.Combine(_dir, "fiyat.json")));
        return services;
    }

    /// <summary>
    /// Polls the condition up to 300 times at 50 ms intervals, about 15 seconds. On timeout it
    /// returns without throwing, and the assertions that follow report the failure.
    /// </summary>
    private static async Task Bekle(Func<Task<bool>> kosul)
    {
        for (var i = 0; i < 300 && !await kosul(); i++)
            await Task.Delay(50);
    }

    [Fact]
    public async Task A_phone_scan_through_the_hub_gets_the_Ecza1_price_then_the_cache_and_a_bad_code_its_error()
    {
        await using var app = await CentralServerHost.StartAsync();
        await using var site = await Ecza1SiteHost.BaslatAsync();
        var server = app.GetTestServer();
        var eczane = server.CreateClient();
        // This pharmacy client uses the same bearer value the desktop signs in with further down.
        eczane.DefaultRequestHeaders.Authorization = new("Bearer", "mobil-kopru");
        // The credentials are saved on the server first; SyncNowAsync further down brings them to
        // the desktop.
        await eczane.PostAsJsonAsync("api/account/depots", new DepotCredentialSaveRequest
        {
            Upserts = [new DepotCredentialDto { DepotKey = "Ecza1", Username = "gln", Password = "sifre" }]
        });

        var auth = new FakeLicenseAuth();
        var services = Servisler(server.CreateHandler, auth);
        site.Ecza1Istemcisi(services);
        services.Configure<DepoAyarlari>(o => o.Ecza1.BaseUrl = "http://localhost");
        await using var sp = services.BuildServiceProvider();
        // The settings path is set after the provider is built, but before any sync, so the depot
        // settings file lands in the temp folder.
        sp.GetRequiredService<DepotCredentialService>().LocalSettingsPath = Path.Combine(_dir, "depo-ayarlari.json");
        // A zero minimum request interval keeps the scans in a row from being held back between
        // site requests.
        sp.GetRequiredService<Ecza1DepoService>().MinIstekAraligiTest = TimeSpan.Zero;
        // Background services start before sign-in, sync follows sign-in, and the wait keeps
        // scanning from starting until the server reports at least one online desktop worker.
        DesktopAppBootstrap.StartBackgroundServices(sp);
        auth.SignIn(FakeLicenseAuth.Owner("mobil-kopru"));
        await sp.GetRequiredService<DepotCredentialService>().SyncNowAsync();
        await Bekle(async () => (await eczane.GetFromJsonAsync<List<OnlineDesktopInfoDto>>("api/account/desktop-workers"))!.Count > 0);

        // The phone pairs with a code of the account and scans through the server.
        var kod = await (await eczane.PostAsync("api/mobile/pairing-code", null)).Content.ReadFromJsonAsync<MobilePairingCodeResponse>();
        // Pairing returns a device token, which the phone then uses as its bearer token for scans.
        var eslesme = await (await server.CreateClient().PostAsJsonAsync("api/mobile/pair", new MobilePairRequest(kod!.Code, "Telefon", "ios", null, null)))
            .Content.ReadFromJsonAsync<MobilePairResponse>();
        var telefon = server.CreateClient();
        telefon.DefaultRequestHeaders.Authorization = new("Bearer", eslesme!.DeviceToken);

        // Posts a scan and expects 202 Accepted with a request id. It then polls that request's
        // updates until any of them is completed and returns every update received so far.
        async Task<List<MobilePriceUpdateDto>> Tara(MobilePriceScanCommandDto komut)
        {
            var yanit = await telefon.PostAsJsonAsync("api/mobile/scan", komut);
            Assert.Equal(HttpStatusCode.Accepted, yanit.StatusCode);
            var istek = (await yanit.Content.ReadFromJsonAsync<MobileScanAccepted>())!.RequestId;
            List<MobilePriceUpdateDto> gelen = [];
            await Bekle(async () => (gelen = (await telefon.GetFromJsonAsync<List<MobilePriceUpdateDto>>($"api/mobile/scan/{istek}"))!).Any(u => u.IsCompleted));
            return gelen;
        }

        var son = (await Tara(new() { RawCode = "010869000000101921SERI01\u001D17280131" + "10LOT42" }))[^1];
        Assert.True(son.IsCompleted);
        Assert.Equal(("8690000001019", true, new DateOnly(2028, 1, 31), "LOT42"), (son.Barkod, son.IsGs1Karekod, son.ExpiryDate, son.BatchNumber));
        Assert.Equal("C Vitamini 1000 mg 30 Efervesan Tablet", son.UrunAdi);
        var ecza1 = Assert.Single(son.Kaynaklar);
        Assert.Equal(("Ecza1", "Bulundu"), (ecza1.Kaynak, ecza1.Durum));
        // Both listings come back in ascending price order.
        Assert.Equal([138.90m, 142.50m], ecza1.PazaryeriIlanlari!.Select(i => i.Fiyat));

        // A second scan of the same barcode is answered with a single snapshot update, and the
        // site's login count stays at one.
        var tekrar = Assert.Single(await Tara(new() { Barkod = "8690000001019" }));
        Assert.True(tekrar.IsSnapshot && tekrar.IsCompleted);
        Assert.Equal([138.90m, 142.50m], Assert.Single(tekrar.Kaynaklar).PazaryeriIlanlari!.Select(i => i.Fiyat));
        Assert.Equal(1, site.GirisSayisi);

        // An unreadable raw code gives one update that carries the error text and no prices.
        var hatali = Assert.Single(await Tara(new() { RawCode = "abc" }));
        Assert.Equal("Geçersiz barkod veya karekod.", hatali.ErrorMessage);
    }

    /// <summary>
    /// Stands in for the phone connection: Gelen raises the scan event as if a phone had sent the
    /// command. Updates the service sends are collected in a concurrent queue, because several
    /// scans may send at once.
    /// </summary>
    private sealed class SahteKanal : IMobileBridgeTransport
    {
        public ConcurrentQueue<MobilePriceUpdateDto> Gonderilen { get; } = new();
        public event Action<MobilePriceScanCommandDto>? MobileScanRequested;
        public void Gelen(MobilePriceScanCommandDto komut) => MobileScanRequested?.Invoke(komut);

        public Task SendMobilePriceUpdateAsync(MobilePriceUpdateDto update, CancellationToken cancellationToken)
        {
            Gonderilen.Enqueue(update);
            return Task.CompletedTask;
        }
    }

    /// <summary>One source answers at once; the last waits for the gate.</summary>
    private sealed class BekleyenTarama(Task kapi) : IFiyatOrchestrationService
    {
        /// <summary>
        /// The first part, Farmazon not found, is yielded at once. The method then waits on the
        /// gate, honouring cancellation, before the final Capsule part that marks all sources
        /// complete.
        /// </summary>
        public async IAsyncEnumerable<DepoFiyatParcasi> StreamKonsolideFiyatAsync(string barkod, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            yield return new DepoFiyatParcasi(FiyatKaynak.Farmazon, DepoSorguDurumu.Bulunamadi, null, null);
            await kapi.WaitAsync(cancellationToken);
            yield return new DepoFiyatParcasi(FiyatKaynak.Capsule, DepoSorguDurumu.Bulundu,
                new UrunFiyatModel { Barkod = barkod, UrunAdi = "Ürün", Ptsf = 50m, Kaynak = FiyatKaynak.Capsule }, null) { TumKaynaklarTamamlandi = true };
        }
    }

    [Fact]
    public async Task Three_scans_stream_each_source_and_a_final_update_while_a_fourth_is_told_busy()
    {
        var kanal = new SahteKanal();
        // Continuations run asynchronously, so SetResult does not resume the waiting scans inline
        // on the test thread.
        var kapi = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var services = Servisler(() => new FakeHttpHandler(_ => new HttpResponseMessage(HttpStatusCode.NotFound)), new FakeLicenseAuth());
        services.AddSingleton<IMobileBridgeTransport>(kanal);
        // Scoped, so each scan's scope builds its own instance, but all of them wait on the same
        // gate task.
        services.AddScoped<IFiyatOrchestrationService>(_ => new BekleyenTarama(kapi.Task));
        await using var sp = services.BuildServiceProvider();
        sp.GetRequiredService<MobilePriceBridgeService>().Start();

        // Four scans are raised back to back while the gate is shut, so the first ones are still
        // waiting when the fourth arrives.
        foreach (var barkod in new[] { "8690000001019", "8690000001026", "8690000001033", "8680001000017" })
            kanal.Gelen(new MobilePriceScanCommandDto { RequestId = Guid.NewGuid(), Barkod = barkod });
        // The gate opens only after the busy error has been sent, so the refusal is seen while the
        // other scans are still open.
        await Bekle(() => Task.FromResult(kanal.Gonderilen.Any(u => u.ErrorMessage is not null)));
        kapi.SetResult();
        // Four completed updates are expected: three final Capsule updates plus the busy reply,
        // which is itself marked completed.
        await Bekle(() => Task.FromResult(kanal.Gonderilen.Count(u => u.IsCompleted) == 4));

        var yogun = Assert.Single(kanal.Gonderilen, u => u.ErrorMessage is not null);
        Assert.Equal("Eczane bilgisayarı şu an yoğun. Birkaç saniye sonra tekrar okutun.", yogun.ErrorMessage);
        var taramalar = kanal.Gonderilen.Where(u => u.ErrorMessage is null).GroupBy(u => u.RequestId).ToList();
        Assert.Equal(3, taramalar.Count);
        // Each accepted scan sends exactly two updates: Farmazon with counts 1 and 0, not
        // completed, then Capsule with counts 2 and 2, completed.
        Assert.All(taramalar, t => Assert.Equal(
            [(false, 1, 0, "Farmazon"), (true, 2, 2, "Capsule")],
            t.Select(u => (u.IsCompleted, u.CompletedCount, u.TotalCount, u.Kaynaklar[0].Kaynak))));
    }
}
