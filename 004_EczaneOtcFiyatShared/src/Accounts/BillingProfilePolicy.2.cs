namespace EczaneOtcFiyat.Shared.Accounts;

public static class BillingProfilePolicy
{
    public const string IncompleteBillingMessage =
        "Paket satın alabilmek için fatura bilgilerinizi tamamlamanız gerekir.";

    /// <summary>
    /// Presence-only check used to gate purchases; it does not apply the length or digit rules that
    /// Validate enforces.
    /// </summary>
    public static bool IsComplete(BillingCompanyType? companyType, string companyName, string taxNumber, string taxOffice) =>
        companyType.HasValue
        && !string.IsNullOrWhiteSpace(companyName)
        && !string.IsNullOrWhiteSpace(taxNumber)
        && !string.IsNullOrWhiteSpace(taxOffice);

    /// <returns>Kullanıcıya gösterilecek hata metni; geçerliyse null.</returns>
    public static string? Validate(BillingCompanyType? companyType, string companyName, string taxNumber, string taxOffice)
    {
        // Checks run in a fixed order and only the first failing rule's message is returned.
        if (!companyType.HasValue)
            return "Şirket türü seçin.";

        if (string.IsNullOrWhiteSpace(companyName) || companyName.Trim().Length < 2)
            return "Şirket / unvan adı en az 2 karakter olmalıdır.";

        // Null tax number becomes an empty digit string; separators such as spaces or dashes are
        // dropped before counting, so "123 456 7890" passes as 10 digits.
        var digits = new string(taxNumber?.Where(char.IsDigit).ToArray() ?? []);
        if (digits.Length is not (10 or 11))
            return "Vergi numarası 10 veya 11 haneli olmalıdır.";

        if (string.IsNullOrWhiteSpace(taxOffice) || taxOffice.Trim().Length < 2)
            return "Vergi dairesi zorunludur.";

        return null;
    }
}
