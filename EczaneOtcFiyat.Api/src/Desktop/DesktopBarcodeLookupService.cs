/*
 * Opens a web search for a product's barcode when the catalogue has none: a Google search for the
 * product's name and the word "barkod" in the system's default browser (on the pharmacy's Windows
 * computer, where the browser extension shows the barcode candidates on the results page). The
 * browser is opened only on Windows, guarded as the other Windows-only calls are; elsewhere the
 * answer says so and gives the address. The answer's message is shown on the home screen.
 */
using System.Diagnostics;

namespace EczaneOtcFiyat.Api.Desktop;

public sealed record BarkodAramaSonucu(bool Basladi, string? Mesaj);

/// <summary>Barkodu bilinmeyen ürün için web'de barkod araması açar.</summary>
public interface IDesktopBarcodeLookupService
{
    /// <param name="sorgu">Aranacak metin (marka, ad, ambalaj).</param>
    /// <param name="urunAdi">Mesajda anılan ürün adı.</param>
    /// <param name="variantId">Katalogdaki varyant; eklentinin bulduğu barkod ona aittir.</param>
    Task<BarkodAramaSonucu> BaslatAsync(string sorgu, string urunAdi, Guid? variantId = null);
}

public sealed class DesktopBarcodeLookupService : IDesktopBarcodeLookupService
{
    public Task<BarkodAramaSonucu> BaslatAsync(string sorgu, string urunAdi, Guid? variantId = null)
    {
        var adres = "https://www.google.com/search?q=" + Uri.EscapeDataString(sorgu.Trim() + " barkod");
        if (!OperatingSystem.IsWindows())
            return Task.FromResult(new BarkodAramaSonucu(false,
                $"Tarayıcı yalnızca Windows'ta açılır. \"{urunAdi}\" için aramayı elle açın: {adres}"));

        try
        {
            Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true })?.Dispose();
            return Task.FromResult(new BarkodAramaSonucu(true,
                $"\"{urunAdi}\" için Google araması açıldı. Sonuç sayfasındaki barkod adaylarından doğrusunu seçin."));
        }
        catch (Exception ex)
        {
            return Task.FromResult(new BarkodAramaSonucu(false, "Tarayıcı açılamadı: " + ex.Message));
        }
    }
}
