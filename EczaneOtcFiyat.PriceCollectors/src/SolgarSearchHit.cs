/*
 * Immutable records, each holding one search hit's fields as plain strings.
 */
namespace EczaneOtcFiyat.PriceCollectors;

public sealed record SolgarSearchHit(string Name, string Code, string GoUrl, string Notes);

public sealed record SolgarWebSearchHit(string Title, string Url, string Snippet);
