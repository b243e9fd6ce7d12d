/*
 * Pharmacy login result. Token, expiry and session are all nullable, so a failed login can leave
 * them unset.
 */
namespace EczaneOtcFiyat.Shared.Auth;

public sealed class PharmacyLoginResponse
{
    public bool Success { get; init; }

    public string? Message { get; init; }

    public string? AccessToken { get; init; }

    public DateTimeOffset? TokenExpiresAt { get; init; }

    public PharmacySessionDto? Session { get; init; }
}
