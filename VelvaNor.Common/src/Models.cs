/*
 * Shared enums and records; WatchdogPolicy.Evaluate reads ComponentObservation values and answers
 * with a WatchdogAction.
 */
namespace VelvaNor.Common;

public enum LicenseStatus { Valid, Missing, Malformed, BadSignature, WrongMachine, Expired }

public enum Severity { Info, Warn, Error }

public enum MemberWarningStage { None, First, Final }

public enum StandbyDecision
{
    Wait,
    Release,
    NeedsAssistance
}

internal interface IConfigEncryptionMarker
{
    bool IsSet(string configPath);
    void Set(string configPath);
}

/// <summary>
/// Each member is a distinct bit, so combinations are sums: Control|Shift is 3, and None means no
/// bits are set.
/// </summary>
[Flags]
internal enum Keys
{
    None = 0,
    Control = 1,
    Shift = 2,
    Alt = 4,
}

// ---------------------------------------------------------------------------
//  Session watchdog observations and decisions
// ---------------------------------------------------------------------------
public sealed record ComponentObservation(
    string Name,
    bool Running,
    bool? Responding = null,
    int? LastExitCode = null);

public enum WatchdogAction
{
    None,
    /// <summary>
    /// WatchdogPolicy returns this for a first failure. A repeat within its window escalates to
    /// RestartAll, and a spent attempt budget yields GiveUp.
    /// </summary>
    RestartComponent,
    /// <summary>Kill and relaunch every configured program.</summary>
    RestartAll,
    GiveUp,
}
