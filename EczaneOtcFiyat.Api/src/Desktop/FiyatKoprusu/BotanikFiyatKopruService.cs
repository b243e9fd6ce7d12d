/*
 * Stand-in: the bridge to the Botanik pharmacy program, which the price scan asks for the product's
 * name and its label and public prices. The code does not show how the program is reached, so this
 * plain stand-in answers every barcode with "not found" (null); the scan then goes on without
 * Botanik's snapshot. On Windows the real bridge takes its place.
 */
namespace EczaneOtcFiyat.Api.Desktop.FiyatKoprusu;

/// <summary>Botanik'teki ürün: adı, etiket ve kamu fiyatı.</summary>
public sealed record BotanikUrunBilgisi(string? UrunAdi, decimal Etiket, decimal Kamu);

public sealed class BotanikFiyatKopruService
{
    /// <summary>Stand-in: always "not found".</summary>
    public Task<BotanikUrunBilgisi?> UrunBulAsync(string barkod, CancellationToken cancellationToken) =>
        Task.FromResult<BotanikUrunBilgisi?>(null);
}
