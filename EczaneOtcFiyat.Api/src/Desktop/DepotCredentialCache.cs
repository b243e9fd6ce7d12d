/*
 * Keeps the signed-in account's depot values on this computer for the next start, as the wizard
 * promises: the values are encrypted with AES-256-GCM under a fresh key for the account (its id is
 * bound in as associated data), and that key is protected with DPAPI for the current Windows user,
 * so only this user on this computer can open the file. Like KayitliGirisDeposu, a file that cannot
 * be read or opened counts as empty and a failed write is swallowed; where DPAPI does not exist
 * (not Windows) nothing is written and nothing is read.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EczaneOtcFiyat.Api.Configuration;

namespace EczaneOtcFiyat.Api.Desktop;

/// <summary>Hesabın depo bilgileri için yerel, şifreli önbellek.</summary>
public interface IDepotCredentialCache
{
    (Guid? AccountId, DepotCredentialSnapshot Snapshot) Load();

    void Save(Guid accountId, DepotCredentialSnapshot snapshot);

    void Delete();
}

public sealed class DepotCredentialCache : IDepotCredentialCache
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EczaneOtcFiyat.DepoOnbellek.v1");

    private readonly string _path;
    private readonly object _kilit = new();

    public DepotCredentialCache(string? path = null)
    {
        _path = path ?? Path.Combine(DesktopAppBootstrap.GetAppDataDirectory(), "depo-onbellek.bin");
    }

    public (Guid? AccountId, DepotCredentialSnapshot Snapshot) Load()
    {
        lock (_kilit)
        {
            try
            {
                if (OperatingSystem.IsWindows() && File.Exists(_path)
                    && JsonSerializer.Deserialize<Dosya>(File.ReadAllBytes(_path)) is { } dosya)
                {
                    var anahtar = ProtectedData.Unprotect(dosya.Anahtar, Entropy, DataProtectionScope.CurrentUser);
                    var acik = new byte[dosya.Veri.Length];
                    using (var aes = new AesGcm(anahtar, dosya.Etiket.Length))
                    {
                        aes.Decrypt(dosya.Nonce, dosya.Veri, dosya.Etiket, acik, dosya.AccountId.ToByteArray());
                    }
                    var items = JsonSerializer.Deserialize<Dictionary<string, DepotCredentialValue>>(acik) ?? new();
                    return (dosya.AccountId, new DepotCredentialSnapshot(items));
                }
            }
            catch
            {
                // bozuk/çözülemeyen önbellek boş kabul edilir.
            }
            return (null, DepotCredentialSnapshot.Empty);
        }
    }

    public void Save(Guid accountId, DepotCredentialSnapshot snapshot)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        lock (_kilit)
        {
            try
            {
                var anahtar = RandomNumberGenerator.GetBytes(32);
                var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
                var acik = JsonSerializer.SerializeToUtf8Bytes(snapshot.Items);
                var veri = new byte[acik.Length];
                var etiket = new byte[AesGcm.TagByteSizes.MaxSize];
                using (var aes = new AesGcm(anahtar, etiket.Length))
                {
                    aes.Encrypt(nonce, acik, veri, etiket, accountId.ToByteArray());
                }
                var dosya = new Dosya(accountId, ProtectedData.Protect(anahtar, Entropy, DataProtectionScope.CurrentUser), nonce, etiket, veri);
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // Geçici dosyaya yazılıp taşınır; yarıda kalan yazım eski dosyayı bozmaz.
                File.WriteAllBytes(_path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(dosya));
                File.Move(_path + ".tmp", _path, overwrite: true);
            }
            catch
            {
                // diske yazılamazsa değerler sonraki eşitlemede yeniden gelir.
            }
        }
    }

    public void Delete()
    {
        lock (_kilit)
        {
            try
            {
                File.Delete(_path);
            }
            catch
            {
                // silinemeyen önbellek başka hesapta açılışta atılır (hesap kimliği tutmaz).
            }
        }
    }

    private sealed record Dosya(Guid AccountId, byte[] Anahtar, byte[] Nonce, byte[] Etiket, byte[] Veri);
}
