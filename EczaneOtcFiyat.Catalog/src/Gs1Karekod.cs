/*
 * Pulls a catalog barcode out of a scanned value. Normalize removes whitespace, group-separator
 * control characters, a three-character symbology prefix and the parentheses around AI numbers. A
 * leading 01 followed by 14 digits is then read as a GTIN-14; otherwise an all-digit string of 8,
 * 13 or 14 characters is taken as is. Both paths go through ToEan.
 */
using System.Text.RegularExpressions;

namespace EczaneOtcFiyat.Catalog;

/// <summary>GS1 karekod / (01) GTIN çözümleme.</summary>
public static class Gs1Karekod
{
    /// <summary>
    /// Matches a bracketed AI of 2 to 4 digits, so "(01)" becomes "01" and "(17)" becomes "17".
    /// </summary>
    private static readonly Regex AiParen = new(@"\((\d{2,4})\)", RegexOptions.Compiled);

    /// <summary>
    /// Ham değerde (01)&lt;14 hane&gt; varsa katalog barkodu olarak 13 hane EAN verir.
    /// Yoksa yalnızca rakamlardan oluşan 8, 13 veya 14 haneli değeri barkod olarak kabul eder.
    /// </summary>
    public static string? TryExtractBarcode(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        var s = Normalize(raw);
        if (s.Length < 8) return null;

        if (TryReadGtin14AfterAi01(s, out var gtin14))
            return ToEan(gtin14);

        if (s.All(char.IsDigit) && s.Length is 8 or 13 or 14)
            return ToEan(s);

        return null;
    }

    private static string Normalize(string raw)
    {
        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            if (ch is '\r' or '\n' or '\t' or '\u001D' or '\u001E' or '\u001C' or ' ')
                continue;
            sb.Append(ch);
        }

        var s = sb.ToString();
        // ]d2 / ]C1 önekleri
        if (s.Length >= 3 && s[0] == ']' && char.IsLetter(s[1]) && char.IsDigit(s[2]))
            s = s[3..];

        s = AiParen.Replace(s, "$1");

        return s;
    }

    private static bool TryReadGtin14AfterAi01(string s, out string gtin14)
    {
        gtin14 = string.Empty;
        if (s.Length < 2 + 14) return false;
        if (!s.StartsWith("01", StringComparison.Ordinal)) return false;
        for (var i = 0; i < 14; i++)
        {
            if (!char.IsDigit(s[2 + i])) return false;
        }

        gtin14 = s.Substring(2, 14);
        return true;
    }

    private static string ToEan(string gtinOrEan)
        => gtinOrEan.Length == 14 && gtinOrEan[0] == '0' ? gtinOrEan[1..] : gtinOrEan;
}
