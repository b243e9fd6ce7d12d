/*
 * Workspace order endpoints of the central server stand-in: each account's order lines, kept in
 * memory under the bearer token that names the account. GET answers the account's lines, newest
 * first, as a WorkspaceOrderListDto whose cursor is the newest line's time; POST adds the lines of
 * a WorkspaceOrderListDto body to the account. A request without a bearer token answers 401.
 */
using EczaneOtcFiyat.Shared.Workspace;

namespace EczaneOtcFiyat.Stubs.CentralServer;

public static class OrderEndpoints
{
    private static readonly Dictionary<string, List<WorkspaceOrderLineDto>> Satirlar = new();

    public static void MapOrders(this WebApplication app)
    {
        app.MapGet("api/workspace/orders", (HttpContext context) =>
        {
            if (AuthEndpoints.AccountOf(context) is not { } hesap)
                return Results.Unauthorized();
            lock (Satirlar)
            {
                var liste = Satirlar.GetValueOrDefault(hesap, []).OrderByDescending(s => s.OrderedAtUtc).ToList();
                return Results.Ok(new WorkspaceOrderListDto { CursorUtc = liste.FirstOrDefault()?.OrderedAtUtc, Items = liste });
            }
        });

        app.MapPost("api/workspace/orders", (HttpContext context, WorkspaceOrderListDto body) =>
        {
            if (AuthEndpoints.AccountOf(context) is not { } hesap)
                return Results.Unauthorized();
            lock (Satirlar)
            {
                if (!Satirlar.TryGetValue(hesap, out var liste))
                    Satirlar[hesap] = liste = [];
                liste.AddRange(body.Items);
                return Results.Ok(new { Count = liste.Count });
            }
        });
    }
}
