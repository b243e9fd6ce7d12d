namespace EczaneOtcFiyat.Shared.AppUpdate;

/// <summary>None (0) is the idle state that hides the update indicator.</summary>
public enum AppUpdatePhase
{
    None
}
