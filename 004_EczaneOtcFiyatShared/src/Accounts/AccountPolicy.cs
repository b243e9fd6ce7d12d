/*
 * Maps billing company types to display labels and decides whether an account's status allows
 * buying a package, supplying a user-facing message when it does not. Also carries the fields
 * shown on an account change form.
 */
namespace EczaneOtcFiyat.Shared.Accounts;

public static class BillingCompanyTypeCatalog
{
    public static IReadOnlyList<(BillingCompanyType Type, string Label)> All { get; } =
    [
        (BillingCompanyType.Individual, "Şahıs / Şahıs İşletmesi"),
        (BillingCompanyType.LimitedCompany, "Limited Şirket"),
        (BillingCompanyType.JointStockCompany, "Anonim Şirket"),
        (BillingCompanyType.Other, "Diğer"),
    ];

    /// <summary>
    /// First throws InvalidOperationException for a type that has no entry in All.
    /// </summary>
    public static string GetLabel(BillingCompanyType type) =>
        All.First(x => x.Type == type).Label;
}

public static class AccountPurchasePolicy
{
    /// <summary>
    /// Only Trial, Active and Expired may purchase; every other status is blocked.
    /// </summary>
    public static bool CanPurchase(AccountStatus status) =>
        status is AccountStatus.Trial or AccountStatus.Active or AccountStatus.Expired;

    /// <summary>
    /// Statuses without their own arm get the generic message, including statuses that CanPurchase
    /// accepts.
    /// </summary>
    public static string PurchaseBlockedReason(AccountStatus status) =>
        status switch
        {
            AccountStatus.PendingApproval => "Hesabınız henüz admin tarafından onaylanmadı. Onay sonrası paket satın alabilirsiniz.",
            AccountStatus.Rejected => "Reddedilmiş hesaptan paket satın alınamaz.",
            AccountStatus.Suspended => "Askıya alınmış hesaptan paket satın alınamaz.",
            _ => "Bu hesap durumunda paket satın alınamaz.",
        };
}

public sealed class AccountChangeFormDto
{
    public AccountChangeType ChangeType { get; init; }
    public string ChangeTitle { get; init; } = string.Empty;
    public string FieldLabel { get; init; } = string.Empty;
    public string PharmacyName { get; init; } = string.Empty;
}
