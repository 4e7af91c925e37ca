namespace VelvaNor.Common;

/// <summary>
/// A setup step and whether it is met.
///
/// <paramref name="PageTag"/> is the settings page that holds it; <paramref name="HelpKey"/>
/// is the handle the field's help uses.
/// </summary>
public sealed record SetupStep(
    string Id,
    string Title,
    bool Done,
    string PageTag,
    string Reason,
    string HelpKey);
