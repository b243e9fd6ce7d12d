namespace EczaneOtcFiyat.Shared.Auth;

/// <summary>
/// One depot's sign-in values held on the licence account, keyed by the depot's source name
/// (BekDepo, Ecza1, ...); LinkCode is the pharmacy code that Alliance and Nevzat also ask for.
/// </summary>
public sealed class DepotCredentialDto
{
    public string DepotKey { get; init; } = string.Empty;

    public string? Username { get; init; }

    public string? Password { get; init; }

    public string? LinkCode { get; init; }
}

/// <summary>
/// POST api/account/depots body: only the changed keys; Upserts are written, Deletes removed.
/// </summary>
public sealed class DepotCredentialSaveRequest
{
    public List<DepotCredentialDto> Upserts { get; set; } = new();

    public List<string> Deletes { get; set; } = new();
}

/// <summary>
/// POST api/account/depots answer: the account's depot list after the save, or Error when the
/// server refused it.
/// </summary>
public sealed class DepotCredentialResult
{
    public List<DepotCredentialDto> Items { get; set; } = new();

    public bool DualFeatureUnlocked { get; set; }

    public string? Error { get; set; }
}

/// <summary>GET api/account/depots answer: the account's depot list.</summary>
public sealed class DepotCredentialListDto
{
    public List<DepotCredentialDto> Items { get; set; } = new();

    public bool DualFeatureUnlocked { get; set; }
}
