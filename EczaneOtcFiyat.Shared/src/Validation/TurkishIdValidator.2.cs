namespace EczaneOtcFiyat.Shared.Validation;

public static partial class TurkishIdValidator;
