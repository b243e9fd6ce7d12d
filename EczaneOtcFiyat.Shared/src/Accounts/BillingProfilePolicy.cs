/*
 * Decides whether billing details are enough to start a payment. IsComplete answers yes or no on
 * field presence, while Validate and ValidateForCheckout return the first error message or null.
 * ValidateForCheckout runs Validate first, then checks the identity number, the address and the
 * optional GLN, so errors surface in that order. The validators are stricter than IsComplete.
 */
using EczaneOtcFiyat.Shared.Validation;

namespace EczaneOtcFiyat.Shared.Accounts;

public static class BillingProfilePolicy
{
    public const string IncompleteBillingMessage =
        "Ödeme yapabilmek için mali ve fatura bilgilerinizi tamamlamanız gerekir.";

    /// <summary>
    /// Presence only: a tax number of "x" counts as complete here even though Validate rejects it.
    /// </summary>
    public static bool IsComplete(
        BillingCompanyType? companyType,
        string? companyName,
        string? taxNumber,
        string? taxOffice) =>
        companyType.HasValue
        && !string.IsNullOrWhiteSpace(companyName)
        && !string.IsNullOrWhiteSpace(taxNumber)
        && !string.IsNullOrWhiteSpace(taxOffice);

    /// <summary>
    /// Ödeme başlatılabilmesi için mali profil + şahıs TC + fatura adresi eksiksiz olmalıdır.
    /// </summary>
    public static bool IsComplete(
        BillingCompanyType? companyType,
        string? companyName,
        string? taxNumber,
        string? taxOffice,
        bool hasIdentityNumber,
        string? billingAddress) =>
        IsComplete(companyType, companyName, taxNumber, taxOffice)
        && hasIdentityNumber
        && !string.IsNullOrWhiteSpace(billingAddress)
        && billingAddress.Trim().Length >= 10;

    /// <summary>
    /// Vergi levhası kapsamındaki alanlar (zorunlu: şirket, vergi, daire).
    /// </summary>
    public static string? Validate(
        BillingCompanyType? companyType,
        string? companyName,
        string? taxNumber,
        string? taxOffice)
    {
        if (companyType is null)
            return "Şirket türü seçin.";

        if (string.IsNullOrWhiteSpace(companyName) || companyName.Trim().Length < 2)
            return "Şirket / unvan adı en az 2 karakter olmalıdır.";

        // Keeps only digits, so separators are ignored: "123-456 7890" gives 10 digits and passes,
        // while a null tax number gives 0 and fails.
        var digits = new string((taxNumber ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        if (digits.Length is not (10 or 11))
            return "Vergi numarası 10 veya 11 haneli olmalıdır.";

        if (string.IsNullOrWhiteSpace(taxOffice) || taxOffice.Trim().Length < 2)
            return "Vergi dairesi zorunludur.";

        return null;
    }

    public static string? ValidateForCheckout(
        BillingCompanyType? companyType,
        string? companyName,
        string? taxNumber,
        string? taxOffice,
        string? identityNumber,
        bool hasExistingIdentityNumber,
        string? billingAddress,
        string? gln = null)
    {
        // Returns the first tax-sheet error before looking at anything else.
        var mli = Validate(companyType, companyName, taxNumber, taxOffice);
        if (mli is not null)
            return mli;

        var idInput = (identityNumber ?? string.Empty).Trim();
        // A newly typed identity number must validate; when none is typed, a stored one is
        // accepted in its place.
        if (idInput.Length > 0)
        {
            if (!TurkishIdValidator.IsValid(idInput))
                return "Geçerli bir 11 haneli TC kimlik numarası girin.";
        }
        else if (!hasExistingIdentityNumber)
        {
            return "Ödeme ve e-fatura işlemi için TC kimlik numarası zorunludur.";
        }

        // Same 10-character trimmed minimum as the six-argument IsComplete, e.g. "  Ankara  "
        // trims to 6 characters and is rejected.
        if (string.IsNullOrWhiteSpace(billingAddress) || billingAddress.Trim().Length < 10)
            return "Geçerli bir fatura / eczane adresi girin (en az 10 karakter, il ve ilçe dahil).";

        // GLN is optional: a blank value skips the check, and anything else must pass
        // GlnValidator.
        var gtrim = (gln ?? string.Empty).Trim();
        if (gtrim.Length > 0 && !GlnValidator.IsValid(gtrim))
            return "GLN numarası girildiyse 13 haneli olmalıdır.";

        return null;
    }
}
