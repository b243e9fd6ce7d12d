/*
 * Defines the fixed set of admin permission keys, groups them with display labels for the admin
 * UI, and converts permission lists to and from a JSON string array. Groups is the single source
 * of truth: AllKeys is flattened from it, IsValidKey checks against AllKeys, and both parsing and
 * serialising filter through IsValidKey. Any key not placed in a group is therefore silently
 * dropped from stored data. HasPermission and HasAnyPermission let a super admin pass every check
 * regardless of the list held.
 */
using System.Text.Json;

namespace EczaneOtcFiyat.Shared.Admin;

/// <summary>Admin panel yetki anahtarları (alt admin kullanıcılar).</summary>
public static class AdminPermissionCatalog
{
    public const string DashboardView = "dashboard.view";
    public const string PendingView = "pending.view";
    public const string PendingApprove = "pending.approve";
    public const string PendingReject = "pending.reject";
    public const string AccountsView = "accounts.view";
    public const string AdminUsersManage = "admin_users.manage";
    public const string AppConfigManage = "app_config.manage";
    public const string CatalogManage = "catalog.manage";

    public const string PharmacyName = "pharmacy.name";
    public const string PharmacyPharmacist = "pharmacy.pharmacist";
    public const string PharmacyAddress = "pharmacy.address";

    public const string AccountUsername = "account.username";
    public const string AccountEmail = "account.email";
    public const string AccountPhone = "account.phone";
    public const string AccountPassword = "account.password";
    public const string AccountGln = "account.gln";
    public const string AccountTc = "account.tc";

    public const string BillingEdit = "billing.edit";

    public const string LicenseStatus = "license.status";
    public const string LicenseDates = "license.dates";
    public const string LicenseAssignPackage = "license.assign_package";
    public const string LicenseUnsuspend = "license.unsuspend";
    public const string LicenseAdminNotes = "license.admin_notes";

    /// <summary>
    /// Static initialisers run in textual order, and AllKeys reads Groups, so Groups must stay
    /// declared above it or AllKeys would see null and type initialisation would fail.
    /// </summary>
    public static IReadOnlyList<AdminPermissionGroup> Groups { get; } =
    [
        new AdminPermissionGroup(
            "pages",
            "Sayfalar",
            [
                new AdminPermissionItem(DashboardView, "Özet görüntüleme"),
                new AdminPermissionItem(PendingView, "Bekleyen başvurular"),
                new AdminPermissionItem(PendingApprove, "Başvuru onaylama"),
                new AdminPermissionItem(PendingReject, "Başvuru reddetme"),
                new AdminPermissionItem(AccountsView, "Hesap listesi görüntüleme"),
                new AdminPermissionItem(AdminUsersManage, "Admin kullanıcı yönetimi"),
                new AdminPermissionItem(AppConfigManage, "Uygulama ayarları (marka filtreleri)"),
                new AdminPermissionItem(CatalogManage, "Ürün kataloğu"),
            ]),
        new AdminPermissionGroup(
            "pharmacy",
            "Eczane bilgileri",
            [
                new AdminPermissionItem(PharmacyName, "Eczane adı"),
                new AdminPermissionItem(PharmacyPharmacist, "Eczacı adı / soyadı"),
                new AdminPermissionItem(PharmacyAddress, "Adres"),
            ]),
        new AdminPermissionGroup(
            "account",
            "Hesap bilgileri",
            [
                new AdminPermissionItem(AccountUsername, "Kullanıcı adı"),
                new AdminPermissionItem(AccountEmail, "E-posta"),
                new AdminPermissionItem(AccountPhone, "Telefon"),
                new AdminPermissionItem(AccountPassword, "Şifre sıfırlama"),
                new AdminPermissionItem(AccountGln, "GLN"),
                new AdminPermissionItem(AccountTc, "TC Kimlik"),
            ]),
        new AdminPermissionGroup(
            "billing",
            "Fatura bilgileri",
            [new AdminPermissionItem(BillingEdit, "Fatura bilgileri düzenleme")]),
        new AdminPermissionGroup(
            "license",
            "Lisans & paket",
            [
                new AdminPermissionItem(LicenseStatus, "Durum değiştirme"),
                new AdminPermissionItem(LicenseDates, "Deneme / lisans tarihleri"),
                new AdminPermissionItem(LicenseAssignPackage, "Paket atama"),
                new AdminPermissionItem(LicenseUnsuspend, "Askıyı kaldırma"),
                new AdminPermissionItem(LicenseAdminNotes, "Admin notu"),
            ]),
    ];

    /// <summary>
    /// Flattens every group's items into one ordinal-distinct list, 23 keys for the groups above; a
    /// constant that is defined but not listed in a group never appears here.
    /// </summary>
    public static IReadOnlyList<string> AllKeys { get; } = Groups
        .SelectMany(x => x.Items)
        .Select(x => x.Key)
        .Distinct(StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// Ordinal, case-sensitive linear search, so "Dashboard.View" is rejected while
    /// "dashboard.view" is accepted.
    /// </summary>
    public static bool IsValidKey(string key) =>
        AllKeys.Contains(key, StringComparer.Ordinal);

    public static IReadOnlyList<string> ParsePermissions(string? permissionsJson)
    {
        // Null, empty or whitespace storage means no permissions.
        if (string.IsNullOrWhiteSpace(permissionsJson))
            return Array.Empty<string>();
        try
        {
            // Expects a JSON array of strings; the literal null deserialises to a null list, which
            // the fallback below turns into an empty list.
            var list = JsonSerializer.Deserialize<List<string>>(permissionsJson);
            // Drops unknown keys and collapses duplicates, e.g.
            // ["catalog.manage","x","catalog.manage"] parses to ["catalog.manage"].
            return list?
                .Where(IsValidKey)
                .Distinct(StringComparer.Ordinal)
                .ToList() ?? [];
        }
        catch
        {
            // Any parse failure, such as malformed JSON or a non-string element, yields no
            // permissions instead of an exception.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Filters and de-duplicates the same way ParsePermissions does, then sorts so that equal sets
    /// always produce the same string; OrderBy uses the default culture-sensitive string comparer,
    /// not ordinal.
    /// </summary>
    public static string SerializePermissions(IEnumerable<string> permissions) =>
        JsonSerializer.Serialize(
            permissions
                .Where(IsValidKey)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(x => x)
                .ToList());

    /// <summary>
    /// A super admin passes without the list being consulted; everyone else needs an exact ordinal
    /// match.
    /// </summary>
    public static bool HasPermission(
        bool isSuperAdmin,
        IReadOnlyList<string> permissions,
        string permission) =>
        isSuperAdmin || permissions.Contains(permission, StringComparer.Ordinal);

    /// <summary>
    /// True when any one of the required keys is held; with an empty required array, a non-super
    /// admin gets false.
    /// </summary>
    public static bool HasAnyPermission(
        bool isSuperAdmin,
        IReadOnlyList<string> permissions,
        params string[] required) =>
        isSuperAdmin || required.Any(p => permissions.Contains(p, StringComparer.Ordinal));
}

public sealed record AdminPermissionItem(string Key, string Label);

/// <summary>
/// Key identifies the group and Label is its heading; Items keeps the display order written in
/// Groups.
/// </summary>
public sealed record AdminPermissionGroup(
    string Key,
    string Label,
    IReadOnlyList<AdminPermissionItem> Items);
