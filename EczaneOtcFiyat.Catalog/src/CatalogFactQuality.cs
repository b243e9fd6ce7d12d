/*
 * Cleans scraped catalog text and returns it only when it reads as prose: it collapses whitespace,
 * then rejects text that has fewer than two letters or looks like script or markup. ReadableOrNull
 * does this work, and IsReadable and IsReadableName build on it. IsReadableName also enforces a
 * length range and rejects names that normalize to one of seven fixed words.
 */
using System.Text.RegularExpressions;

namespace EczaneOtcFiyat.Catalog;

public static partial class CatalogFactQuality
{
    public static string? ReadableOrNull(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Runs of tabs, newlines and spaces each become one space after trimming, so "a\n\t b"
        // becomes "a b".
        var text = WhitespaceRegex().Replace(value.Trim(), " ");
        if (LooksLikeCode(text) || !HasEnoughLetters(text))
        {
            return null;
        }

        return text;
    }

    public static bool IsReadable(string? value)
    {
        return ReadableOrNull(value) is not null;
    }

    private static bool HasEnoughLetters(string text)
    {
        return text.Count(char.IsLetter) >= 2;
    }

    public static bool IsReadableName(string? value)
    {
        var text = ReadableOrNull(value);
        // The 2 to 180 character bounds (inclusive) apply to the collapsed text, not the raw
        // input.
        if (text is null || text.Length is < 2 or > 180)
        {
            return false;
        }

        var normalized = TurkishCatalogNormalizer.Normalize(text);
        return normalized is not "icindekiler"
            and not "ingredients"
            and not "composition"
            and not "description"
            and not "icerik"
            and not "inci"
            and not "aciklama";
    }

    public static bool LooksLikeCode(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Tokens match as case-insensitive substrings, so a single "{" or "</" anywhere marks the
        // whole text as code.
        foreach (var token in CodeTokens)
        {
            if (text.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        var letters = 0;
        var punctuation = 0;
        // Only symbols outside the allowed list count as punctuation, such as '<', '=', '_' or
        // '*'.
        foreach (var ch in text)
        {
            if (char.IsLetter(ch))
            {
                letters++;
            }
            else if (!char.IsDigit(ch)
                     && !char.IsWhiteSpace(ch)
                     && ch is not '-' and not ',' and not '.' and not ':' and not ';' and not '%'
                         and not '/' and not '(' and not ')' and not '+' and not '’' and not '\'' and not '–' and not '—')
            {
                punctuation++;
            }
        }

        // For example, 40 characters with 13 letters gives 13 < 13.6, so the text counts as code.
        // Text shorter than 32 characters can only be flagged by a token.
        if (text.Length >= 32 && letters < text.Length * 0.34)
        {
            return true;
        }

        return text.Length >= 32 && punctuation > letters;
    }

    private static readonly string[] CodeTokens =
    [
        "function(",
        "function ",
        "=>{",
        "=>{ ",
        "document.",
        "window.",
        "queryselector",
        "addEventListener",
        "application/ld",
        "webpack",
        "__NEXT",
        "gtag(",
        "fbq(",
        "undefined",
        "null;",
        "</",
        "/>",
        "onclick",
        "class=",
        "style=",
        "{",
        "}",
        "`;",
        "${",
        "console."
    ];

    [GeneratedRegex("\\s+")]
    private static partial Regex WhitespaceRegex();
}
