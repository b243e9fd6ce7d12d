using System.Net.Http.Headers;
using System.Net.Http.Json;
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Shared.Admin;
using EczaneOtcFiyat.Tests.TestSupport;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace EczaneOtcFiyat.Tests.Account;

public class AccountHubClientTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    [Fact]
    public async Task Hub_connects_on_sign_in_registers_relays_Changed_and_closes_on_sign_out()
    {
        await using var app = await CentralServerHost.StartAsync();
        var server = app.GetTestServer();
        var auth = new FakeLicenseAuth();
        await using var provider = new ServiceCollection().AddDesktopOn(server.CreateHandler, auth).BuildServiceProvider();
        var hub = provider.GetRequiredService<AccountHubClient>();
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline inside
        // the hub client's event handler.
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var changed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        hub.Connected += () => connected.TrySetResult();
        hub.Changed += area => changed.TrySetResult(area);

        DesktopAppBootstrap.StartBackgroundServices(provider);
        // Starting the background services alone does not connect; the connection follows the
        // sign-in below.
        Assert.False(hub.IsConnected);

        auth.SignIn(FakeLicenseAuth.Owner("hub-hesap"));
        await connected.Task.WaitAsync(Wait);
        Assert.True(hub.IsConnected);

        var http = server.CreateClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "hub-hesap");
        var worker = Assert.Single((await http.GetFromJsonAsync<List<OnlineDesktopInfoDto>>("api/account/desktop-workers"))!);
        Assert.Equal((Environment.MachineName, true), (worker.MachineName, worker.AllowsMobileRelay));

        hub.AllowsMobileRelay = false;
        await hub.RegisterDesktopWorkerAsync();
        worker = Assert.Single((await http.GetFromJsonAsync<List<OnlineDesktopInfoDto>>("api/account/desktop-workers"))!);
        Assert.False(worker.AllowsMobileRelay);

        await http.PostAsync("api/account/changes/depots", null);
        Assert.Equal("depots", await changed.Task.WaitAsync(Wait));

        auth.SignOut();
        // Starts at 1 so the loop runs at least once; it ends when the client has disconnected and
        // the server lists no worker, or after 150 rounds of 100 ms.
        var workers = 1;
        for (var i = 0; i < 150 && (hub.IsConnected || workers > 0); i++)
        {
            await Task.Delay(100);
            workers = (await http.GetFromJsonAsync<List<OnlineDesktopInfoDto>>("api/account/desktop-workers"))!.Count;
        }
        Assert.False(hub.IsConnected);
        Assert.Equal(0, workers); // the server saw the connection close
    }
}
