using EczaneOtcFiyat.Shared.Accounts;

namespace EczaneOtcFiyat.Shared.Auth;

/// <summary>
/// The signed-in pharmacy's session as the central server returns it.
/// </summary>
public sealed class PharmacySessionDto
{
    public Guid AccountId { get; init; }

    public string? AccessToken { get; init; }

    public string? Email { get; init; }

    public string? Phone { get; init; }

    public string? PharmacyName { get; init; }

    public AccountStatus Status { get; init; }

    public DateTimeOffset? TrialEndsAt { get; init; }

    public DateTimeOffset? LicenseExpiresAt { get; init; }

    public bool CanUseApp { get; init; }

    /// <summary>Hesap sahibi (eczacı) mı; sahip her izne sahiptir.</summary>
    public bool IsOwner { get; init; }

    /// <summary>Alt kullanıcının adı (sahipte boş olabilir).</summary>
    public string? UserDisplayName { get; init; }

    /// <summary>Alt kullanıcının rol adı.</summary>
    public string? RoleName { get; init; }

    /// <summary>Alt kullanıcıya verilen izin anahtarları ("orders.view", "depot.credentials" ...).</summary>
    public IReadOnlyList<string> Permissions { get; init; } = [];
}
