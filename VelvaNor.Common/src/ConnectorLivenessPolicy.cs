namespace VelvaNor.Common;

/// <summary>What the app should do with the connector after a liveness reading.</summary>
public enum ConnectorLinkAction
{
    /// <summary>
    /// None means no action is needed after this reading.
    /// </summary>
    None,
    /// <summary>Ask for the connector to be restarted.</summary>
    Restart,
    /// <summary>Escalate: the connector has stayed unhealthy despite restarts.</summary>
    GiveUp,
}

/// <summary>Stable "link" signals derived from the GSPro↔connector reading.</summary>
public enum ConnectorLinkTransition
{
    /// <summary>
    /// None means this reading changed no link state.
    /// </summary>
    None,
    /// <summary>Traffic appeared for the first time — the link is confirmed.</summary>
    Linked,
    /// <summary>Traffic that flowed has stopped for long enough to count as lost.</summary>
    Unhealthy,
    /// <summary>Traffic flowed again after having gone missing.</summary>
    Recovered,
}
