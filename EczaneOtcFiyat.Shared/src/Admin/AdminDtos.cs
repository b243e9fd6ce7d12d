/*
 * Plain data shapes for admin screens and calls: dashboard counts, account action requests, a
 * message reply and a full pharmacy account record. They only carry values; nothing here computes
 * or validates anything.
 */
using EczaneOtcFiyat.Shared.Accounts;

namespace EczaneOtcFiyat.Shared.Admin;

/// <summary>
/// Each status count is its own field, and nothing here ties their sum to TotalAccounts.
/// </summary>
public sealed class AdminDashboardDto
{
    public int PendingCount { get; init; }
    public int TotalAccounts { get; init; }
    public int LicensedCount { get; init; }
    public int TrialActiveCount { get; init; }
    /// <summary>Deneme süresi bitmiş eczane sayısı.</summary>
    public int TrialExpiredCount { get; init; }
    public int SuspendedCount { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a reader can iterate it without a null check when no breakdown
    /// is set.
    /// </summary>
    public IReadOnlyList<AdminDashboardPackageCountDto> LicensedByPackage { get; init; } = [];
}

/// <summary>
/// One row of the licensed-by-package breakdown; Title carries a display name alongside the enum
/// value.
/// </summary>
public sealed class AdminDashboardPackageCountDto
{
    public SubscriptionPackage Package { get; init; }
    public string Title { get; init; } = string.Empty;
    public int Count { get; init; }
}

public sealed class AdminAssignPackageRequest
{
    /// <summary>
    /// Unlike the init-only reply types, the request types have settable properties.
    /// </summary>
    public SubscriptionPackage Package { get; set; }
}

public sealed class AdminResetPasswordRequest
{
    /// <summary>
    /// Starts empty, and no length or strength rule is applied here.
    /// </summary>
    public string NewPassword { get; set; } = string.Empty;
}

public sealed class AdminRejectRequest
{
    /// <summary>
    /// Null when no reason is given.
    /// </summary>
    public string? Notes { get; set; }
}

public sealed class AdminApiMessageResponse
{
    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// The billing fields and the approval, rejection, trial and licence dates are nullable, unlike
/// CreatedAt and KvkkConsentAt.
/// </summary>
public sealed class PharmacyAccountDetailDto
{
    public Guid Id { get; init; }
    public string PharmacyName { get; init; } = string.Empty;
    public string PharmacyAddress { get; init; } = string.Empty;
    public string Gln { get; init; } = string.Empty;
    public string TcKimlik { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string Phone { get; init; } = string.Empty;
    public string PharmacistFirstName { get; init; } = string.Empty;
    public string PharmacistLastName { get; init; } = string.Empty;
    public BillingCompanyType? BillingCompanyType { get; init; }
    public string? BillingCompanyName { get; init; }
    public string? BillingTaxNumber { get; init; }
    public string? BillingTaxOffice { get; init; }
    public AccountStatus Status { get; init; }
    /// <summary>
    /// Null when no package is assigned.
    /// </summary>
    public SubscriptionPackage? AssignedPackage { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? ApprovedAt { get; init; }
    public DateTimeOffset? RejectedAt { get; init; }
    public DateTimeOffset? TrialEndsAt { get; init; }
    public DateTimeOffset? LicenseExpiresAt { get; init; }
    public string? AdminNotes { get; init; }
    public DateTimeOffset KvkkConsentAt { get; init; }
}
