/*
 * Depot credential endpoints of the central server stand-in, in memory per bearer token (the token
 * is the account key); a request without one answers 401. GET lists the account's depot values;
 * POST writes the request's Upserts, removes its Deletes, answers with the list after the save and
 * announces "Changed"("depots") to the account's hub connections, so its other computers sync. An
 * upsert without a depot key refuses the whole save with 422 {Error}.
 */
using System.Collections.Concurrent;
using EczaneOtcFiyat.Shared.Auth;
using Microsoft.AspNetCore.SignalR;

namespace EczaneOtcFiyat.Stubs.CentralServer;

public static class DepotEndpoints
{
    public static void MapDepots(this WebApplication app)
    {
        var accounts = new ConcurrentDictionary<string, Dictionary<string, DepotCredentialDto>>();
        Dictionary<string, DepotCredentialDto> DepotsOf(string account) =>
            accounts.GetOrAdd(account, _ => new(StringComparer.OrdinalIgnoreCase));

        app.MapGet("api/account/depots", (HttpContext context) =>
        {
            if (AuthEndpoints.AccountOf(context) is not { } account)
                return Results.Unauthorized();
            var depots = DepotsOf(account);
            lock (depots)
                return Results.Ok(new DepotCredentialListDto { Items = depots.Values.ToList() });
        });

        app.MapPost("api/account/depots", async (DepotCredentialSaveRequest request, HttpContext context, IHubContext<AccountHub> hub) =>
        {
            if (AuthEndpoints.AccountOf(context) is not { } account)
                return Results.Unauthorized();
            if (request.Upserts.Any(u => string.IsNullOrWhiteSpace(u.DepotKey)))
                return Results.UnprocessableEntity(new DepotCredentialResult { Error = "Depo anahtarı olmayan kayıt kaydedilemez." });

            var depots = DepotsOf(account);
            List<DepotCredentialDto> items;
            lock (depots)
            {
                foreach (var key in request.Deletes)
                    depots.Remove(key);
                foreach (var upsert in request.Upserts)
                    depots[upsert.DepotKey] = upsert;
                items = depots.Values.ToList();
            }
            await hub.Clients.Group(AccountHub.GroupOf(account)).SendAsync("Changed", "depots");
            return Results.Ok(new DepotCredentialResult { Items = items });
        });
    }
}
