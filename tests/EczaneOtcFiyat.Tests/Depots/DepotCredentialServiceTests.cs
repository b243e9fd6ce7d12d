using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using EczaneOtcFiyat.Api.Configuration;
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Models;
using EczaneOtcFiyat.Api.Services.Auth;
using EczaneOtcFiyat.Api.Services.Common;
using EczaneOtcFiyat.Shared.Auth;
using EczaneOtcFiyat.Tests.Account;
using EczaneOtcFiyat.Tests.TestSupport;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace EczaneOtcFiyat.Tests.Depots;

public sealed class DepotCredentialServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Upper bound for the first sync in KurAsync.
    /// </summary>
    private static readonly TimeSpan Bekle = TimeSpan.FromSeconds(15);
    /// <summary>
    /// A new temporary folder per test instance; DisposeAsync deletes it with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Every depot save body the desktop posted, in order, filled by Kaydedici;
    /// A_save_sends_only_the_changed_keys reads them by index.
    /// </summary>
    private readonly List<DepotCredentialSaveRequest> _gonderilen = [];
    private WebApplication _app = null!;

    /// <summary>
    /// xUnit runs this on a new instance before each test, so no account data carries over between
    /// tests.
    /// </summary>
    public async Task InitializeAsync() => _app = await CentralServerHost.StartAsync();

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// A plain client acting as the account named by token, used to seed and read the server
    /// directly, past the desktop services.
    /// </summary>
    private HttpClient Sunucu(string token)
    {
        var http = _app.GetTestServer().CreateClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return http;
    }

    private static DepotCredentialDto Dto(string key, string user, string pass) => new() { DepotKey = key, Username = user, Password = pass };

    private async Task SunucuyaYazAsync(string token, params DepotCredentialDto[] upserts) =>
        (await Sunucu(token).PostAsJsonAsync("api/account/depots", new DepotCredentialSaveRequest { Upserts = [.. upserts] })).EnsureSuccessStatusCode();

    /// <summary>
    /// Server items as sorted "key:username" strings, so assertions do not depend on the server's
    /// order.
    /// </summary>
    private async Task<string[]> SunucudakilerAsync(string token) =>
        (await Sunucu(token).GetFromJsonAsync<DepotCredentialListDto>("api/account/depots"))!.Items
            .Select(i => $"{i.DepotKey}:{i.Username}").Order().ToArray();

    /// <summary>The program's services, signed in, on the stand-in (or on <paramref name="handler"/>), started and synced once.</summary>
    private async Task<Kurulum> KurAsync(string token, Func<HttpMessageHandler>? handler = null)
    {
        var auth = new FakeLicenseAuth();
        auth.SignIn(FakeLicenseAuth.Owner(token));
        var k = new Kurulum(auth);
        var services = new ServiceCollection().AddDesktopOn(handler ?? (() => new Kaydedici(_gonderilen) { InnerHandler = _app.GetTestServer().CreateHandler() }), auth);
        // Registered after AddDesktopOn; for a single resolution the last registration wins, so
        // the service uses this cache, whose Load gives nothing and leaves the server as the only
        // source.
        services.AddSingleton<IDepotCredentialCache>(k.Onbellek);
        services.AddSingleton<IDepoFiyatService>(k.Ecza1);
        services.AddSingleton<IDepoFiyatService>(k.Selcuk);
        k.Sp = services.BuildServiceProvider();
        k.Servis = k.Sp.GetRequiredService<DepotCredentialService>();
        // Preheat is off and the local settings file is put in the test folder, both set before
        // Start so the first sync uses them.
        k.Servis.PreheatEnabled = false;
        k.Servis.LocalSettingsPath = Path.Combine(_dir, "depo-ayarlari.json");
        k.Servis.Start();
        await k.Servis.EnsureLoadedAsync(Bekle);
        return k;
    }

    [Fact]
    public async Task Sync_applies_the_accounts_values_and_resets_the_changed_depot_and_sign_out_clears_them()
    {
        await SunucuyaYazAsync("hesap-1", Dto("Ecza1", "u1", "p1"));
        var k = await KurAsync("hesap-1");

        Assert.True(k.Servis.InitialSyncVerified);
        Assert.Equal(("u1", "p1"), (k.Options.Ecza1.Username, k.Options.Ecza1.Password));
        Assert.Equal("u1", k.Monitor.Ecza1.Username); // through the configuration source, as Ecza1DepoService reads it
        // Only the depot whose value changed has its session reset: Ecza1 once, SelcukEcza not at
        // all.
        Assert.Equal((1, 0), (k.Ecza1.Sifirlama, k.Selcuk.Sifirlama));
        Assert.Equal(k.Auth.Current!.AccountId, k.Onbellek.Hesap);
        Assert.Equal("u1", k.Onbellek.Kayit!.Items["Ecza1"].Username);

        k.Auth.SignOut();

        // Sign-out clears the values from both options views and deletes the cached snapshot.
        Assert.Equal(("", ""), (k.Options.Ecza1.Username, k.Monitor.Ecza1.Username));
        Assert.Null(k.Onbellek.Kayit);
        Assert.Equal((2, 1), (k.Ecza1.Sifirlama, k.Selcuk.Sifirlama)); // every session
        Assert.False(k.Servis.HasAnyConfiguredDepot());
    }

    [Fact]
    public async Task A_save_sends_only_the_changed_keys()
    {
        await SunucuyaYazAsync("hesap-2", Dto("Ecza1", "u1", "p1"));
        var k = await KurAsync("hesap-2");
        var settings = k.Sp.GetRequiredService<DesktopSettingsService>();
        DesktopSettingsService.DepoCredentialKayit Kayit(string u, string p) => new() { Username = u, Password = p };

        // Ecza1 equals the server's value, Capsule is new and BekDepo is empty with nothing on the
        // server, so only Capsule is upserted and nothing is deleted.
        await settings.SaveDepoAyarlariAsync(new() { Ecza1 = Kayit("u1", "p1"), Capsule = Kayit("cu", "cp"), BekDepo = Kayit("", "") });
        var istek = Assert.Single(_gonderilen);
        Assert.Equal(["Capsule"], istek.Upserts.Select(u => u.DepotKey));
        Assert.Empty(istek.Deletes);

        // A whitespace-only username counts as empty, so Ecza1 is deleted on the server and
        // cleared locally while Capsule stays.
        await settings.SaveDepoAyarlariAsync(new() { Ecza1 = Kayit(" ", ""), Capsule = Kayit("cu", "cp") });
        Assert.Empty(_gonderilen[1].Upserts);
        Assert.Equal(["Ecza1"], _gonderilen[1].Deletes);
        Assert.Equal(["Capsule:cu"], await SunucudakilerAsync("hesap-2"));
        Assert.Equal(("", "cu"), (k.Options.Ecza1.Username, k.Monitor.Capsule.Username));
    }

    [Fact]
    public async Task A_local_legacy_value_moves_to_the_account_and_is_cleared_from_the_file()
    {
        var dosya = Path.Combine(_dir, "depo-ayarlari.json");
        // Legacy file: Ecza1 exists only locally, BekDepo both locally and, with another value, on
        // the server.
        File.WriteAllText(dosya, """{"Ecza1":{"Username":"yerel","Password":"p","BaseUrl":"http://x/"},"BekDepo":{"Username":"eski","Password":"p"}}""");
        await SunucuyaYazAsync("hesap-3", Dto("BekDepo", "sunucu", "p2"));

        var k = await KurAsync("hesap-3");

        Assert.Equal(["BekDepo:sunucu", "Ecza1:yerel"], await SunucudakilerAsync("hesap-3")); // the server's value wins
        Assert.Equal(("yerel", "sunucu"), (k.Options.Ecza1.Username, k.Options.BekDepo.Username));
        // Username and Password are removed from the file while other fields such as BaseUrl stay;
        // the round trip through JsonElement evens out formatting before comparing.
        Assert.Equal("""{"Ecza1":{"BaseUrl":"http://x/"},"BekDepo":{}}""",
            JsonSerializer.Serialize(JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(dosya))));
    }

    [Fact]
    public async Task A_server_without_depot_support_is_verified_and_a_save_says_why_it_failed()
    {
        // Every request answers 404, as from a server without the depot endpoints.
        var k = await KurAsync("hesap-4", () => new FakeHttpHandler(_ => new HttpResponseMessage(HttpStatusCode.NotFound)));

        // The first sync still counts as verified although the server does not support depots.
        Assert.Equal((false, true), (k.Servis.ServerSupported, k.Servis.InitialSyncVerified));
        var hata = await Assert.ThrowsAsync<DepotCredentialException>(() => k.Sp.GetRequiredService<DesktopSettingsService>()
            .SaveDepoAyarlariAsync(new() { Ecza1 = new() { Username = "u", Password = "p" } }));
        Assert.Contains("desteklemiyor", hata.Message);
    }

    /// <summary>
    /// Each row feeds one status code and body to SaveAsync: 200 parses the camelCase items, 409
    /// carries the server's error text, 405 becomes Unsupported and 401 Unauthorized, each with a
    /// fixed message.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, """{"items":[{"depotKey":"Ecza1","username":"u"}]}""", DepotServerStatus.Ok, null)]
    [InlineData(HttpStatusCode.Conflict, """{"error":"Başka bir kayıt sürüyor."}""", DepotServerStatus.Failed, "Başka bir kayıt sürüyor.")]
    [InlineData(HttpStatusCode.MethodNotAllowed, "", DepotServerStatus.Unsupported, "Sunucu depo bilgilerini desteklemiyor.")]
    [InlineData(HttpStatusCode.Unauthorized, "", DepotServerStatus.Unauthorized, "Oturumunuzun süresi dolmuş. Lütfen yeniden giriş yapın.")]
    public async Task The_save_answer_maps_to_the_services_status(HttpStatusCode kod, string govde, DepotServerStatus durum, string? hata)
    {
        var auth = new FakeLicenseAuth();
        auth.SignIn(FakeLicenseAuth.Owner());
        await using var sp = new ServiceCollection().AddDesktopOn(() => new FakeHttpHandler(_ =>
            new HttpResponseMessage(kod) { Content = new StringContent(govde, System.Text.Encoding.UTF8, "application/json") }), auth).BuildServiceProvider();

        var sonuc = await sp.GetRequiredService<DepotCredentialsClient>().SaveAsync(new DepotCredentialSaveRequest());

        Assert.Equal((durum, hata), (sonuc.Status, sonuc.Error));
        if (durum == DepotServerStatus.Ok)
            Assert.Equal("u", Assert.Single(sonuc.Result!.Items).Username);
    }

    /// <summary>
    /// One test's wiring: the session, the fakes handed to the container, and DepoAyarlari read
    /// through IOptions and through IOptionsMonitor.
    /// </summary>
    private sealed class Kurulum(FakeLicenseAuth auth)
    {
        public FakeLicenseAuth Auth { get; } = auth;
        public SahteOnbellek Onbellek { get; } = new();
        public SahteDepo Ecza1 { get; } = new(FiyatKaynak.Ecza1);
        public SahteDepo Selcuk { get; } = new(FiyatKaynak.SelcukEcza);
        public ServiceProvider Sp { get; set; } = null!;
        public DepotCredentialService Servis { get; set; } = null!;
        public DepoAyarlari Options => Sp.GetRequiredService<IOptions<DepoAyarlari>>().Value;
        public DepoAyarlari Monitor => Sp.GetRequiredService<IOptionsMonitor<DepoAyarlari>>().CurrentValue;
    }

    /// <summary>
    /// Cache that starts empty and only records what the service saves or deletes, so tests can
    /// check which account and snapshot were kept.
    /// </summary>
    private sealed class SahteOnbellek : IDepotCredentialCache
    {
        public Guid? Hesap;
        public DepotCredentialSnapshot? Kayit;
        public (Guid? AccountId, DepotCredentialSnapshot Snapshot) Load() => (null, DepotCredentialSnapshot.Empty);
        public void Save(Guid accountId, DepotCredentialSnapshot snapshot) => (Hesap, Kayit) = (accountId, snapshot);
        public void Delete() => (Hesap, Kayit) = (null, null);
    }

    /// <summary>
    /// Depot service that only counts ResetSession calls; it reports no credentials and no prices.
    /// </summary>
    private sealed class SahteDepo(FiyatKaynak kaynak) : IDepoFiyatService
    {
        public int Sifirlama;
        public FiyatKaynak Kaynak => kaynak;
        public bool HasConfiguredCredentials() => false;
        public void ResetSession() => Sifirlama++;
        public Task<UrunFiyatModel?> GetFiyatAsync(string barkod, CancellationToken cancellationToken = default) => Task.FromResult<UrunFiyatModel?>(null);
    }

    /// <summary>Records the depot save bodies on their way to the stand-in.</summary>
    private sealed class Kaydedici(List<DepotCredentialSaveRequest> gonderilen) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (request.Method == HttpMethod.Post && request.RequestUri!.AbsolutePath == "/api/account/depots")
                gonderilen.Add((await request.Content!.ReadFromJsonAsync<DepotCredentialSaveRequest>(ct))!);
            return await base.SendAsync(request, ct);
        }
    }
}
