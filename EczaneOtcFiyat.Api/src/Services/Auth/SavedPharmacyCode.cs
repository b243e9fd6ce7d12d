namespace EczaneOtcFiyat.Api.Services.Auth;

/// <summary>
/// "Bu bilgisayar hangi ecza depocu kodlarını tanıyor" deposunun tek girdisi.
/// </summary>
public sealed record SavedPharmacyCode(string Code, string Name);
