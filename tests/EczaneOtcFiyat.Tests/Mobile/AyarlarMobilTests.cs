/*
 * Tests the mobile settings page and the client behind it. The first test runs against an
 * in-process central server stub. It renders the page, creates a pairing code and pairs a phone
 * through the server's HTTP API with that code. It then reloads the device list, revokes the
 * device, and checks through the client that the server's list is empty. The second test drives
 * the client alone through a fake HTTP handler. It checks the Turkish message each failure maps
 * to, and that no request goes out while signed out.
 */
using System.Net;
using System.Net.Http.Json;
using Bunit;
using EczaneOtcFiyat.Api.Components.Pages;
using EczaneOtcFiyat.Api.Services.Auth;
using EczaneOtcFiyat.Shared.Mobile;
using EczaneOtcFiyat.Stubs.CentralServer;
using EczaneOtcFiyat.Tests.Account;
using EczaneOtcFiyat.Tests.TestSupport;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace EczaneOtcFiyat.Tests.Mobile;

public class AyarlarMobilTests
{
    /// <summary>
    /// Upper bound for every WaitForAssertion here; the page loads over HTTP asynchronously, so
    /// checks are retried until they pass or this much time has passed.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    [Fact]
    public async Task Page_shows_a_pairing_code_with_its_QR_lists_the_paired_phone_and_revokes_it()
    {
        await using var app = await CentralServerHost.StartAsync();
        var auth = new FakeLicenseAuth();
        auth.SignIn(FakeLicenseAuth.Owner("mobil-sayfa"));
        await using var ctx = new BunitContext();
        // The desktop registrations are pointed at the test server's handler, so the page's calls
        // reach the stub in process; the owner sign-in above supplies the token they carry.
        ctx.Services.AddDesktopOn(app.GetTestServer().CreateHandler, auth);

        var cut = ctx.Render<AyarlarMobil>();
        // The empty-state text only appears after the first device list has loaded, so this also
        // waits for that load.
        cut.WaitForAssertion(() => Assert.Contains("Henüz bağlı bir mobil cihaz yok", cut.Markup), Wait);

        await cut.InvokeAsync(() => cut.Find(".mobil-qr-actions button").Click());
        cut.WaitForAssertion(() =>
        {
            // The code must be exactly six digits, a QR SVG must be drawn, and the countdown must
            // read between 01:00 and 02:59.
            Assert.Matches("^[0-9]{6}$", cut.Find(".mobil-code-box").TextContent);
            Assert.NotNull(cut.Find(".mobil-qr-frame svg"));
            Assert.Matches(@"Kalan süre: 0[12]:\d\d", cut.Find(".mobil-countdown-pill").TextContent);
        }, Wait);

        // The phone pairs with the code shown.
        var phone = app.GetTestServer().CreateClient();
        // The phone client carries no authorization header; it pairs with only the code read from
        // the page plus a device name, platform, version and owner name.
        var paired = await phone.PostAsJsonAsync("api/mobile/pair",
            new MobilePairRequest(cut.Find(".mobil-code-box").TextContent, "Ayşe'nin telefonu", "android", "1.2", "Ayşe"));
        Assert.Equal(HttpStatusCode.OK, paired.StatusCode);

        // The test clicks the "Yenile" button to reload the list before it expects the new device
        // to show.
        await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent.Contains("Yenile")).Click());
        // The platform tag is the platform upper-cased plus "v" and the version: "android" and
        // "1.2" become "ANDROID v1.2".
        cut.WaitForAssertion(() => Assert.Equal(("Ayşe'nin telefonu", "ANDROID v1.2"),
            (cut.Find(".mobil-device-title span").TextContent, cut.Find(".mobil-platform-tag").TextContent)), Wait);

        await cut.InvokeAsync(() => cut.Find(".mobil-revoke-btn").Click());
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".mobil-device-row")), Wait);
        // Checks the server side as well, so an emptied table on the page alone would not pass.
        var (devices, _) = await ctx.Services.GetRequiredService<MobileDevicesClient>().ListDevicesAsync();
        Assert.Empty(devices!);
    }

    [Theory]
    [InlineData(true, 401, "Oturumunuzun süresi dolmuş. Lütfen yeniden giriş yapın.")]
    [InlineData(true, 403, "Bu işlem için yetkiniz yok.")]
    [InlineData(true, 404, "Sunucu henüz mobil köprü sürümüne güncellenmemiş olabilir.")]
    [InlineData(true, 500, "Sunucu hatası (500).")]
    [InlineData(true, 200, "Sunucudan geçersiz yanıt geldi.")] // a JSON null body
    [InlineData(true, 0, "Sunucuya ulaşılamadı.")] // the request fails
    [InlineData(false, 200, "Oturum açık değil.")]
    public async Task Client_turns_each_failure_into_its_text(bool signedIn, int status, string text)
    {
        // Status 0 makes the handler throw, which covers the unreachable server case. Every other
        // status returns the literal body "null", so the 200 case tests a JSON null body.
        var handler = new FakeHttpHandler(_ => status == 0
            ? throw new HttpRequestException("kapalı")
            : new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent("null") });
        var auth = new FakeLicenseAuth();
        if (signedIn) auth.SignIn(FakeLicenseAuth.Owner());
        await using var sp = new ServiceCollection().AddDesktopOn(() => handler, auth).BuildServiceProvider();

        var (code, error) = await sp.GetRequiredService<MobileDevicesClient>().CreatePairingCodeAsync();

        Assert.Null(code);
        Assert.Equal(text, error);
        // Signed out, the client answers without sending anything; signed in, exactly one request
        // is made even when it fails.
        Assert.Equal(signedIn ? 1 : 0, handler.Requests.Count);
    }
}
