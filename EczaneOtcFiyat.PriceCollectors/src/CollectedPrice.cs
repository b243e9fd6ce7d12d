/*
 * Defines the price kinds a collector records, and one collected price with an optional
 * tax-included flag.
 */
namespace EczaneOtcFiyat.PriceCollectors;

public enum CollectedPriceType
{
    Sale,
    RecommendedRetail,
    Purchase
}

public sealed record CollectedPrice(
    CollectedPriceType PriceType,
    decimal Amount,
    bool? TaxIncluded = null);
