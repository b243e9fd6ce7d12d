using EczaneOtcFiyat.Api.Services.Auth;
using EczaneOtcFiyat.Shared.Auth;

namespace EczaneOtcFiyat.Tests.TestSupport;

/// <summary>
/// Test double of the licence session: tests begin behind the licence check by handing the real
/// services a signed-in session through this class, which lives among the tests alone.
/// </summary>
public sealed class FakeLicenseAuth : ILicenseAuthService
{
    public PharmacySessionDto? Current { get; private set; }
    public bool IsAuthenticated => Current is not null;
    public bool IsLocked => Current is { CanUseApp: false };
    public int RefreshCount { get; private set; }
    public event Action? StateChanged;

    public Task RefreshSessionAsync()
    {
        RefreshCount++;
        return Task.CompletedTask;
    }

    public void SignIn(PharmacySessionDto session)
    {
        Current = session;
        StateChanged?.Invoke();
    }

    public void SignOut()
    {
        Current = null;
        StateChanged?.Invoke();
    }

    public static PharmacySessionDto Owner(string token = "token-1") => new()
    {
        AccountId = Guid.NewGuid(),
        AccessToken = token,
        Email = "eczane@ornek.test",
        Phone = "05550000000",
        PharmacyName = "Deneme Eczanesi",
        CanUseApp = true,
        IsOwner = true
    };
}
