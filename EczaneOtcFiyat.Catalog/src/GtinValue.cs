/*
 * Holds a parsed barcode: entered digits, 14-digit padded form, length-based type and check-digit
 * result.
 */
using EczaneOtcFiyat.Shared.Catalog;

namespace EczaneOtcFiyat.Catalog;

public sealed record GtinValue(
    string Original,
    string Gtin14,
    CatalogBarcodeType Type,
    bool CheckDigitValid)
{
    public string Display => Original;
}
