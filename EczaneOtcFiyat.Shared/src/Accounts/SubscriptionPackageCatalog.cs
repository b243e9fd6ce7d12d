/*
 * Keeps a fixed list of subscription packages with Turkish titles and lira prices, and derives
 * every lookup from that list. Get finds an entry by enum value. GetMonthCount and GetDuration
 * turn a package into months and days. GetVolumeSavingsTry compares a package's price with the
 * one-month price times its month count. PaidPackages is built once from All, so All must be
 * initialized first, which declaration order ensures.
 */
namespace EczaneOtcFiyat.Shared.Accounts;

public sealed partial record SubscriptionPackageInfo(
    SubscriptionPackage Package,
    string Title,
    string DurationLabel,
    decimal PriceTry,
    string? PriceNote = null,
    bool IsTrial = false);

public static partial class SubscriptionPackageCatalog
{
    /// <summary>
    /// Get and GetVolumeSavingsTry search this list, so each enum value they are given must have an
    /// entry here.
    /// </summary>
    public static IReadOnlyList<SubscriptionPackageInfo> All { get; } =
    [
        new(SubscriptionPackage.Trial15Days, "Deneme", "15 gün", 0m, "Ücretsiz", IsTrial: true),
        new(SubscriptionPackage.OneMonth, "Aylık", "1 ay", 100m),
        new(SubscriptionPackage.ThreeMonths, "3 Aylık", "3 ay", 300m),
        new(SubscriptionPackage.SixMonths, "6 Aylık", "6 ay", 550m),
        new(SubscriptionPackage.OneYear, "Yıllık", "12 ay", 1000m)
    ];

    public static IReadOnlyList<SubscriptionPackageInfo> PaidPackages { get; } =
        All.Where(x => !x.IsTrial).ToList();

    /// <summary>
    /// First throws InvalidOperationException when the value has no entry in All.
    /// </summary>
    public static SubscriptionPackageInfo Get(SubscriptionPackage package) =>
        All.First(x => x.Package == package);

    public static string GetTitle(SubscriptionPackage package) => Get(package).Title;

    public static int GetMonthCount(SubscriptionPackage package) => package switch
    {
        SubscriptionPackage.OneMonth => 1,
        SubscriptionPackage.ThreeMonths => 3,
        SubscriptionPackage.SixMonths => 6,
        SubscriptionPackage.OneYear => 12,
        _ => 0
    };

    /// <summary>Aylık baz fiyatına göre hacim indirimi (TL).</summary>
    public static decimal GetVolumeSavingsTry(SubscriptionPackageInfo package)
    {
        // Trial and one-month packages have no saving, since the one-month price is the reference.
        if (package.IsTrial || package.Package == SubscriptionPackage.OneMonth)
            return 0m;

        var months = GetMonthCount(package.Package);
        // Also covers enum values that GetMonthCount maps to 0.
        if (months <= 1)
            return 0m;

        var monthlyPrice = Get(SubscriptionPackage.OneMonth).PriceTry;
        var listTotal = monthlyPrice * months;
        // ThreeMonths: 100 × 3 − 300 = 0; SixMonths: 600 − 550 = 50; OneYear: 1200 − 1000 = 200.
        return listTotal - package.PriceTry;
    }

    /// <summary>
    /// Uses fixed day counts rather than calendar months, so OneYear is 365 days; an unlisted value
    /// throws.
    /// </summary>
    public static TimeSpan GetDuration(SubscriptionPackage package) => package switch
    {
        SubscriptionPackage.Trial15Days => TimeSpan.FromDays(15),
        SubscriptionPackage.OneMonth => TimeSpan.FromDays(30),
        SubscriptionPackage.ThreeMonths => TimeSpan.FromDays(90),
        SubscriptionPackage.SixMonths => TimeSpan.FromDays(180),
        SubscriptionPackage.OneYear => TimeSpan.FromDays(365),
        _ => throw new ArgumentOutOfRangeException(nameof(package))
    };
}
