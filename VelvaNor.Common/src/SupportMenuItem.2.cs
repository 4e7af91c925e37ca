namespace VelvaNor.Common;

/// <summary>One configured entry of the support overlay's menu.</summary>
public class SupportMenuItem
{
    public string Label { get; set; } = "";

    /// <summary>
    /// Stored as entered. The catalog matches it case-insensitively.
    /// </summary>
    public string Action { get; set; } = "";

    public string ConfirmText { get; set; } = "";
}
