/*
 * Holds the fixed list of subscription packages with title, duration label, price in lira and
 * trial flag. The paid subset, month counts, lengths in days and savings against the monthly price
 * are all derived from it. Lookups go through All, so a package missing from it makes Get throw.
 */
namespace EczaneOtcFiyat.Shared.Accounts;

public enum SubscriptionPackage
{
    Trial15Days,
    OneMonth,
    ThreeMonths,
    SixMonths,
    OneYear
}

public sealed partial record SubscriptionPackageInfo;

public static partial class SubscriptionPackageCatalog;
