/*
 * Describes app-update progress for display. IsVisible is computed from Phase, so only the None
 * phase hides it.
 */
namespace EczaneOtcFiyat.Shared.AppUpdate;

public sealed class AppUpdateProgress
{
    public AppUpdatePhase Phase { get; init; }

    public int Percent { get; init; }

    public bool IsVisible => Phase != AppUpdatePhase.None;

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Shared idle value with phase None, so IsVisible is false for it.
    /// </summary>
    public static AppUpdateProgress Idle { get; } = new()
    {
        Phase = AppUpdatePhase.None,
        Percent = 0,
        Message = string.Empty
    };
}
