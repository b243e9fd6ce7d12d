/*
 * Account endpoints of the central server stand-in, in memory per bearer token (the token is the
 * account key); a request without one answers 401. A new account's profile holds an e-mail derived
 * from its token (<token>@eczane.test) and no phone. A change request "mails" a link to that
 * e-mail by recording it as pending for 10 minutes; while one is pending, another for the same
 * field is refused with 409. POST api/account/changes/{area} announces "Changed"(area) to the
 * account's hub connections, and GET api/account/desktop-workers lists what they registered.
 */
using System.Collections.Concurrent;
using EczaneOtcFiyat.Shared.Admin;
using EczaneOtcFiyat.Shared.Auth;
using EczaneOtcFiyat.Shared.Mobile;
using Microsoft.AspNetCore.SignalR;

namespace EczaneOtcFiyat.Stubs.CentralServer;

public static class AccountEndpoints
{
    private static readonly TimeSpan LinkLifetime = TimeSpan.FromMinutes(10);

    public static IServiceCollection AddAccount(this IServiceCollection services)
    {
        services.AddSignalR();
        return services.AddSingleton<AccountStore>();
    }

    public static void MapAccount(this WebApplication app)
    {
        app.MapHub<AccountHub>("hubs/account");

        app.MapGet("api/account/profile", (HttpContext context, AccountStore store) =>
            AuthEndpoints.AccountOf(context) is { } account
                ? Results.Ok(store.ProfileOf(account))
                : Results.Unauthorized());

        app.MapPost("api/account/email-change", (HttpContext context, AccountStore store) =>
            RequestChange(context, store, "e-posta"));
        app.MapPost("api/account/phone-change", (HttpContext context, AccountStore store) =>
            RequestChange(context, store, "telefon"));

        app.MapPost("api/account/changes/{area}", async (string area, HttpContext context, IHubContext<AccountHub> hub) =>
        {
            if (AuthEndpoints.AccountOf(context) is not { } account)
                return Results.Unauthorized();
            await hub.Clients.Group(AccountHub.GroupOf(account)).SendAsync("Changed", area);
            return Results.NoContent();
        });

        app.MapGet("api/account/desktop-workers", (HttpContext context, AccountStore store) =>
            AuthEndpoints.AccountOf(context) is { } account
                ? Results.Ok(store.WorkersOf(account))
                : Results.Unauthorized());
    }

    private static IResult RequestChange(HttpContext context, AccountStore store, string field)
    {
        if (AuthEndpoints.AccountOf(context) is not { } account)
            return Results.Unauthorized();

        var email = store.ProfileOf(account).Email;
        var now = DateTimeOffset.UtcNow;
        var key = (account, field);
        if (store.PendingLinks.TryGetValue(key, out var sentAt) && now - sentAt < LinkLifetime)
            return Results.Json(new AccountChangeResponse
            {
                Error = $"Bu hesap için bekleyen bir {field} değişiklik linki var; {email} adresinizi kontrol edin."
            }, statusCode: StatusCodes.Status409Conflict);

        store.PendingLinks[key] = now;
        return Results.Ok(new AccountChangeResponse
        {
            Success = true,
            Message = $"{char.ToUpperInvariant(field[0])}{field[1..]} değişiklik linki {email} adresine gönderildi."
        });
    }
}

/// <summary>The stand-in's in-memory account data.</summary>
public sealed class AccountStore
{
    public ConcurrentDictionary<string, AccountProfileDto> Profiles { get; } = new();

    public ConcurrentDictionary<(string Account, string Field), DateTimeOffset> PendingLinks { get; } = new();

    /// <summary>Connection id → (account, what the desktop registered).</summary>
    public ConcurrentDictionary<string, (string Account, OnlineDesktopInfoDto Info)> Workers { get; } = new();

    /// <summary>Phone scan request id → (account, the price updates its desktop worker sent).</summary>
    public ConcurrentDictionary<Guid, (string Account, List<MobilePriceUpdateDto> Updates)> MobileScans { get; } = new();

    public AccountProfileDto ProfileOf(string account) =>
        Profiles.GetOrAdd(account, a => new AccountProfileDto { Email = $"{a}@eczane.test" });

    public List<OnlineDesktopInfoDto> WorkersOf(string account) =>
        Workers.Values.Where(w => w.Account == account).Select(w => w.Info).ToList();
}
