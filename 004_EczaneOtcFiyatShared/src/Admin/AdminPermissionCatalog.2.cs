using System.Text.Json;

namespace EczaneOtcFiyat.Shared.Admin;

public sealed record AdminPermissionItem(string Key, string Label);

public sealed record AdminPermissionGroup(string Key, string Label, IReadOnlyList<AdminPermissionItem> Items);

public sealed class AdminPermissionCatalogDto
{
    public IReadOnlyList<AdminPermissionGroup> Groups { get; init; } = [];
}

/// <summary>Yetki anahtarları — sunucu ve UI aynı katalogdan okur.</summary>
public static class AdminPermissionCatalog
{
    // Sayfalar
    public const string DashboardView = "dashboard.view";
    public const string PendingView = "pending.view";
    public const string PendingApprove = "pending.approve";
    public const string PendingReject = "pending.reject";
    public const string AccountsView = "accounts.view";
    public const string AdminUsersManage = "admin_users.manage";
    public const string AppConfigManage = "app_config.manage";
    public const string CatalogManage = "catalog.manage";

    // Eczane bilgileri
    public const string PharmacyName = "pharmacy.name";
    public const string PharmacyPharmacist = "pharmacy.pharmacist";
    public const string PharmacyAddress = "pharmacy.address";

    // Hesap bilgileri
    public const string AccountUsername = "account.username";
    public const string AccountEmail = "account.email";
    public const string AccountPhone = "account.phone";
    public const string AccountPassword = "account.password";
    public const string AccountGln = "account.gln";
    public const string AccountTc = "account.tc";

    // Fatura
    public const string BillingEdit = "billing.edit";

    // Lisans & paket
    public const string LicenseStatus = "license.status";
    public const string LicenseDates = "license.dates";
    public const string LicenseAssignPackage = "license.assign_package";
    public const string LicenseUnsuspend = "license.unsuspend";
    public const string LicenseAdminNotes = "license.admin_notes";

    public static IReadOnlyList<AdminPermissionGroup> Groups { get; } =
    [
        new("pages", "Sayfalar",
        [
            new(DashboardView, "Özet görüntüleme"),
            new(PendingView, "Bekleyen başvurular"),
            new(PendingApprove, "Başvuru onaylama"),
            new(PendingReject, "Başvuru reddetme"),
            new(AccountsView, "Hesap listesi görüntüleme"),
            new(AdminUsersManage, "Admin kullanıcı yönetimi"),
            new(AppConfigManage, "Uygulama ayarları (marka filtreleri)"),
            new(CatalogManage, "Ürün kataloğu")
        ]),
        new("pharmacy", "Eczane bilgileri",
        [
            new(PharmacyName, "Eczane adı"),
            new(PharmacyPharmacist, "Eczacı adı / soyadı"),
            new(PharmacyAddress, "Adres")
        ]),
        new("account", "Hesap bilgileri",
        [
            new(AccountUsername, "Kullanıcı adı"),
            new(AccountEmail, "E-posta"),
            new(AccountPhone, "Telefon"),
            new(AccountPassword, "Şifre sıfırlama"),
            new(AccountGln, "GLN"),
            new(AccountTc, "TC Kimlik")
        ]),
        new("billing", "Fatura bilgileri",
        [
            new(BillingEdit, "Fatura bilgileri düzenleme")
        ]),
        new("license", "Lisans & paket",
        [
            new(LicenseStatus, "Durum değiştirme"),
            new(LicenseDates, "Deneme / lisans tarihleri"),
            new(LicenseAssignPackage, "Paket atama"),
            new(LicenseUnsuspend, "Askıyı kaldırma"),
            new(LicenseAdminNotes, "Admin notu")
        ])
    ];

    /// <summary>
    /// Built once from Groups, so a key only counts as valid after it is added to a group item;
    /// Distinct keeps a key listed in two groups from showing up twice.
    /// </summary>
    public static IReadOnlyList<string> AllKeys { get; } = Groups.SelectMany(x => x.Items).Select(x => x.Key).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// Keys are compared ordinally, so "Dashboard.View" is not the same as "dashboard.view".
    /// </summary>
    public static bool IsValidKey(string key) => AllKeys.Contains(key, StringComparer.Ordinal);

    /// <summary>
    /// Null, blank or malformed JSON gives an empty list rather than an exception, so a broken
    /// stored value means no permissions.
    /// </summary>
    public static IReadOnlyList<string> ParsePermissions(string? permissionsJson)
    {
        if (string.IsNullOrWhiteSpace(permissionsJson)) return [];
        try
        {
            var parsed = JsonSerializer.Deserialize<List<string>>(permissionsJson);
            // Unknown keys and duplicates are dropped; for example
            // ["pending.view","x","pending.view"] becomes ["pending.view"].
            return parsed?.Where(IsValidKey).Distinct(StringComparer.Ordinal).ToList() ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Output is filtered, deduplicated and ordinally sorted, so the same permission set always
    /// produces the same JSON string.
    /// </summary>
    public static string SerializePermissions(IEnumerable<string> permissions) =>
        JsonSerializer.Serialize(permissions.Where(IsValidKey).Distinct(StringComparer.Ordinal).OrderBy(x => x).ToList());

    /// <summary>
    /// A super admin passes every check whatever the permission list holds.
    /// </summary>
    public static bool HasPermission(bool isSuperAdmin, IReadOnlyList<string> permissions, string permission) =>
        isSuperAdmin || permissions.Contains(permission, StringComparer.Ordinal);

    /// <summary>
    /// True if at least one required key is held; an empty required array returns false unless the
    /// caller is a super admin.
    /// </summary>
    public static bool HasAnyPermission(bool isSuperAdmin, IReadOnlyList<string> permissions, params string[] required) =>
        isSuperAdmin || required.Any(p => permissions.Contains(p, StringComparer.Ordinal));
}
