/*
 * Tests the orders page. The test class is itself the bUnit context. Its constructor registers the
 * desktop services with a license server base URL and routes the "LicenseServer" named client
 * through a fake handler, whose reply each test sets through _answer. The tests cover the
 * day-grouped list and its search, depot and status filters, the repeat badge, the permission
 * gate, and the error shown when loading fails.
 */
using System.Net;
using System.Net.Http.Json;
using Bunit;
using EczaneOtcFiyat.Api.Components.Pages;
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Services.Auth;
using EczaneOtcFiyat.Shared.Auth;
using EczaneOtcFiyat.Shared.Workspace;
using EczaneOtcFiyat.Tests.TestSupport;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace EczaneOtcFiyat.Tests.Orders;

public class SiparislerimTests : BunitContext
{
    private readonly FakeLicenseAuth _auth = new();
    /// <summary>
    /// The default reply is an empty 200; each test replaces it before rendering.
    /// </summary>
    private Func<HttpRequestMessage, HttpResponseMessage> _answer = _ => new HttpResponseMessage(HttpStatusCode.OK);
    private readonly FakeHttpHandler _handler;

    public SiparislerimTests()
    {
        // The handler reads _answer through a lambda on every call, so a later reassignment takes
        // effect without a new handler.
        _handler = new FakeHttpHandler(r => _answer(r));
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["LicenseServer:BaseUrl"] = "http://lisans.test/" })
            .Build();
        Services.AddLogging();
        Services.AddEczaneOtcFiyatDesktop(config);
        // Registered after AddEczaneOtcFiyatDesktop, so the named client's primary handler is this
        // fake.
        Services.AddHttpClient("LicenseServer").ConfigurePrimaryHttpMessageHandler(() => _handler);
        Services.AddSingleton<ILicenseAuthService>(_auth);
    }

    /// <summary>
    /// Builds an order line with a fixed branch and quantity, placed the given span before the
    /// current UTC time.
    /// </summary>
    private static WorkspaceOrderLineDto Satir(string kaynak, string urun, string no, string durum, TimeSpan once) => new()
    {
        Kaynak = kaynak, UrunAdi = urun, SiparisNo = no, Durum = durum, Sube = "Merkez", Miktar = 2,
        OrderedAtUtc = DateTime.UtcNow - once
    };

    /// <summary>
    /// Makes the fake server return the given lines as a JSON order list.
    /// </summary>
    private void Sunucu(params WorkspaceOrderLineDto[] satirlar) =>
        _answer = _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(new WorkspaceOrderListDto { Items = [.. satirlar] }) };

    private static string[] Numaralar(IRenderedComponent<Siparislerim> cut) =>
        cut.FindAll(".ff-orders-tbody .ff-order-no").Select(e => e.TextContent.Trim()).ToArray();

    [Fact]
    public void Lists_the_servers_orders_by_day_and_the_filters_narrow_them()
    {
        var satirlar = new[]
        {
            Satir("SelcukEcza", "PAROL 500 MG 20 TABLET", "S1", "Sevk edildi", TimeSpan.FromMinutes(1)),
            Satir("BekDepo", "Majezik 100 mg", "S2", "Hazırlanıyor", TimeSpan.FromMinutes(2)),
            Satir("SelcukEcza", "Bepanthen Krem", "S3", "Faturalandı", TimeSpan.FromDays(3)),
        };
        Sunucu(satirlar);
        _auth.SignIn(FakeLicenseAuth.Owner("tok-a"));

        var cut = Render<Siparislerim>();

        cut.WaitForAssertion(() => Assert.Equal(["S1", "S2", "S3"], Numaralar(cut)));
        // The expected number of day separators is computed from Turkey-time dates rather than
        // fixed. For example, just after midnight in Turkey, the lines from one and two minutes
        // ago can fall on different days.
        var gunler = satirlar.Select(s => TimeZoneInfo.ConvertTimeFromUtc(s.OrderedAtUtc, SiparisSyncService.TurkiyeSaati).Date).Distinct().Count();
        var ayiricilar = cut.FindAll(".ff-orders-day-sep span");
        Assert.Equal(gunler, ayiricilar.Count);
        // The newest lines come first, so the first separator is today's.
        Assert.StartsWith("Bugün", ayiricilar[0].TextContent);
        var istek = Assert.Single(_handler.Requests);
        // Exactly one request, to the orders endpoint under the configured base URL, carrying the
        // session's access token as bearer.
        Assert.Equal("http://lisans.test/api/workspace/orders", istek.RequestUri!.ToString());
        Assert.Equal("tok-a", istek.Headers.Authorization?.Parameter);

        // "500 parol" matches "PAROL 500 MG 20 TABLET" with the words in another order and another
        // case.
        cut.Find(".ff-orders-search-input").Input("500 parol");
        Assert.Equal(["S1"], Numaralar(cut));
        // The search is cleared before the next filter, so the filters tested do not stack.
        cut.Find(".ff-orders-search-clear").Click();

        // The pill whose text contains "BEK" narrows the list to BekDepo. The first pill is
        // clicked afterwards to undo that before the status test.
        cut.FindAll(".ff-depot-pill").Single(b => b.TextContent.Contains("BEK")).Click();
        Assert.Equal(["S2"], Numaralar(cut));
        cut.FindAll(".ff-depot-pill")[0].Click();

        // The fourth KPI card is the Faturalandı filter; a second click turns it off, bringing
        // back all three lines.
        var faturalandi = () => cut.FindAll(".ff-kpi-card")[3];
        faturalandi().Click();
        Assert.Equal(["S3"], Numaralar(cut));
        faturalandi().Click();
        Assert.Equal(3, Numaralar(cut).Length);
    }

    [Fact]
    public void Repeat_badge_counts_the_same_product_at_one_depot_within_its_window()
    {
        // Same-depot lines are spelled differently on purpose. S4 is 30 hours old, outside the
        // 24-hour window, and S5 is at another depot. Exactly two badges reading "24 saatte 2×"
        // are expected.
        Sunucu(
            Satir("SelcukEcza", "Majezik 100 mg", "S1", "Sevk edildi", TimeSpan.FromHours(1)),
            Satir("SelcukEcza", "MAJEZİK-100 MG", "S2", "Hazırlanıyor", TimeSpan.FromHours(5)),
            Satir("SelcukEcza", "majezik 100 mg", "S3", "İptal edildi", TimeSpan.FromHours(2)),
            Satir("SelcukEcza", "Majezik 100 mg", "S4", "Faturalandı", TimeSpan.FromHours(30)),
            Satir("NevzatEcza", "Majezik 100 mg", "S5", "Sevk edildi", TimeSpan.FromHours(1)));
        _auth.SignIn(FakeLicenseAuth.Owner());

        var cut = Render<Siparislerim>();

        cut.WaitForAssertion(() => Assert.Equal(5, Numaralar(cut).Length));
        var rozetler = cut.FindAll(".ff-order-dup");
        Assert.Equal(2, rozetler.Count);
        Assert.All(rozetler, r => Assert.Equal("24 saatte 2×", r.TextContent.Trim()));
    }

    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 0)]
    public void Without_orders_view_the_gate_shows_its_text(bool oturumAcik, int istekSayisi)
    {
        // The signed-in session has only the depot.credentials permission. The gate text shows
        // either way, while the request count differs: one signed in, none signed out.
        if (oturumAcik)
            _auth.SignIn(new PharmacySessionDto { AccessToken = "t", CanUseApp = true, Permissions = ["depot.credentials"] });

        var cut = Render<Siparislerim>();

        Assert.Contains("hesap sahibinden izin isteyebilirsiniz", cut.Find(".yetki-yok").TextContent);
        Assert.Empty(cut.FindAll(".ff-orders-page"));
        Assert.Equal(istekSayisi, _handler.Requests.Count);
    }

    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, "Sunucu hatası (500).")]
    [InlineData((HttpStatusCode)0, "Sunucuya ulaşılamadı.")]
    public void A_failed_refresh_shows_its_error(HttpStatusCode durum, string metin)
    {
        // Status 0 makes the handler throw, which covers the unreachable-server message.
        _answer = _ => durum == 0 ? throw new HttpRequestException("kapalı") : new HttpResponseMessage(durum);
        _auth.SignIn(FakeLicenseAuth.Owner());

        var cut = Render<Siparislerim>();

        cut.WaitForAssertion(() => Assert.Contains(metin, cut.Find(".ff-orders-alert").TextContent));
        Assert.Contains("Siparişler okunamadı", cut.Find(".ff-empty-board h3").TextContent);
        // After a failure the refresh button is back to its idle "Yenile" label.
        Assert.Equal("Yenile", cut.Find(".ff-orders-refresh-btn span").TextContent);
    }
}
