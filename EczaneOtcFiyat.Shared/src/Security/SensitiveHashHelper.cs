namespace EczaneOtcFiyat.Shared.Security;

/// <summary>
/// Opak referans üretimi (SHA-256, büyük harf hex).
/// Yalnız `System.Security.Cryptography` kullanır; bağımlılık eklemez.
/// </summary>
public static class SensitiveHashHelper
{
    /// <summary>
    /// Verilen hassas metnin (baştaki/sondaki boşluklar kırpılarak) opak SHA-256 özetini
    /// büyük harf hex olarak döndürür. Ham değer asla geri döndürülmez.
    /// </summary>
    public static string Hash(string value) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(value.Trim())));
}
