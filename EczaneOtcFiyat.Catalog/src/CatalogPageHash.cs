/*
 * Hashes UTF-8 text to lowercase hex SHA-256, treating null as an empty string.
 */
using System.Security.Cryptography;
using System.Text;

namespace EczaneOtcFiyat.Catalog;

public static class CatalogPageHash
{
    public static string Sha256(string? content) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content ?? string.Empty))).ToLowerInvariant();
}
