namespace EczaneOtcFiyat.Shared.Accounts;

/// <summary>
/// Form data for requesting a change to one account field, shown under the pharmacy's name.
/// </summary>
public sealed partial class AccountChangeFormDto
{
    /// <summary>GLN, TC Kimlik No veya e-posta adresi.</summary>
    public AccountChangeType ChangeType { get; init; }

    /// <summary>GLN Değiştir / TC Kimlik No Değiştir / E-posta Adresi Değiştir gibi başlık.</summary>
    public string ChangeTitle { get; init; } = string.Empty;

    public string FieldLabel { get; init; } = string.Empty;

    public string PharmacyName { get; init; } = string.Empty;
}
