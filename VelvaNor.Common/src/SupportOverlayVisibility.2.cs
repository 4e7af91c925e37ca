namespace VelvaNor.Common;

/// <summary>
/// Decides whether the support overlay's button is shown.
/// </summary>
public static class SupportOverlayVisibility
{
    /// <param name="config">Settings; the master switch may hide support entirely.</param>
    /// <param name="sessionActive">Whether this bay has an active session.</param>
    /// <param name="lockScreenVisible">The lock screen covers the whole screen.</param>
    /// <param name="videoPlaying">A video is playing.</param>
    public static bool ShouldShow(AppConfig config, bool sessionActive,
                                  bool lockScreenVisible, bool videoPlaying)
    {
        // Any one of these conditions hides the button. The master switch is checked first, so a
        // disabled bay never builds the menu.
        if (!config.SupportButtonEnabled) return false;
        if (!sessionActive) return false;
        if (lockScreenVisible) return false;
        if (videoPlaying) return false;
        // An empty stored menu still yields the help-only entry.
        return SupportActionCatalog.EffectiveItems(config).Count > 0;
    }
}
