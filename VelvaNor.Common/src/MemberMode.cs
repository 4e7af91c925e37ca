namespace VelvaNor.Common;

/// <summary>
/// Policy for the booked-member flow: when a booked member may sign in, the time options they are
/// offered, their expiry warning, and the phone display formatting. Pure; the host owns the
/// actual dialogs and enforcement.
/// </summary>
public static partial class MemberSessionPolicy
{
    /// <summary>True when sign-in may proceed for this phone number.</summary>
    public static bool MaySignIn(bool isMember, bool requireMemberFlag)
        => isMember || !requireMemberFlag;
}
