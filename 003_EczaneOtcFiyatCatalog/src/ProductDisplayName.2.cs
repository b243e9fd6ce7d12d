namespace EczaneOtcFiyat.Catalog;

public static class ProductDisplayName
{
    /// <summary>
    /// A name is unusable when blank, one of the placeholder messages, equal to the barcode, or a
    /// "Barkod..." label whose digits start with the barcode.
    /// </summary>
    public static bool IsUsable(string? ad, string? barkod)
    {
        if (string.IsNullOrWhiteSpace(ad)) return false;
        var value = ad.Trim();
        if (value.Equals("Fiyat bulunamadı", StringComparison.CurrentCultureIgnoreCase) ||
            value.Equals("Depo giriş bilgisi gerekli", StringComparison.CurrentCultureIgnoreCase)) return false;
        if (!string.IsNullOrWhiteSpace(barkod) && value.Equals(barkod.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        var ean = Digits(barkod);
        // With fewer than eight barcode digits, digit comparisons are skipped and the name is
        // accepted.
        if (ean.Length < 8) return true;
        var digits = Digits(value);
        if (digits.Length == 0) return true;
        if (digits == ean) return false;
        return !(value.StartsWith("Barkod", StringComparison.CurrentCultureIgnoreCase) &&
            digits.StartsWith(ean, StringComparison.Ordinal));
    }

    private static string Digits(string? value) => string.IsNullOrWhiteSpace(value) ? string.Empty
        : new string(value.Where(char.IsDigit).ToArray());
}
