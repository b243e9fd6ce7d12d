/*
 * A depot or marketplace price source as the orchestration and the credential service see it:
 * which source it is, whether its sign-in is set, a session reset, and the price of one barcode
 * (null when not found; a DepoGeciciHataException when the source fails).
 */
using EczaneOtcFiyat.Api.Models;

namespace EczaneOtcFiyat.Api.Services.Common;

public interface IDepoFiyatService
{
    FiyatKaynak Kaynak { get; }

    bool HasConfiguredCredentials();

    void ResetSession();

    Task<UrunFiyatModel?> GetFiyatAsync(string barkod, CancellationToken cancellationToken = default);
}
