/*
 * Reads a scanned barcode or İTS karekod (GS1 DataMatrix) for the mobile bridge. The barcode comes
 * from the catalogue's Gs1Karekod (the GTIN of AI 01 as a 13-digit EAN, or a bare 8/13/14-digit
 * code); for a karekod the expiry date (AI 17, YYMMDD, day 00 = the month's last day) and the batch
 * number (AI 10) are read too. Fields are read from the printed form "(01)...(17)..." or from the
 * raw form, where a variable-length field ends at a GS separator (0x1D) or at the end.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using EczaneOtcFiyat.Catalog;

namespace EczaneOtcFiyat.Api.Desktop;

public sealed record Gs1KarekodSonuc(bool IsValid, string Barkod, bool IsGs1Karekod, DateOnly? ExpiryDate, string? BatchNumber);

public static class Gs1KarekodParser
{
    private static readonly Regex ParantezliAlan = new(@"\((\d{2,4})\)([^(]*)", RegexOptions.Compiled);

    /// <summary>Fixed-length AIs (value length); any other AI runs to the next GS or the end.</summary>
    private static readonly Dictionary<string, int> SabitUzunluk = new()
    {
        ["00"] = 18, ["01"] = 14, ["02"] = 14, ["11"] = 6, ["12"] = 6, ["13"] = 6, ["15"] = 6, ["16"] = 6, ["17"] = 6, ["20"] = 2,
    };

    public static Gs1KarekodSonuc Parse(string? raw)
    {
        var barkod = string.IsNullOrWhiteSpace(raw) ? null : Gs1Karekod.TryExtractBarcode(raw);
        if (barkod is null)
            return new Gs1KarekodSonuc(false, string.Empty, false, null, null);

        var alanlar = Alanlar(raw!);
        if (!alanlar.ContainsKey("01"))
            return new Gs1KarekodSonuc(true, barkod, false, null, null);

        return new Gs1KarekodSonuc(true, barkod, true,
            alanlar.TryGetValue("17", out var skt) ? Tarih(skt) : null,
            alanlar.TryGetValue("10", out var parti) && parti.Length > 0 ? parti : null);
    }

    private static Dictionary<string, string> Alanlar(string raw)
    {
        var s = new string(raw.Where(ch => ch == '\u001D' || !char.IsWhiteSpace(ch) && !char.IsControl(ch)).ToArray());
        // ]d2 / ]C1 symbology prefixes
        if (s.Length >= 3 && s[0] == ']' && char.IsLetter(s[1]) && char.IsDigit(s[2]))
            s = s[3..];

        var alanlar = new Dictionary<string, string>();
        if (s.Contains('('))
        {
            foreach (Match m in ParantezliAlan.Matches(s))
                alanlar.TryAdd(m.Groups[1].Value, m.Groups[2].Value.Trim('\u001D'));
            return alanlar;
        }

        // The raw form is read only when it opens with AI 01, as a karekod does.
        if (!s.StartsWith("01", StringComparison.Ordinal))
            return alanlar;

        var i = 0;
        while (i + 2 <= s.Length)
        {
            if (s[i] == '\u001D') { i++; continue; }
            var ai = s.Substring(i, 2);
            i += 2;
            int son;
            if (SabitUzunluk.TryGetValue(ai, out var uzunluk))
            {
                if (i + uzunluk > s.Length) break;
                son = i + uzunluk;
            }
            else
            {
                son = s.IndexOf('\u001D', i);
                if (son < 0) son = s.Length;
            }
            alanlar.TryAdd(ai, s[i..son]);
            i = son;
        }
        return alanlar;
    }

    private static DateOnly? Tarih(string yymmdd)
    {
        if (yymmdd.Length != 6 || !int.TryParse(yymmdd, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            return null;
        var yil = 2000 + int.Parse(yymmdd[..2], CultureInfo.InvariantCulture);
        var ay = int.Parse(yymmdd[2..4], CultureInfo.InvariantCulture);
        var gun = int.Parse(yymmdd[4..], CultureInfo.InvariantCulture);
        if (ay is < 1 or > 12)
            return null;
        var sonGun = DateTime.DaysInMonth(yil, ay);
        if (gun > sonGun)
            return null;
        return new DateOnly(yil, ay, gun == 0 ? sonGun : gun);
    }
}
