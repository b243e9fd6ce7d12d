/*
 * Shared rules for marketplace listings: only a positive price counts, a seller whose name reads
 * as a pharmacy or company title is a pharmacy, the extra notes are joined into one line with
 * Turkish number formats, and a result keeps its cheapest listings first, up to a limit.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using EczaneOtcFiyat.Api.Models;

namespace EczaneOtcFiyat.Api.Services.Pazaryeri;

internal static class PazaryeriIlanYardimcisi
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    private static readonly Regex FirmaUnvani = new(
        @"\b(ECZ|LTD|ŞT[İI]|A\.Ş)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static decimal? PozitifFiyat(decimal? fiyat) => fiyat is > 0 ? fiyat : null;

    public static bool FirmaUnvaniMi(string? ad) =>
        !string.IsNullOrWhiteSpace(ad) && FirmaUnvani.IsMatch(ad.ToUpper(Tr));

    /// <summary>Dolu parçaları " · " ile birleştirir; hiçbiri yoksa null.</summary>
    public static string? EkBilgi(params string?[] parcalar)
    {
        var dolu = parcalar.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()).ToList();
        return dolu.Count == 0 ? null : string.Join(" · ", dolu);
    }

    public static string? Para(string etiket, decimal? tutar) =>
        tutar is > 0 ? $"{etiket} {Sayi(tutar.Value, "N2")} ₺" : null;

    public static string Sayi(decimal deger, string format) => deger.ToString(format, Tr);

    /// <summary>Fiyatı olanlar ucuzdan pahalıya, fiyatsızlar sonda; en çok <paramref name="max"/> ilan.</summary>
    public static List<PazaryeriIlanOzeti> SiralaKirp(IEnumerable<PazaryeriIlanOzeti> ilanlar, int max) =>
        ilanlar
            .OrderBy(i => i.Fiyat is null ? 1 : 0)
            .ThenBy(i => i.Fiyat)
            .Take(max)
            .ToList();
}
