namespace VelvaNor.Common;

/// <summary>How staff are allowed to sign in, by shared admin password or by staff PIN.</summary>
public enum AuthChannel
{
    /// <summary>
    /// Values are explicit, so reordering members does not change them.
    /// </summary>
    AdminPassword = 0,
    Pin = 1,
}

public enum HelpModes
{
    Both,
    Reservation,
    Pin
}
