using System.Linq;

namespace EczaneOtcFiyat.Shared.Validation;

// GLN (GS1) için istemci tarafı biçim kontrolü. Biçim: 13 hane.
public static class GlnValidator
{
    /// <summary>
    /// Checks only that there are 13 digits; no GS1 check digit is computed, so a mistyped number
    /// of the right length still passes.
    /// </summary>
    public static bool IsValid(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length != 13)
        {
            return false;
        }

        return value.All(char.IsDigit);
    }
}
