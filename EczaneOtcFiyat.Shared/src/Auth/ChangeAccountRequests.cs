/*
 * Request bodies for changing an account's email or phone number, and one response for both that
 * carries success with an optional message or error.
 */
namespace EczaneOtcFiyat.Shared.Auth;

public sealed class ChangeEmailRequest
{
    public string NewEmail { get; set; } = string.Empty;
}

public sealed class ChangePhoneRequest
{
    public string NewPhone { get; set; } = string.Empty;
}

public sealed class AccountChangeResponse
{
    public bool Success { get; init; }

    public string? Message { get; init; }

    public string? Error { get; init; }
}
