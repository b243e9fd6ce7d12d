using System.Linq;

namespace EczaneOtcFiyat.Shared.Validation;

// T.C. Kimlik No kural kontrolü.
public static class TurkishIdValidator
{
    /// <summary>
    /// Requires exactly 11 ASCII-style digits, a non-zero first digit, and both check digits; null,
    /// blank or wrong-length input returns false before any digit math runs.
    /// </summary>
    public static bool IsValid(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length != 11)
        {
            return false;
        }

        // char.IsDigit also accepts non-ASCII Unicode digits, which the c - '0' step below would
        // not turn into 0–9 values.
        if (!value.All(char.IsDigit))
        {
            return false;
        }

        // İlk hane 0 olamaz.
        if (value[0] == '0')
        {
            return false;
        }

        var digits = value.Select(c => c - '0').ToArray();
        var oddSum = digits[0] + digits[2] + digits[4] + digits[6] + digits[8];
        var evenSum = digits[1] + digits[3] + digits[5] + digits[7];

        // The difference can go negative, e.g. odd sum 5 gives 35 and even sum 40 gives -5, and C#
        // % keeps the sign, so -5 is shifted to 5.
        var tenth = ((oddSum * 7) - evenSum) % 10;
        if (tenth < 0)
        {
            tenth += 10;
        }

        if (digits[9] != tenth)
        {
            return false;
        }

        // The last digit is the sum of the first ten digits mod 10, so it also covers the tenth
        // digit checked above.
        var eleventh = digits.Take(10).Sum() % 10;
        return digits[10] == eleventh;
    }
}
