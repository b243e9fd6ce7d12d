/*
 * The save side of DepotCredentialService as the settings service uses it, and the exception whose
 * message a save failure shows to the user.
 */
using EczaneOtcFiyat.Api.Configuration;

namespace EczaneOtcFiyat.Api.Desktop;

/// <summary>Depo bilgilerini hesaba kaydetme kapısı.</summary>
public interface IDepotCredentialGateway
{
    /// <summary>Taslağı hesaba kaydeder; sunucu desteklemiyorsa veya yetki yoksa false.</summary>
    Task<bool> TrySaveAsync(IReadOnlyDictionary<string, DepotCredentialValue> desired, CancellationToken cancellationToken = default);
}

/// <summary>Kullanıcıya gösterilecek iletiyle depo bilgisi kaydetme hatası.</summary>
public sealed class DepotCredentialException(string message) : Exception(message);
