/*
 * Screens a location number by shape only: null, blank or not 13 characters fails at once, and the
 * rest pass only if every character is a digit.
 */
namespace EczaneOtcFiyat.Shared.Validation;

/// <summary>
/// GS1 Global Location Number (GLN) doğrulaması.
/// GLN 13 haneli rakam dizisidir (örn. 8680000000023).
/// Değer dışarıya asla `throw` etmez: geçersiz girdiler için `false` döner.
/// </summary>
public static class GlnValidator
{
    /// <summary>
    /// Verilen değerin 13 haneli ve yalnızca rakamlardan oluştuğunu kontrol eder.
    /// </summary>
    public static bool IsValid(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length != 13)
        {
            return false;
        }

        return value.All(char.IsAsciiDigit);
    }
}
