/*
 * Carries account sign-up data: a mutable request with the registrant's identity, credentials and
 * consent, a success flag with an optional message in reply, and an init-only summary of a stored
 * account. The summary leaves out the national ID and password that the request holds, and adds
 * billing, status, approval, trial, license and package fields.
 */
using EczaneOtcFiyat.Shared.Accounts;

namespace EczaneOtcFiyat.Shared.Registration;

/// <summary>
/// Init-only properties fix each value when the object is created.
/// </summary>
public sealed class PharmacyAccountSummaryDto
{
    public Guid Id { get; init; }

    public string PharmacyName { get; init; } = string.Empty;

    public string PharmacyAddress { get; init; } = string.Empty;

    public string Username { get; init; } = string.Empty;

    public string Email { get; init; } = string.Empty;

    public string Gln { get; init; } = string.Empty;

    public string Phone { get; init; } = string.Empty;

    public string PharmacistFirstName { get; init; } = string.Empty;

    public string PharmacistLastName { get; init; } = string.Empty;

    /// <summary>
    /// The billing fields and the approval, trial, license and package values are nullable, so an
    /// account can be summarized without them.
    /// </summary>
    public BillingCompanyType? BillingCompanyType { get; init; }

    public string? BillingCompanyName { get; init; }

    public string? BillingTaxNumber { get; init; }

    public string? BillingTaxOffice { get; init; }

    public AccountStatus Status { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset? ApprovedAt { get; init; }

    public DateTimeOffset? TrialEndsAt { get; init; }

    public DateTimeOffset? LicenseExpiresAt { get; init; }

    public SubscriptionPackage? AssignedPackage { get; init; }
}

public sealed class RegisterAccountRequest
{
    public string Gln { get; set; } = string.Empty;

    public string TcKimlik { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public string Phone { get; set; } = string.Empty;

    public string PharmacyName { get; set; } = string.Empty;

    public string PharmacyAddress { get; set; } = string.Empty;

    public string PharmacistFirstName { get; set; } = string.Empty;

    public string PharmacistLastName { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to false, so a request that omits consent arrives without it.
    /// </summary>
    public bool KvkkConsent { get; set; }
}

/// <summary>
/// Message carries the text for both success and failure; callers branch on Success.
/// </summary>
public sealed class RegisterAccountResponse
{
    public bool Success { get; init; }

    public string? Message { get; init; }
}
