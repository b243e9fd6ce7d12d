/*
 * The product's fixed facts that every part shares. The desktop's about page takes this assembly's
 * version when the program has no entry assembly of its own.
 */
namespace EczaneOtcFiyat.Shared;

/// <summary>Ürünün sabit bilgileri.</summary>
public static class UrunBilgisi
{
    /// <summary>Ürünün adı (uygulama veri klasörü de bu adı taşır).</summary>
    public const string Ad = "EczaneOtcFiyat";
}
