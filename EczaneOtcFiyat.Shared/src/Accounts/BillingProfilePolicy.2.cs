namespace EczaneOtcFiyat.Shared.Accounts;

public static partial class BillingProfilePolicy;
