/*
 * Holds one search result's name, URL and optional subtitle text.
 */
namespace EczaneOtcFiyat.PriceCollectors;

public sealed record ImuneksSearchHit(string Name, string Url, string? Subtitle);
