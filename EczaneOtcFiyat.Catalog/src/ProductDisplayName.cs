/*
 * Decides whether a product name is fit to show, rejecting blanks, two fixed placeholder texts and
 * names that merely restate the barcode.
 */
namespace EczaneOtcFiyat.Catalog;

public static class ProductDisplayName
{
    public static bool IsUsable(string? ad, string? barkod)
    {
        if (string.IsNullOrWhiteSpace(ad)) return false;
        var trimmed = ad.Trim();
        if (trimmed.Equals("Fiyat bulunamadı", StringComparison.CurrentCultureIgnoreCase)
            || trimmed.Equals("Depo giriş bilgisi gerekli", StringComparison.CurrentCultureIgnoreCase))
            return false;
        if (!string.IsNullOrWhiteSpace(barkod) && trimmed.Equals(barkod.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;

        // Digit checks apply only when the barcode has 8 or more digits. For barcode
        // 8690123456789, both "8690 1234 56789" and "Barkod: 8690123456789" are rejected, while a
        // name with no digits passes.
        var digits = Digits(barkod);
        if (digits.Length < 8) return true;
        var nameDigits = Digits(trimmed);
        if (nameDigits.Length == 0) return true;
        if (nameDigits == digits) return false;
        if (trimmed.StartsWith("Barkod", StringComparison.CurrentCultureIgnoreCase)
            && nameDigits.StartsWith(digits, StringComparison.Ordinal))
            return false;
        return true;
    }

    private static string Digits(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Where(char.IsDigit).ToArray());
}
