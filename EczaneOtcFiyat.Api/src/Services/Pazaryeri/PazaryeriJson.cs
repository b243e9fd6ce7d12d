/*
 * Forgiving readers for marketplace JSON: a missing property, a wrong kind or a null all read as
 * "no value" (an Undefined element or null) instead of throwing, and numbers, booleans and dates
 * are also accepted as strings.
 */
using System.Globalization;
using System.Text.Json;

namespace EczaneOtcFiyat.Api.Services.Pazaryeri;

internal static class PazaryeriJson
{
    /// <summary>İç içe özellik yolu; bir adım eksikse tanımsız öğe.</summary>
    public static JsonElement Yol(JsonElement e, params string[] yol)
    {
        foreach (var ad in yol)
            e = Al(e, ad);
        return e;
    }

    public static JsonElement Al(JsonElement e, string ad) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(ad, out var v) ? v : default;

    public static IEnumerable<JsonElement> Dizi(JsonElement e) =>
        e.ValueKind == JsonValueKind.Array ? e.EnumerateArray() : [];

    public static bool Var(JsonElement e) => e.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null);

    /// <summary>Boş ya da boşluk metin null okunur.</summary>
    public static string? Metin(JsonElement e)
    {
        var s = e.ValueKind switch
        {
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.GetRawText(),
            _ => null,
        };
        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    public static decimal? Ondalik(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.Number && e.TryGetDecimal(out var d)) return d;
        var s = e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d : null;
    }

    public static int? Tam(JsonElement e) =>
        Ondalik(e) is { } d && d == decimal.Truncate(d) && d is >= int.MinValue and <= int.MaxValue ? (int)d : null;

    public static bool? Mantik(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String when bool.TryParse(e.GetString(), out var b) => b,
        _ => null,
    };

    /// <summary>Tarih kısmı (saat atılır).</summary>
    public static DateTime? Tarih(JsonElement e) =>
        e.ValueKind == JsonValueKind.String
        && DateTime.TryParse(e.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? t.Date
            : null;
}
