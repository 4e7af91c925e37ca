namespace VelvaNor.Common;

/// <summary>
/// One entry on the customer support menu: the label the customer reads and
/// the <see cref="SupportActionCatalog"/> action it runs.
/// </summary>
public class SupportMenuItem
{
    /// <summary>What the customer reads on the menu. An entry without one is not offered.</summary>
    public string Label { get; set; } = "";

    /// <summary>
    /// A <see cref="SupportActionCatalog"/> action name: <c>RestartConnector</c>,
    /// <c>RestartGsPro</c>, <c>RestartUneekorView</c>, <c>RestartAll</c> or
    /// <c>ShowHelp</c>.
    /// </summary>
    public string Action { get; set; } = "";

    /// <summary>
    /// Optional question for this entry before it acts; see
    /// <see cref="SupportActionCatalog.DefaultConfirm"/> for the built-in wording.
    /// </summary>
    public string ConfirmText { get; set; } = "";

    /// <summary>
    /// Every property defaults to "", never null, so a new entry fails Validate on its blank label
    /// until one is set.
    /// </summary>
    public SupportMenuItem() { }
}
