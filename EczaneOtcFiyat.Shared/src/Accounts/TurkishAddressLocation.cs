/*
 * Guesses a Turkish province, and sometimes a district, from free-text address lines. Resolve
 * trims the text and cuts off a trailing tax-office part. It then reads "district/city" pairs
 * around slashes and keeps the last pair whose right side is a known province. Failing that, it
 * takes the last letters-only word that matches a province, and otherwise falls back to İstanbul.
 * Matching goes through Fold, which lowercases and flattens Turkish letters, so "ISTANBUL",
 * "istanbul" and "İstanbul" reach the same key in Provinces.
 */
using System.Text;

namespace EczaneOtcFiyat.Shared.Accounts;

/// <summary>
/// Türkiye posta adresinden il / ilçe çıkarımı. Serbest metin adresleri de
/// (örn. vergi dairesi soneki, "Levent/BEŞİKTAŞ" için "/") anlar.
/// </summary>
public static class TurkishAddressLocation
{
    public const string FallbackCity = "İstanbul";

    public static Result Resolve(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
            return new Result(FallbackCity, null);

        var text = StripTaxOfficeSuffix(address.Trim());

        // Later matching pairs overwrite earlier ones, so the last slash pair in the text wins.
        Result? slashHit = null;
        foreach (var (district, cityToken) in SlashPairs(text))
        {
            if (TryMapProvince(cityToken, out var city))
            {
                // "Kadıköy/İstanbul" gives City "İstanbul" and District "Kadıköy"; a left side
                // like "5" fails LooksLikeDistrict and leaves District null.
                slashHit = new Result(city, LooksLikeDistrict(district) ? district : null);
            }
        }

        if (slashHit is { } hit)
            return hit;

        // Without a usable slash pair, the last province word wins: "Kızılay Çankaya Ankara" gives
        // "Ankara", with no district.
        string? lastCity = null;
        foreach (var token in LetterTokens(text))
        {
            if (TryMapProvince(token, out var city))
                lastCity = city;
        }

        return new Result(lastCity ?? FallbackCity, null);
    }

    // "... - X Vergi Dairesi Müdürlüğü" gibi kurum soneklerini at.
    private static string StripTaxOfficeSuffix(string address)
    {
        // Takes the last case-insensitive match, then searches backward from it for " - ".
        var idx = address.LastIndexOf("vergi dairesi", StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
            return address;

        var lastSep = address.LastIndexOf(" - ", idx, StringComparison.Ordinal);
        // "Cd. No:3 Konya - Selçuklu Vergi Dairesi" becomes "Cd. No:3 Konya"; without a " - "
        // before the phrase, the text is kept whole.
        return lastSep >= 0 ? address[..lastSep].Trim() : address;
    }

    // "Levent/BEŞİKTAŞ" → ("Levent", "BEŞİKTAŞ").
    private static IEnumerable<(string District, string CityToken)> SlashPairs(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '/') continue;

            // Skips spaces, then walks left over one word, stopping at whitespace or another
            // slash; the right side mirrors this.
            var left = i - 1;
            while (left >= 0 && char.IsWhiteSpace(text[left])) left--;
            var leftEnd = left;
            while (left >= 0 && !char.IsWhiteSpace(text[left]) && text[left] != '/') left--;
            var leftStart = left + 1;

            var right = i + 1;
            while (right < text.Length && char.IsWhiteSpace(text[right])) right++;
            var rightStart = right;
            while (right < text.Length && !char.IsWhiteSpace(text[right]) && text[right] != '/') right++;

            var district = TrimPunctuation(text[leftStart..(leftEnd + 1)]);
            var cityToken = TrimPunctuation(text[rightStart..right]);
            // A slash at the text edge or next to another slash leaves one side empty, and that
            // pair is skipped.
            if (district.Length > 0 && cityToken.Length > 0)
                yield return (district, cityToken);
        }
    }

    /// <summary>
    /// Any non-letter ends a word, so "No:5Ankara" yields "No" and "Ankara".
    /// </summary>
    private static IEnumerable<string> LetterTokens(string text)
    {
        var buffer = new StringBuilder();
        foreach (var ch in text)
        {
            if (char.IsLetter(ch))
            {
                buffer.Append(ch);
            }
            else if (buffer.Length > 0)
            {
                yield return buffer.ToString();
                buffer.Clear();
            }
        }

        if (buffer.Length > 0)
            yield return buffer.ToString();
    }

    private static bool LooksLikeDistrict(string value)
    {
        if (value.Length is < 2)
            return false;

        // Yalnız sayı/kısaltma ("1." vb.) ilçe sayılmaz.
        var letters = 0;
        foreach (var ch in value)
        {
            // Only letters, digits, '-' and '.' are allowed, and at least two letters are needed:
            // "Şişli-2" passes, while "1." and "Ata'nın" fail.
            if (char.IsLetter(ch))
                letters++;
            else if (!char.IsDigit(ch) && ch != '-' && ch != '.')
                return false;
        }

        return letters >= 2;
    }

    private static string TrimPunctuation(string value)
    {
        var start = 0;
        var end = value.Length;
        while (start < end && IsTrimPunctuation(value[start]))
            start++;
        while (end > start && IsTrimPunctuation(value[end - 1]))
            end--;

        // Returns the same instance when nothing was trimmed.
        return start == 0 && end == value.Length ? value : value[start..end];
    }

    private static bool IsTrimPunctuation(char ch) =>
        ch is ',' or '.' or ';' or ':' or '!' or '?' or '(' or ')' or '"' or '\'';

    // 81 il + yaygın yazım/eksik-terim farkları (Istanbul, Antep, …).
    private static readonly Dictionary<string, string> Provinces = BuildProvinces();

    private static bool TryMapProvince(string token, out string city)
    {
        // city is meaningful only when the method returns true.
        city = null!;
        if (string.IsNullOrWhiteSpace(token))
            return false;

        return Provinces.TryGetValue(Fold(token), out city!);
    }

    private static string Fold(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value.Trim())
        {
            // Every dotted and dotless i maps to 'i', so "Iğdır" and "igdir" both fold to "igdir";
            // circumflex vowels lose their accent.
            sb.Append(ch switch
            {
                'I' or 'i' or 'İ' or 'ı' or 'î' or 'Î' => 'i',
                'Ğ' or 'ğ' => 'g',
                'Ü' or 'ü' or 'Û' or 'û' => 'u',
                'Ş' or 'ş' => 's',
                'Ö' or 'ö' => 'o',
                'Ç' or 'ç' => 'c',
                'Â' or 'â' => 'a',
                _ => char.ToLowerInvariant(ch)
            });
        }

        return sb.ToString();
    }

    private static Dictionary<string, string> BuildProvinces()
    {
        // Keys are already folded, so an ordinal comparer is enough.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);

        void Add(string display, params string[] aliases)
        {
            // The indexer overwrites instead of throwing, so an alias that folds to its own
            // display name is harmless, such as "Hakkâri" and "Hakkari" both folding to "hakkari".
            map[Fold(display)] = display;
            foreach (var alias in aliases)
                map[Fold(alias)] = display;
        }

        Add("Adana");
        Add("Adıyaman");
        Add("Afyonkarahisar", "Afyon");
        Add("Ağrı");
        Add("Amasya");
        Add("Ankara");
        Add("Antalya");
        Add("Artvin");
        Add("Aydın");
        Add("Balıkesir");
        Add("Bilecik");
        Add("Bingöl");
        Add("Bitlis");
        Add("Bolu");
        Add("Burdur");
        Add("Bursa");
        Add("Çanakkale");
        Add("Çankırı");
        Add("Çorum");
        Add("Denizli");
        Add("Diyarbakır");
        Add("Edirne");
        Add("Elazığ");
        Add("Erzincan");
        Add("Erzurum");
        Add("Eskişehir");
        Add("Gaziantep", "Antep");
        Add("Giresun");
        Add("Gümüşhane");
        Add("Hakkari", "Hakkâri");
        Add("Hatay");
        Add("Isparta");
        Add("Mersin", "İçel");
        Add("İstanbul", "Istanbul");
        Add("İzmir", "Izmir");
        Add("Kars");
        Add("Kastamonu");
        Add("Kayseri");
        Add("Kırklareli");
        Add("Kırşehir");
        Add("Kocaeli");
        Add("Konya");
        Add("Kütahya");
        Add("Malatya");
        Add("Manisa");
        Add("Kahramanmaraş", "Maraş");
        Add("Mardin");
        Add("Muğla");
        Add("Muş");
        Add("Nevşehir");
        Add("Niğde");
        Add("Ordu");
        Add("Rize");
        Add("Sakarya");
        Add("Samsun");
        Add("Siirt");
        Add("Sinop");
        Add("Sivas");
        Add("Tekirdağ");
        Add("Tokat");
        Add("Trabzon");
        Add("Tunceli");
        Add("Şanlıurfa", "Urfa");
        Add("Uşak");
        Add("Van");
        Add("Yozgat");
        Add("Zonguldak");
        Add("Aksaray");
        Add("Bayburt");
        Add("Karaman");
        Add("Kırıkkale");
        Add("Batman");
        Add("Şırnak");
        Add("Bartın");
        Add("Ardahan");
        Add("Iğdır");
        Add("Yalova");
        Add("Karabük");
        Add("Kilis");
        Add("Osmaniye");
        Add("Düzce");

        return map;
    }

    /// <summary>
    /// City is always set; District comes only from a slash pair and is otherwise null.
    /// </summary>
    public readonly record struct Result(string City, string? District);
}
