/*
 * Checks a national ID's shape and both check digits without throwing: length, characters and a
 * leading zero are screened first, then the digits become ints for the two checks.
 */
namespace EczaneOtcFiyat.Shared.Validation;

/// <summary>
/// Türk Cumhuriyeti kimlik numarası (11 haneli T.C. Kimlik No) algoritmik doğrulaması.
/// Değer dışarıya asla `throw` etmez: geçersiz girdiler için `false` döner.
/// </summary>
public static class TurkishIdValidator
{
    /// <summary>
    /// Verilen değerin geçerli bir T.C. Kimlik Numarası olup olmadığını döner.
    /// Kurallar:
    /// - Tam 11 karakter, yalnızca rakam.
    /// - İlk hane 0 olamaz.
    /// - 10. hane: (tek(1,3,5,7,9)*7 - çift(2,4,6,8)) mod 10
    /// - 11. hane: (ilk 10 rakamın toplamı) mod 10
    /// </summary>
    public static bool IsValid(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length != 11)
        {
            return false;
        }

        if (!value.All(char.IsAsciiDigit))
        {
            return false;
        }

        if (value[0] == '0')
        {
            return false;
        }

        var d = value.Select(c => c - '0').ToArray();

        var tekToplam = d[0] + d[2] + d[4] + d[6] + d[8];
        var ciftToplam = d[1] + d[3] + d[5] + d[7];
        var onuncuBasamak = (tekToplam * 7 - ciftToplam) % 10;
        // C# % keeps the dividend's sign, so an odd sum of 3 and an even sum of 30 give 21 - 30 =
        // -9, and % 10 = -9, shifted here to 1.
        if (onuncuBasamak < 0)
        {
            onuncuBasamak += 10;
        }

        if (d[9] != onuncuBasamak)
        {
            return false;
        }

        // The sum includes the tenth digit just checked; digits totalling 46 require a last digit
        // of 6.
        var toplam = d.Take(10).Sum();
        var onBirinciBasamak = toplam % 10;

        return d[10] == onBirinciBasamak;
    }
}
