namespace VelvaNor.Common;

/// <summary>
/// Whether the Support button should be visible. Pure, like
/// <see cref="StandbyPolicy"/>, so the rule is testable without the kiosk's
/// processes or windows.
///
/// Support appears only while a session is genuinely in progress, never over
/// the lock screen, and never over a video. A customer who has not sat down yet
/// has nothing to be stuck with.
/// </summary>
public static class SupportOverlayVisibility
{
    /// <summary>
    /// EffectiveItems always returns at least the catch-all entry, so the last term never hides the
    /// button on its own.
    /// </summary>
    public static bool ShouldShow(
        AppConfig config, bool sessionActive, bool lockScreenVisible, bool videoPlaying)
        // A bay with nothing configured still gets the built-in catch-all entry,
        // so the button does not silently disappear there.
        => config.SupportButtonEnabled
           && sessionActive
           && !lockScreenVisible
           && !videoPlaying
           && SupportActionCatalog.EffectiveItems(config).Count > 0;
}
