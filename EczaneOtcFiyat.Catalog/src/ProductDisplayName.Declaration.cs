namespace EczaneOtcFiyat.Catalog;

public static partial class ProductDisplayName;
