/*
 * A configuration source that carries the account's synced depot values into the "DepoAyarlari"
 * configuration the options read. DepotCredentialService calls Provider.Replace with each applied
 * snapshot; the provider swaps its data for the snapshot's values and raises its reload token, so
 * IOptionsMonitor<DepoAyarlari> recomputes and its OnChange subscribers (the depot services) fire.
 * A depot the snapshot does not hold falls back to the host's own settings.
 */
using Microsoft.Extensions.Configuration;

namespace EczaneOtcFiyat.Api.Configuration;

public sealed class DepotConfigurationSource : IConfigurationSource
{
    /// <summary>Tek sağlayıcı: kaynak birden çok kez derlense de aynı veriyi taşır.</summary>
    public DepotConfigurationProvider Provider { get; } = new();

    public IConfigurationProvider Build(IConfigurationBuilder builder) => Provider;
}

public sealed class DepotConfigurationProvider : ConfigurationProvider
{
    /// <summary>Anlık görüntünün değerlerini "DepoAyarlari:{Depo}:..." anahtarlarına yazar ve yeniden yüklemeyi bildirir.</summary>
    public void Replace(DepotCredentialSnapshot snapshot)
    {
        Data = DepotCredentialApplier.ConfigurationValues(snapshot)
            .ToDictionary(kv => "DepoAyarlari:" + kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        OnReload();
    }
}
