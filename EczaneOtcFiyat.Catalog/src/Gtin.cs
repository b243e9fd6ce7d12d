/*
 * Parses GS1 barcodes of 8, 12, 13 or 14 digits into a GtinValue with a zero-padded 14-digit form
 * and a check-digit result. Same compares two strings by that padded form.
 */
using EczaneOtcFiyat.Shared.Catalog;

namespace EczaneOtcFiyat.Catalog;

/// <summary>GS1 GTIN doğrulama / normalize (katalog kimliği; GLN ayrı yardımcı).</summary>
public static class Gtin
{
    public static GtinValue? TryParse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        var digits = new string(value.Where(char.IsDigit).ToArray());
        // Non-digits are stripped first, so dashes or spaces do not stop parsing. Lengths of 9 to
        // 11 digits are rejected.
        if (digits.Length is not 8 and not (>= 12 and <= 14))
            return null;

        var type = digits.Length switch
        {
            8 => CatalogBarcodeType.EAN8,
            12 => CatalogBarcodeType.UPCA,
            13 => CatalogBarcodeType.EAN13,
            _ => CatalogBarcodeType.GTIN14,
        };

        var gtin14 = digits.PadLeft(14, '0');
        return new GtinValue(digits, gtin14, type, IsCheckDigitValid(digits));
    }

    /// <summary>GS1 modül 10 kontrol hanesi.</summary>
    public static bool IsCheckDigitValid(string digits)
    {
        if (digits.Length is not (8 or 12 or 13 or 14))
            return false;
        if (digits.Any(ch => !char.IsDigit(ch)))
            return false;

        var body = digits[..^1];
        var expected = ComputeCheckDigit(body);
        return expected == digits[^1] - '0';
    }

    public static int ComputeCheckDigit(string body)
    {
        var sum = 0;
        var odd = true;
        // Weights alternate 3, 1, 3 and so on, starting from the rightmost body digit. For body
        // "12": 2*3 + 1 = 7, and (10 - 7) % 10 = 3. The outer modulo turns a sum ending in 0 into
        // 0 rather than 10.
        for (var i = body.Length - 1; i >= 0; i--)
        {
            var n = body[i] - '0';
            sum += odd ? n * 3 : n;
            odd = !odd;
        }

        return (10 - (sum % 10)) % 10;
    }

    public static bool Same(string? left, string? right)
    {
        var a = TryParse(left);
        var b = TryParse(right);
        return a is not null && b is not null && a.Gtin14 == b.Gtin14;
    }
}
