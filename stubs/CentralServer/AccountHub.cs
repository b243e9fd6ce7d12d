/*
 * The account hub of the central server stand-in (hubs/account). A connection must carry a bearer
 * token (Authorization header, or access_token in the query as browsers send it); it joins its
 * account's group, which AccountEndpoints announces "Changed"(area) to. "RegisterDesktopWorker"
 * records the machine the desktop reports until the connection closes. "SendMobilePriceUpdate" keeps
 * a desktop's price update for a phone scan of its account (MobileEndpoints passes the scan on).
 */
using EczaneOtcFiyat.Shared.Admin;
using EczaneOtcFiyat.Shared.Mobile;
using Microsoft.AspNetCore.SignalR;

namespace EczaneOtcFiyat.Stubs.CentralServer;

public sealed class AccountHub(AccountStore store) : Hub
{
    public static string GroupOf(string account) => "account:" + account;

    public override async Task OnConnectedAsync()
    {
        if (Account() is not { } account)
        {
            Context.Abort();
            return;
        }
        await Groups.AddToGroupAsync(Context.ConnectionId, GroupOf(account));
    }

    public void RegisterDesktopWorker(OnlineDesktopInfoDto info)
    {
        if (Account() is { } account)
            store.Workers[Context.ConnectionId] = (account, info);
    }

    public void SendMobilePriceUpdate(MobilePriceUpdateDto update)
    {
        if (store.MobileScans.TryGetValue(update.RequestId, out var scan) && scan.Account == Account())
            lock (scan.Updates)
                scan.Updates.Add(update);
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        store.Workers.TryRemove(Context.ConnectionId, out _);
        return Task.CompletedTask;
    }

    private string? Account()
    {
        var http = Context.GetHttpContext();
        return http is null
            ? null
            : AuthEndpoints.AccountOf(http) ?? (http.Request.Query["access_token"].ToString() is { Length: > 0 } t ? t : null);
    }
}
