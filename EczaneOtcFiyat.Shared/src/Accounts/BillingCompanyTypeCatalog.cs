/*
 * Pairs each listed billing company type with its Turkish label, in display order, and looks up a
 * label by its type.
 */
namespace EczaneOtcFiyat.Shared.Accounts;

public static partial class BillingCompanyTypeCatalog
{
    public static IReadOnlyList<(BillingCompanyType Type, string Label)> All { get; } =
    [
        (BillingCompanyType.Individual, "Şahıs / Şahıs İşletmesi"),
        (BillingCompanyType.LimitedCompany, "Limited Şirket"),
        (BillingCompanyType.JointStockCompany, "Anonim Şirket"),
        (BillingCompanyType.Other, "Diğer")
    ];

    /// <summary>
    /// First throws InvalidOperationException for any type missing from All, such as a value cast
    /// from an unlisted integer.
    /// </summary>
    public static string GetLabel(BillingCompanyType type) => All.First(x => x.Type == type).Label;
}
