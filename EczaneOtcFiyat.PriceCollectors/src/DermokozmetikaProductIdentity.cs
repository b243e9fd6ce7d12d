/*
 * Immutable record identifying one product; only its name and canonical URL are non-nullable.
 */
namespace EczaneOtcFiyat.PriceCollectors;

public sealed record DermokozmetikaProductIdentity(
    string ProductName,
    string? Brand,
    string? Barcode,
    string? ProductCode,
    string CanonicalUrl,
    string? Size);
