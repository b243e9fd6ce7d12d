/*
 * Turns a catalog snapshot into gzip-compressed JSON bytes and back, and gives a lowercase hex
 * SHA-256 of any byte array. Encode and Decode share the Json options, so property names and enums
 * only match when both sides use them.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using EczaneOtcFiyat.Shared.Catalog;

namespace EczaneOtcFiyat.Catalog;

public static class CatalogSnapshotCodec
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static byte[] Encode(CatalogSnapshotDto snapshot)
    {
        using var ms = new MemoryStream();
        // The gzip stream is disposed in this inner block before ToArray so its final block and
        // trailer reach ms. leaveOpen keeps ms usable after that.
        using (var gzip = new GZipStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
            JsonSerializer.Serialize(gzip, snapshot, Json);
        return ms.ToArray();
    }

    public static CatalogSnapshotDto Decode(byte[] gzipBytes)
    {
        using var ms = new MemoryStream(gzipBytes);
        using var gzip = new GZipStream(ms, CompressionMode.Decompress);
        return JsonSerializer.Deserialize<CatalogSnapshotDto>(gzip, Json)
            ?? throw new InvalidDataException("Katalog paketi okunamadı.");
    }

    public static string Sha256Hex(byte[] data) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();
}
