/*
 * Maps billing company types to display labels and decides whether an account's status allows
 * buying a package, supplying a user-facing message when it does not. Also carries the fields
 * shown on an account change form.
 */
namespace EczaneOtcFiyat.Shared.Accounts;

public static partial class BillingCompanyTypeCatalog;

public static partial class AccountPurchasePolicy;

public sealed partial class AccountChangeFormDto;
