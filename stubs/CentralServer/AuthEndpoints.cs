/*
 * Sign-in and session endpoints of the central server stand-in: every request is refused, whatever
 * it carries. AccountOf gives the other endpoint groups the account a bearer token names.
 */
namespace EczaneOtcFiyat.Stubs.CentralServer;

public static class AuthEndpoints
{
    public static void MapAuth(this WebApplication app)
    {
        app.MapPost("api/auth/login", () => Results.Unauthorized());
        app.MapGet("api/auth/session", () => Results.Unauthorized());
    }

    /// <summary>The account key a bearer token names, or null when the request carries none.</summary>
    public static string? AccountOf(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && header.Length > 7
            ? header[7..].Trim()
            : null;
    }
}
