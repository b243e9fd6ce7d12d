using System;
using EczaneOtcFiyat.Shared.Accounts;

namespace EczaneOtcFiyat.Shared.Registration;

/// <summary>
/// Message carries the text for both success and failure; callers branch on Success.
/// </summary>
public sealed class RegisterAccountResponse
{
    public bool Success { get; init; }
    public string? Message { get; init; }
}

// Şifre/parola alanları ASLA konmaz.
public sealed class PharmacyAccountSummaryDto
{
    public Guid Id { get; init; }
    public string Username { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string PharmacyName { get; init; } = string.Empty;
    public string PharmacyAddress { get; init; } = string.Empty;
    public string Gln { get; init; } = string.Empty;
    public string Phone { get; init; } = string.Empty;
    public string PharmacistFirstName { get; init; } = string.Empty;
    public string PharmacistLastName { get; init; } = string.Empty;
    /// <summary>
    /// Nullable so an account without billing details serializes these as null instead of a default
    /// enum value.
    /// </summary>
    public BillingCompanyType? BillingCompanyType { get; init; }
    public string? BillingCompanyName { get; init; }
    public string? BillingTaxNumber { get; init; }
    public string? BillingTaxOffice { get; init; }
    public AccountStatus Status { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// ApprovedAt, TrialEndsAt and LicenseExpiresAt stay null until the matching stage has been
    /// reached.
    /// </summary>
    public DateTimeOffset? ApprovedAt { get; init; }
    public DateTimeOffset? TrialEndsAt { get; init; }
    public DateTimeOffset? LicenseExpiresAt { get; init; }
    public SubscriptionPackage? AssignedPackage { get; init; }
}
