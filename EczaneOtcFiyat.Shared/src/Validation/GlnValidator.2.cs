namespace EczaneOtcFiyat.Shared.Validation;

public static partial class GlnValidator;
