/*
 * Derives a fingerprint component from the MAC address of the first usable IPv4 default gateway,
 * hashed with SHA-256, and returns null rather than throwing when that address cannot be obtained.
 * GetHash serves a cached value for ten minutes under a lock and otherwise calls ComputeHashCore.
 * ComputeHashCore finds the gateway through FindDefaultIpv4Gateway and resolves its MAC with the
 * Windows SendARP call.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace EczaneOtcFiyat.Api.Services.Auth;

/// <summary>
/// Ortam parmak izi için imza bileşeni: varsayılan ağ geçidinin (modemin/router'ın) MAC adresi.
///
/// Bilerek GEVŞEK kalan bir imza: bileşen yoksa ya da herhangi bir adımı patlarsa sağlayıcı sessizce NULL döner (istisna
/// fırlatmaz).
/// </summary>
public sealed class GatewayMacHashProvider
{
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(10);

    private readonly object _gate = new();
    /// <summary>
    /// A null result is stored too, but the cache check requires a non-null hash, so a null is
    /// recomputed on every call.
    /// </summary>
    private string? _cachedHash;
    private DateTimeOffset _cachedAt;

    /// <summary>
    /// SHA-256 hex (büyük harf, <c>Convert.ToHexString</c>). Varsayılan ağ geçidinin IPv4 adresi <see cref="SendARP"/> ile
    /// MAC'e çevrilir ("gw:" öneki); uygun bir ağ geçidi yoksa ya da MAC çözülemezse NULL.
    /// Sonuç 10 dakika önbellekte tutulur.
    /// </summary>
    public string? GetHash()
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            if (_cachedHash is not null && now - _cachedAt < CacheLifetime)
            {
                return _cachedHash;
            }
        }

        // The computation runs outside the lock so a slow ARP lookup does not block other callers;
        // two callers can both compute at once, and the later write wins.
        var hash = ComputeHashCore();
        lock (_gate)
        {
            _cachedHash = hash;
            _cachedAt = now;
        }

        return hash;
    }

    private static string? ComputeHashCore()
    {
        // SendARP lives in a Windows library, so other platforms return null before any P/Invoke
        // is attempted.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            var gateway = FindDefaultIpv4Gateway();
            if (gateway is null)
            {
                return null;
            }

            // GetAddressBytes returns bytes in network order, and BitConverter packs them
            // unchanged into the int that SendARP takes as its address.
            var gatewayAddress = BitConverter.ToInt32(gateway.GetAddressBytes(), 0);
            var macAddress = new byte[6];
            var macAddressLength = macAddress.Length;
            // A source address of 0 lets Windows choose the interface; the length is passed in as
            // the buffer size and comes back as the number of bytes written.
            var result = SendARP(gatewayAddress, 0, macAddress, ref macAddressLength);
            if (result != 0 || macAddressLength != macAddress.Length)
            {
                return null;
            }

            // An all-zero MAC is treated as unresolved rather than hashed.
            if (macAddress.All(static b => b == 0))
            {
                return null;
            }

            var mac = "gw:" + Convert.ToHexString(macAddress);
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(mac)));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Varsayılan ağ geçidinin IPv4 adresini bulur. Çalışmayan, Loopback/Tunnel adaptörler ile loopback ve 0.0.0.0 ağ
    /// geçitleri atlanır; ilk uygun adaptördeki ilk IPv4 ağ geçidi döner.
    /// </summary>
    private static IPAddress? FindDefaultIpv4Gateway()
    {
        foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (iface.OperationalStatus != OperationalStatus.Up ||
                iface.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            foreach (var gateway in iface.GetIPProperties().GatewayAddresses)
            {
                if (gateway.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
                    IPAddress.IsLoopback(gateway.Address) ||
                    gateway.Address.Equals(IPAddress.Any))
                {
                    continue;
                }

                // The first match wins, so the result depends on the order in which
                // GetAllNetworkInterfaces lists the adapters.
                return gateway.Address;
            }
        }

        return null;
    }

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int SendARP(int destIp, int srcIp, byte[] macAddr, ref int physicalAddrLen);
}
