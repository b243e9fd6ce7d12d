/*
 * The channel between paired phones and this computer: a phone's scan command arrives as
 * MobileScanRequested, and the price updates for it go back through SendMobilePriceUpdateAsync.
 * AccountHubClient carries both over the account hub.
 */
using EczaneOtcFiyat.Shared.Mobile;

namespace EczaneOtcFiyat.Api.Desktop;

public interface IMobileBridgeTransport
{
    /// <summary>Bir telefondan fiyat tarama komutu geldi.</summary>
    event Action<MobilePriceScanCommandDto>? MobileScanRequested;

    /// <summary>Tarama komutunun fiyat güncellemesini telefona iletir.</summary>
    Task SendMobilePriceUpdateAsync(MobilePriceUpdateDto update, CancellationToken cancellationToken);
}
