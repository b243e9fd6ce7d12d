namespace EczaneOtcFiyat.Shared.Auth;

/// <summary>
/// The account's contact details as the central server holds them; a field the server does not
/// know stays null.
/// </summary>
public sealed class AccountProfileDto
{
    public string? Email { get; init; }

    public string? Phone { get; init; }
}
