/*
 * The account enums that the policies, the admin and registration DTOs and the desktop caption
 * share. The server sends them as numbers, so the order stays fixed; an alias carries a name that
 * another caller uses for the same state.
 */
namespace EczaneOtcFiyat.Shared.Accounts;

public enum AccountStatus
{
    PendingApproval,
    TrialActive,
    TrialExpired,
    Licensed,
    Suspended,
    Rejected,
    Trialing = TrialActive,
    Active = Licensed
}

public enum BillingCompanyType
{
    Individual,
    LimitedCompany,
    JointStockCompany,
    Other
}

/// <summary>GLN, TC Kimlik No veya e-posta adresi.</summary>
public enum AccountChangeType
{
    Gln,
    IdentityNumber,
    Email
}
