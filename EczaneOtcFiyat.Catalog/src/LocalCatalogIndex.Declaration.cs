namespace EczaneOtcFiyat.Catalog;

public sealed partial class LocalCatalogIndex;
