/*
 * Holds the fixed list of subscription packages with title, duration label, price in lira and
 * trial flag. The paid subset, month counts, lengths in days and savings against the monthly price
 * are all derived from it. Lookups go through All, so a package missing from it makes Get throw.
 */
namespace EczaneOtcFiyat.Shared.Accounts;

public sealed record SubscriptionPackageInfo(
    SubscriptionPackage Package,
    string Title,
    string DurationLabel,
    decimal PriceTry,
    string? PriceNote,
    bool IsTrial);

public static class SubscriptionPackageCatalog
{
    public static IReadOnlyList<SubscriptionPackageInfo> All { get; } =
    [
        new(SubscriptionPackage.Trial15Days, "Deneme", "15 gün", 0m, "Ücretsiz", IsTrial: true),
        new(SubscriptionPackage.OneMonth, "Aylık", "1 ay", 100m, null, IsTrial: false),
        new(SubscriptionPackage.ThreeMonths, "3 Aylık", "3 ay", 300m, null, IsTrial: false),
        new(SubscriptionPackage.SixMonths, "6 Aylık", "6 ay", 550m, null, IsTrial: false),
        new(SubscriptionPackage.OneYear, "Yıllık", "12 ay", 1000m, null, IsTrial: false),
    ];

    /// <summary>
    /// Computed once from All at type initialisation, so it must stay declared after All.
    /// </summary>
    public static IReadOnlyList<SubscriptionPackageInfo> PaidPackages { get; } =
        All.Where(x => !x.IsTrial).ToList();

    /// <summary>
    /// Throws InvalidOperationException for a package not listed in All.
    /// </summary>
    public static SubscriptionPackageInfo Get(SubscriptionPackage package) =>
        All.First(x => x.Package == package);

    public static string GetTitle(SubscriptionPackage package) =>
        Get(package).Title;

    /// <summary>
    /// The trial package and any unlisted package map to 0 months.
    /// </summary>
    public static int GetMonthCount(SubscriptionPackage package) =>
        package switch
        {
            SubscriptionPackage.OneMonth => 1,
            SubscriptionPackage.ThreeMonths => 3,
            SubscriptionPackage.SixMonths => 6,
            SubscriptionPackage.OneYear => 12,
            _ => 0,
        };

    /// <summary>Aylık taban liste fiyatına göre paket tutarında tasarruf.</summary>
    public static decimal GetVolumeSavingsTry(SubscriptionPackageInfo package)
    {
        // Savings are measured against the one-month price, so the trial and the one-month package
        // itself save nothing.
        if (package.IsTrial || package.Package == SubscriptionPackage.OneMonth)
            return 0m;

        var months = GetMonthCount(package.Package);
        if (months <= 1)
            return 0m;

        var monthly = Get(SubscriptionPackage.OneMonth).PriceTry;
        // E.g. six months gives 100 × 6 − 550 = 50, one year gives 100 × 12 − 1000 = 200, and
        // three months gives 300 − 300 = 0.
        return monthly * months - package.PriceTry;
    }

    /// <summary>
    /// Uses fixed day counts rather than calendar months: one month is 30 days and one year is 365;
    /// an unknown package throws ArgumentOutOfRangeException.
    /// </summary>
    public static TimeSpan GetDuration(SubscriptionPackage package) =>
        package switch
        {
            SubscriptionPackage.Trial15Days => TimeSpan.FromDays(15),
            SubscriptionPackage.OneMonth => TimeSpan.FromDays(30),
            SubscriptionPackage.ThreeMonths => TimeSpan.FromDays(90),
            SubscriptionPackage.SixMonths => TimeSpan.FromDays(180),
            SubscriptionPackage.OneYear => TimeSpan.FromDays(365),
            _ => throw new ArgumentOutOfRangeException(nameof(package)),
        };
}
