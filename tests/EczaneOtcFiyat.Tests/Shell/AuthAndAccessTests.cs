/*
 * Tests the licence session and the permission service built from the program's own registrations.
 * A fake handler stands in for the licence server, covering a granted refresh, a refused refresh
 * and an unreachable server. A last test drives the permission rules for staff and owner through
 * FakeLicenseAuth.
 */
using System.Net;
using System.Net.Http.Json;
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Services.Auth;
using EczaneOtcFiyat.Shared.Auth;
using EczaneOtcFiyat.Tests.TestSupport;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace EczaneOtcFiyat.Tests.Shell;

public class AuthAndAccessTests
{
    /// <summary>
    /// Registers the "LicenseServer" client after AddEczaneOtcFiyatDesktop, so the fake handler
    /// becomes its primary handler. The config gives the base URL the requests are resolved
    /// against.
    /// </summary>
    private static ServiceProvider Build(FakeHttpHandler handler)
    {
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["LicenseServer:BaseUrl"] = "http://lisans.test/" })
            .Build();
        var services = new ServiceCollection().AddLogging();
        services.AddEczaneOtcFiyatDesktop(config);
        services.AddHttpClient("LicenseServer").ConfigurePrimaryHttpMessageHandler(() => handler);
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task Refused_refresh_clears_the_session_and_raises_StateChanged()
    {
        var accept = true;
        // The answer depends on the accept flag, so one provider can see a granted refresh and
        // then a 401.
        var handler = new FakeHttpHandler(_ => accept
            ? new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = JsonContent.Create(new PharmacyLoginResponse { Success = true, Session = FakeLicenseAuth.Owner() })
            }
            : new HttpResponseMessage(HttpStatusCode.Unauthorized));
        using var provider = Build(handler);
        var auth = provider.GetRequiredService<ILicenseAuthService>();
        var access = provider.GetRequiredService<UserAccessService>();
        var changes = 0;
        // Counts permission changes to check that both sign-in and sign-out are announced.
        access.Changed += () => changes++;

        await auth.RefreshSessionAsync();
        Assert.True(auth.IsAuthenticated);
        Assert.True(access.Has("orders.view"));

        // From here on the server refuses, and the session taken in the first refresh must be
        // dropped.
        accept = false;
        await auth.RefreshSessionAsync();

        Assert.False(auth.IsAuthenticated);
        Assert.Null(auth.Current);
        Assert.False(access.Has("orders.view"));
        // Two changes are expected: one when the owner session arrived and one when it was
        // cleared.
        Assert.Equal(2, changes);
        // The refresh sends the token from the first session as a Bearer header to
        // /api/auth/session under the configured base URL.
        Assert.Equal("Bearer", handler.Requests[1].Headers.Authorization?.Scheme);
        Assert.Equal("http://lisans.test/api/auth/session", handler.Requests[1].RequestUri!.ToString());
    }

    [Fact]
    public async Task Unreachable_server_leaves_the_program_signed_out()
    {
        // The handler throws for every request, and RefreshSessionAsync is expected to end signed
        // out rather than throw.
        using var provider = Build(new FakeHttpHandler(_ => throw new HttpRequestException("kapalı")));
        var auth = provider.GetRequiredService<ILicenseAuthService>();

        await auth.RefreshSessionAsync();

        Assert.False(auth.IsAuthenticated);
        Assert.False(provider.GetRequiredService<UserAccessService>().Has("depot.credentials"));
    }

    [Fact]
    public void Staff_holds_only_the_listed_permissions_and_owner_holds_all()
    {
        // FakeLicenseAuth feeds sessions straight to UserAccessService, without HTTP.
        var auth = new FakeLicenseAuth();
        var access = new UserAccessService(auth);

        // A staff session listing only orders.view. The permission check is expected to ignore
        // case, and the first settings page is the appearance page.
        auth.SignIn(new PharmacySessionDto
        {
            AccessToken = "t", CanUseApp = true, UserDisplayName = "Ayşe", RoleName = "Kalfa", Permissions = ["orders.view"]
        });
        Assert.True(access.Has("ORDERS.VIEW"));
        Assert.False(access.Has("depot.credentials"));
        Assert.False(access.IsOwner);
        Assert.Equal("Kalfa", access.RoleLabel);
        Assert.Equal("/ayarlar/gorunum", access.FirstSettingsPath);

        // The owner is expected to hold permissions the session does not list, such as
        // depot.credentials.
        auth.SignIn(FakeLicenseAuth.Owner());
        Assert.True(access.Has("depot.credentials"));
        Assert.True(access.IsOwner);
    }
}
