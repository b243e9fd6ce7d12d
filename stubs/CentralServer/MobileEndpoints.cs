/*
 * Mobile bridge endpoints of the central server stand-in, in memory. The desktop (bearer = account)
 * asks for a pairing code (6 digits, single use, valid 2 minutes; its QR payload names the code and
 * this server), lists the account's paired phones and revokes one. A phone pairs with a live code
 * and receives a device token; with that token as its bearer it sends a scan command, which the
 * account hub passes as "MobileScanRequested" to the account's most recently registered desktop
 * worker that allows relay (503 when none does), and it reads back the updates that worker sent
 * through the hub's "SendMobilePriceUpdate". A revoked phone's token answers 401. A phone counts as
 * online for 5 minutes after pairing or its last scan.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using EczaneOtcFiyat.Shared.Mobile;
using Microsoft.AspNetCore.SignalR;

namespace EczaneOtcFiyat.Stubs.CentralServer;

public sealed record MobilePairRequest(string Code, string DeviceName, string Platform, string? AppVersion, string? UserDisplayName);

public sealed record MobilePairResponse(Guid DeviceId, string DeviceToken);

public sealed record MobileScanAccepted(Guid RequestId, string WorkerMachineName);

public static class MobileEndpoints
{
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(5);

    public static void MapMobile(this WebApplication app)
    {
        var codes = new ConcurrentDictionary<string, (string Account, DateTimeOffset ExpiresAt)>();
        // device token → (account, device)
        var devices = new ConcurrentDictionary<string, (string Account, MobileDeviceDto Device)>();

        (string Account, MobileDeviceDto Device)? PhoneOf(HttpContext context) =>
            AuthEndpoints.AccountOf(context) is { } token && devices.TryGetValue(token, out var d) ? d : null;

        app.MapPost("api/mobile/pairing-code", (HttpContext context) =>
        {
            if (AuthEndpoints.AccountOf(context) is not { } account)
                return Results.Unauthorized();
            var now = DateTimeOffset.UtcNow;
            foreach (var (old, value) in codes)
                if (value.ExpiresAt <= now)
                    codes.TryRemove(old, out _);
            string code;
            do code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            while (!codes.TryAdd(code, (account, now + CodeLifetime)));
            var server = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.PathBase}/";
            return Results.Ok(new MobilePairingCodeResponse
            {
                Code = code,
                QrPayload = $"eczaneotcfiyat://mobil-esle?kod={code}&sunucu={Uri.EscapeDataString(server)}",
                ExpiresAt = now + CodeLifetime,
            });
        });

        app.MapPost("api/mobile/pair", (MobilePairRequest request) =>
        {
            if (!codes.TryRemove(request.Code, out var pending) || pending.ExpiresAt <= DateTimeOffset.UtcNow)
                return Results.BadRequest(new { Error = "Eşleştirme kodu geçersiz ya da süresi dolmuş." });
            var device = new MobileDeviceDto
            {
                Id = Guid.NewGuid(),
                DeviceName = request.DeviceName,
                Platform = request.Platform,
                AppVersion = request.AppVersion,
                UserDisplayName = request.UserDisplayName ?? string.Empty,
                LastSeenAt = DateTimeOffset.UtcNow,
            };
            var token = "mobil-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            devices[token] = (pending.Account, device);
            return Results.Ok(new MobilePairResponse(device.Id, token));
        });

        app.MapGet("api/mobile/devices", (HttpContext context) =>
        {
            if (AuthEndpoints.AccountOf(context) is not { } account)
                return Results.Unauthorized();
            var now = DateTimeOffset.UtcNow;
            return Results.Ok(devices.Values.Where(d => d.Account == account).Select(d => d.Device)
                .OrderByDescending(d => d.LastSeenAt)
                .Select(d => new MobileDeviceDto
                {
                    Id = d.Id, DeviceName = d.DeviceName, Platform = d.Platform, AppVersion = d.AppVersion,
                    UserDisplayName = d.UserDisplayName, LastSeenAt = d.LastSeenAt,
                    IsOnline = now - d.LastSeenAt < OnlineWindow,
                }).ToList());
        });

        app.MapDelete("api/mobile/devices/{id:guid}", (Guid id, HttpContext context) =>
        {
            if (AuthEndpoints.AccountOf(context) is not { } account)
                return Results.Unauthorized();
            var token = devices.FirstOrDefault(d => d.Value.Account == account && d.Value.Device.Id == id).Key;
            return token is not null && devices.TryRemove(token, out _) ? Results.NoContent() : Results.NotFound();
        });

        app.MapPost("api/mobile/scan", async (MobilePriceScanCommandDto command, HttpContext context, AccountStore store, IHubContext<AccountHub> hub) =>
        {
            if (PhoneOf(context) is not { } phone)
                return Results.Unauthorized();
            var (account, device) = phone;
            device.LastSeenAt = DateTimeOffset.UtcNow;
            var worker = store.Workers
                .Where(w => w.Value.Account == account && w.Value.Info.AllowsMobileRelay)
                .OrderByDescending(w => w.Value.Info.ConnectedAtUtc)
                .FirstOrDefault();
            if (worker.Key is null)
                return Results.Json(new { Error = "Fiyat sorgularını yanıtlayan açık bir eczane bilgisayarı yok." }, statusCode: StatusCodes.Status503ServiceUnavailable);

            if (command.RequestId == Guid.Empty)
                command.RequestId = Guid.NewGuid();
            store.MobileScans[command.RequestId] = (account, []);
            await hub.Clients.Client(worker.Key).SendAsync("MobileScanRequested", command);
            return Results.Accepted(value: new MobileScanAccepted(command.RequestId, worker.Value.Info.MachineName));
        });

        app.MapGet("api/mobile/scan/{requestId:guid}", (Guid requestId, HttpContext context, AccountStore store) =>
        {
            if (PhoneOf(context) is not { Account: var account })
                return Results.Unauthorized();
            if (!store.MobileScans.TryGetValue(requestId, out var scan) || scan.Account != account)
                return Results.NotFound();
            lock (scan.Updates)
                return Results.Ok(scan.Updates.ToList());
        });
    }
}
