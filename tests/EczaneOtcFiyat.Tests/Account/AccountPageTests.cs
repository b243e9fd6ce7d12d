using System.Net;
using Bunit;
using EczaneOtcFiyat.Api.Components.Pages;
using EczaneOtcFiyat.Tests.TestSupport;
using Microsoft.AspNetCore.TestHost;

namespace EczaneOtcFiyat.Tests.Account;

public class AccountPageTests
{
    [Theory]
    [InlineData(0, "E-posta değişiklik linki hesap-e@eczane.test adresine gönderildi.", "hesap-e")]
    [InlineData(1, "Telefon değişiklik linki hesap-t@eczane.test adresine gönderildi.", "hesap-t")]
    public async Task Signed_in_page_shows_the_profile_and_answers_a_change_request_with_the_server_text(int button, string sent, string token)
    {
        await using var app = await CentralServerHost.StartAsync();
        var auth = new FakeLicenseAuth();
        auth.SignIn(FakeLicenseAuth.Owner(token));
        await using var ctx = new BunitContext();
        ctx.Services.AddDesktopOn(app.GetTestServer().CreateHandler, auth);

        var cut = ctx.Render<AyarlarIletisim>();
        // phone: the session's, as the server has none
        cut.WaitForAssertion(() => Assert.Equal([$"{token}@eczane.test", "05550000000"],
            cut.FindAll(".settings-readonly").Select(e => e.TextContent).ToArray()));
        // Rendering the page refreshes the session exactly once.
        Assert.Equal(1, auth.RefreshCount);

        cut.FindAll("button")[button].Click();
        cut.WaitForAssertion(() => Assert.Equal(sent, cut.Find(".alert-success").TextContent));

        cut.FindAll("button")[button].Click();
        cut.WaitForAssertion(() => Assert.Contains("bekleyen", cut.Find(".alert-error").TextContent));
        Assert.Empty(cut.FindAll(".alert-success"));
    }

    [Fact]
    public void Signed_out_page_says_so_and_sends_nothing()
    {
        var handler = new FakeHttpHandler(_ => new HttpResponseMessage(HttpStatusCode.OK));
        using var ctx = new BunitContext();
        ctx.Services.AddDesktopOn(() => handler, new FakeLicenseAuth());

        var cut = ctx.Render<AyarlarIletisim>();
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".settings-readonly").Count));
        Assert.All(cut.FindAll(".settings-readonly"), e => Assert.Equal("—", e.TextContent));

        cut.FindAll("button")[0].Click();
        cut.WaitForAssertion(() => Assert.Equal("Oturum açık değil.", cut.Find(".alert-error").TextContent));
        cut.FindAll("button")[1].Click();
        cut.WaitForAssertion(() => Assert.Equal("Oturum açık değil.", cut.Find(".alert-error").TextContent));
        // The recording handler saw nothing: the signed-out page never calls the server.
        Assert.Empty(handler.Requests);
    }
}
