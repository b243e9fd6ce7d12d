/*
 * Decides whether an account status may buy a package, and gives the Turkish message shown when it
 * may not.
 */
namespace EczaneOtcFiyat.Shared.Accounts;

public static partial class AccountPurchasePolicy
{
    /// <summary>
    /// Trial accounts, whether active or expired, and licensed accounts may buy; every other status
    /// is blocked.
    /// </summary>
    public static bool CanPurchase(AccountStatus status) =>
        status is AccountStatus.TrialActive or AccountStatus.TrialExpired or AccountStatus.Licensed;

    /// <summary>
    /// Any status without its own arm gets the generic text, including the statuses CanPurchase
    /// allows.
    /// </summary>
    public static string PurchaseBlockedReason(AccountStatus status) => status switch
    {
        AccountStatus.PendingApproval => "Hesabınız henüz admin tarafından onaylanmadı. Onay sonrası paket satın alabilirsiniz.",
        AccountStatus.Rejected => "Reddedilmiş hesaptan paket satın alınamaz.",
        AccountStatus.Suspended => "Askıya alınmış hesaptan paket satın alınamaz.",
        _ => "Bu hesap durumunda paket satın alınamaz."
    };
}
