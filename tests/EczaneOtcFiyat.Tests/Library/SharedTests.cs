/*
 * Tests for shared account and billing rules. They cover purchase eligibility, checkout validation
 * of a billing profile, subscription package figures, and province lookup from a Turkish address.
 * Admin permission parsing and checks, catalogue labels, identifier validators and input
 * normalization are also covered. Each rule is a static call with no shared state between tests.
 */
using EczaneOtcFiyat.Shared.Accounts;
using EczaneOtcFiyat.Shared.Admin;
using EczaneOtcFiyat.Shared.AppConfig;
using EczaneOtcFiyat.Shared.AppUpdate;
using EczaneOtcFiyat.Shared.Catalog;
using EczaneOtcFiyat.Shared.ScraperHealth;
using EczaneOtcFiyat.Shared.Security;
using EczaneOtcFiyat.Shared.Validation;
using EczaneOtcFiyat.Shared.Workspace;
using static EczaneOtcFiyat.Shared.Accounts.BillingCompanyType;

namespace EczaneOtcFiyat.Tests.Library;

public class SharedTests
{
    /// <summary>
    /// Trial accounts, expired ones included, and active accounts may buy. Pending, suspended and
    /// rejected accounts may not.
    /// </summary>
    [Theory]
    [InlineData(AccountStatus.PendingApproval, false)]
    [InlineData(AccountStatus.Trialing, true)]
    [InlineData(AccountStatus.TrialExpired, true)]
    [InlineData(AccountStatus.Active, true)]
    [InlineData(AccountStatus.Suspended, false)]
    [InlineData(AccountStatus.Rejected, false)]
    public void CanPurchase_lets_trial_and_licensed_accounts_buy(AccountStatus status, bool expected) =>
        Assert.Equal(expected, AccountPurchasePolicy.CanPurchase(status));

    [Fact]
    public void PurchaseBlockedReason_names_the_state()
    {
        // Suspended gets its own message, while Licensed falls to the general one.
        Assert.Equal("Askıya alınmış hesaptan paket satın alınamaz.", AccountPurchasePolicy.PurchaseBlockedReason(AccountStatus.Suspended));
        Assert.Equal("Bu hesap durumunda paket satın alınamaz.", AccountPurchasePolicy.PurchaseBlockedReason(AccountStatus.Licensed));
        Assert.Equal("Limited Şirket", BillingCompanyTypeCatalog.GetLabel(BillingCompanyType.LimitedCompany));
        Assert.Equal(4, BillingCompanyTypeCatalog.All.Count);
    }

    /// <summary>
    /// Long enough to pass the address check, and it ends in "Çankaya/Ankara", which the location
    /// test reads.
    /// </summary>
    private const string Address = "Atatürk Cad. No:1 Çankaya/Ankara";

    /// <summary>
    /// Each case breaks one field in checkout order: type, name, tax number, tax office, ID number
    /// when one is declared, an empty ID string, address, then GLN. Only the first error comes
    /// back, so earlier fields stay valid. The tax number "123-456 7890" passes despite its
    /// separators. The last case, an individual with an 11-digit tax number, a valid ID and a GLN,
    /// returns no error.
    /// </summary>
    [Theory]
    [InlineData(null, "Eczane", "1234567890", "Çankaya", null, false, Address, null, "Şirket türü")]
    [InlineData(Other, "E", "1234567890", "Çankaya", null, false, Address, null, "Şirket / unvan")]
    [InlineData(Other, "Eczane", "123", "Çankaya", null, false, Address, null, "Vergi numarası")]
    [InlineData(Other, "Eczane", "123-456 7890", " ", null, false, Address, null, "Vergi dairesi")]
    [InlineData(Other, "Eczane", "1234567890", "Çankaya", "10000000147", true, Address, null, "Geçerli bir 11")]
    [InlineData(Other, "Eczane", "1234567890", "Çankaya", "", false, Address, null, "Ödeme ve e-fatura")]
    [InlineData(Other, "Eczane", "1234567890", "Çankaya", null, true, "  Ankara  ", null, "Geçerli bir fatura")]
    [InlineData(Other, "Eczane", "1234567890", "Çankaya", null, true, Address, "123", "GLN numarası")]
    [InlineData(Individual, "Eczane", "12345678901", "Çankaya", "10000000146", false, Address, "8680000000000", null)]
    public void ValidateForCheckout_returns_the_first_error(BillingCompanyType? type, string name, string tax, string office,
        string? id, bool hasId, string address, string? gln, string? error)
    {
        var actual = BillingProfilePolicy.ValidateForCheckout(type, name, tax, office, id, hasId, address, gln);
        // Messages are compared by prefix only, so their wording can change after the checked
        // start.
        if (error is null) Assert.Null(actual); else Assert.StartsWith(error, actual);
    }

    [Fact]
    public void IsComplete_checks_presence_and_the_address_length()
    {
        // Without the address arguments only presence is checked. When the flag is true, a padded
        // short address fails.
        Assert.True(BillingProfilePolicy.IsComplete(Other, "E", "x", "D"));
        Assert.False(BillingProfilePolicy.IsComplete(null, "E", "x", "D"));
        Assert.True(BillingProfilePolicy.IsComplete(Other, "E", "x", "D", true, Address));
        Assert.False(BillingProfilePolicy.IsComplete(Other, "E", "x", "D", true, "  Ankara  "));
    }

    [Fact]
    public void Subscription_packages_give_price_months_savings_and_duration()
    {
        // OneMonth costs 100 TRY, and OneYear reports 200 TRY saved. ThreeMonths lasts 90 days.
        // The trial counts as 0 months and is left out of PaidPackages, out of 5 packages in all.
        Assert.Equal(100m, SubscriptionPackageCatalog.Get(SubscriptionPackage.OneMonth).PriceTry);
        Assert.Equal("Deneme", SubscriptionPackageCatalog.GetTitle(SubscriptionPackage.Trial15Days));
        Assert.Equal((6, 0), (SubscriptionPackageCatalog.GetMonthCount(SubscriptionPackage.SixMonths), SubscriptionPackageCatalog.GetMonthCount(SubscriptionPackage.Trial15Days)));
        Assert.Equal(200m, SubscriptionPackageCatalog.GetVolumeSavingsTry(SubscriptionPackageCatalog.Get(SubscriptionPackage.OneYear)));
        Assert.Equal(TimeSpan.FromDays(90), SubscriptionPackageCatalog.GetDuration(SubscriptionPackage.ThreeMonths));
        Assert.DoesNotContain(SubscriptionPackageCatalog.PaidPackages, p => p.IsTrial);
        Assert.Equal(5, SubscriptionPackageCatalog.All.Count);
    }

    /// <summary>
    /// "District/Province" gives both parts, and a bare province in capitals gives the province
    /// alone. A province named only inside a tax office phrase, like a blank address, falls back to
    /// İstanbul.
    /// </summary>
    [Theory]
    [InlineData(Address, "Ankara", "Çankaya")]
    [InlineData("Kızılay Mah. ANKARA", "Ankara", null)]
    [InlineData("Merkez Mah. - Bursa Vergi Dairesi Müdürlüğü", "İstanbul", null)]
    [InlineData(" ", "İstanbul", null)]
    public void Address_gives_province_and_district(string address, string city, string? district) =>
        Assert.Equal(new TurkishAddressLocation.Result(city, district), TurkishAddressLocation.Resolve(address));

    [Fact]
    public void Permissions_parse_serialize_and_check()
    {
        // Parsing drops unknown keys and duplicates, and malformed JSON gives an empty list.
        // Serializing drops unknown keys and sorts the rest.
        Assert.Equal(new[] { "catalog.manage" }, AdminPermissionCatalog.ParsePermissions("[\"catalog.manage\",\"x\",\"catalog.manage\"]"));
        Assert.Empty(AdminPermissionCatalog.ParsePermissions("{"));
        Assert.Equal("[\"dashboard.view\",\"pending.view\"]", AdminPermissionCatalog.SerializePermissions(["pending.view", "x", "dashboard.view"]));
        // Keys are case-sensitive. A true first flag grants every permission even with an empty
        // list, and HasAnyPermission with no keys asked is false.
        Assert.False(AdminPermissionCatalog.IsValidKey("Dashboard.View"));
        Assert.True(AdminPermissionCatalog.HasPermission(true, [], "x"));
        Assert.False(AdminPermissionCatalog.HasPermission(false, ["pending.view"], "pending.approve"));
        Assert.True(AdminPermissionCatalog.HasAnyPermission(false, ["pending.view"], "catalog.manage", "pending.view"));
        Assert.False(AdminPermissionCatalog.HasAnyPermission(false, ["pending.view"]));
        // Every key in AllKeys appears in some group, in the same order, so a new key must also be
        // placed in a group.
        Assert.Equal(AdminPermissionCatalog.AllKeys, AdminPermissionCatalog.Groups.SelectMany(g => g.Items).Select(i => i.Key).Distinct());
    }

    [Fact]
    public void Official_brand_filters_find_codes_and_defaults()
    {
        // Lookup trims and ignores case. Imuneks is on by default, while Solgar and unknown codes
        // are off.
        Assert.Equal("Solgar", OfficialBrandFilterCatalog.Find(" solgar_official ")!.DisplayName);
        Assert.True(OfficialBrandFilterCatalog.IsEnabledByDefault(OfficialBrandFilterCatalog.Imuneks));
        Assert.False(OfficialBrandFilterCatalog.IsEnabledByDefault(OfficialBrandFilterCatalog.Solgar));
        Assert.False(OfficialBrandFilterCatalog.IsEnabledByDefault("x"));
        Assert.False(AppUpdateProgress.Idle.IsVisible);
    }

    [Theory]
    [InlineData(CatalogIssueKind.General, "Diğer")]
    [InlineData(CatalogIssueKind.MissingProduct, "Katalogda yok")]
    [InlineData(CatalogIssueKind.WrongProductInfo, "Ürün yanlış")]
    [InlineData(CatalogIssueKind.WrongBarcode, "Barkod yanlış")]
    [InlineData(CatalogIssueKind.NoSearchResult, "Arama sonucu çıkmıyor")]
    public void Issue_kinds_of_the_dialog_have_labels(CatalogIssueKind kind, string label) =>
        Assert.Equal(label, CatalogIssueKindText.Label(kind));

    [Fact]
    public void Review_types_and_sources_have_display_names()
    {
        Assert.Equal("Barkod çakışması", CatalogReviewTypeText.Label(CatalogReviewType.BarcodeConflict));
        // An unknown review type shows as its number.
        Assert.Equal("99", CatalogReviewTypeText.Label((CatalogReviewType)99));
        // Source lookup trims its input. Display names map known keys, return an unknown key
        // unchanged, and give "Kaynak" for null.
        Assert.Equal("Farmazon", ScraperSourceCatalog.Find(" farmazon ")!.Key);
        Assert.Equal(("Selçuk Ecza", "Yok", "Kaynak"),
            (ScraperSourceCatalog.GetDisplayName("SelcukEcza"), ScraperSourceCatalog.GetDisplayName("Yok"), ScraperSourceCatalog.GetDisplayName(null)));
    }

    /// <summary>
    /// A GLN must be 13 digits, so the 12-digit, lettered and null cases fail. A Turkish ID must be
    /// 11 digits, not start with 0, and pass its two check digits. For 10000000146, ((1+0+0+0+1)·7
    /// − 0) mod 10 = 4 and (1+0+0+0+0+0+0+0+1+4) mod 10 = 6, while 10000000147 fails the last step.
    /// </summary>
    [Theory]
    [InlineData("8680000000000", true, "10000000146", true)]
    [InlineData("868000000000", false, "10000000147", false)]
    [InlineData("86800000000a0", false, "01000000146", false)]
    [InlineData(null, false, "1000000014", false)]
    public void Gln_and_identity_numbers_are_checked(string? gln, bool glnOk, string id, bool idOk) =>
        Assert.Equal((glnOk, idOk), (GlnValidator.IsValid(gln), TurkishIdValidator.IsValid(id)));

    [Fact]
    public void Hash_and_history_category_normalize_their_input()
    {
        // The input is trimmed before hashing, and the hash comes back in upper-case hex.
        Assert.Equal(SensitiveHashHelper.Hash("abc"), SensitiveHashHelper.Hash(" abc "));
        Assert.Equal(SensitiveHashHelper.Hash("abc").ToUpperInvariant(), SensitiveHashHelper.Hash("abc"));
        // Categories are trimmed and lowercased, so " ISIM " becomes "isim". The value "name"
        // comes back as "barkod".
        Assert.Equal(("isim", "barkod"), (WorkspaceHistoryKategori.Normalize(" ISIM "), WorkspaceHistoryKategori.Normalize("name")));
    }
}
