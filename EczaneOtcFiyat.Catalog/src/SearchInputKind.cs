namespace EczaneOtcFiyat.Catalog;

/// <summary>
/// What SearchIntent.Classify made of the typed text. Text and Barcode are the coordinator's names
/// for Name and Gs1Barcode.
/// </summary>
public enum SearchInputKind
{
    Empty,
    TooShort,
    Name,
    Gs1Barcode,
    Price,
    Text = Name,
    Barcode = Gs1Barcode
}

/// <summary>Whether a catalogue image may be shown.</summary>
public enum CatalogAssetLicenseStatus
{
    Permitted
}
