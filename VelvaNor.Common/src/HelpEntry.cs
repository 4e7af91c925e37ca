namespace VelvaNor.Common;

/// <summary>
/// One help topic. The single unit of the in-app help search, as-you-type
/// validation and tooltips — and, paired with <c>docs/&lt;Key&gt;.md</c>,
/// the single unit of the web help page.
///
/// The record is pure data: the app maps a query to a <i>sequence</i> of keys
/// (first hit shown in a tooltip, the whole sequence browsable) and resolves
/// each key against the <see cref="HelpRegistry"/>. No logic lives here.
/// </summary>
/// <remarks>
/// Authoring convention: cross-link another topic with the token
/// <c>{see:Key.Name}</c> inside any text field. The in-app panel turns these
/// into jump links and the web page into anchors; <see cref="HelpRegistry"/>
/// treats them as topic links (the same rule applies to <c>[label](Key.Name)</c>
/// links in the markdown body).
/// </remarks>
public sealed record HelpEntry(
    /// <summary>
    /// Dotted key — simultaneously the css-selector.txt / --guide tag, the
    /// docs/&lt;Key&gt;.md filename, and the config schema key (for
    /// <see cref="HelpKinds.Config"/> entries).
    /// </summary>
    string Key,
    /// <summary>
    /// The --guide page tag scoping this entry's screen scan. Usually
    /// equal to Key; null for non-page topics (SMTP, message templates,
    /// booking-number syntax, text-block syntax).
    /// </summary>
    string? PageTag,
    /// <summary>Short display title (panel heading, tooltip title).</summary>
    string Title,
    /// <summary>
    /// One-line tooltip text, no terminal punctuation (the tooltip host adds
    /// the period). Mirrored from ConfigHelp for config entries; carries the
    /// former in-code tooltips for the legacy commands/page topics. Must stay
    /// a single line — it is serialised into a semicolon-separated config
    /// field and tooltips cannot render line breaks.
    /// </summary>
    string Short,
    /// <summary>
    /// Multi-line markdown help text (intentional line breaks preserved),
    /// carrying {see:Key.Name} links. Mirrors ConfigHelp.CanonicalLines for
    /// config entries. The body of docs/Key.md must match it exactly.
    /// </summary>
    string Body,
    /// <summary>Indented example shown as its own multi-line block; may be null.</summary>
    string? Example,
    /// <summary>
    /// Path of the web page below the docs root (no leading slash).
    /// </summary>
    string DocsSlug,
    /// <summary>Mode scope; see <see cref="HelpModes"/>.</summary>
    HelpModes Modes,
    /// <summary>
    /// Extra as-you-type match terms beyond Title/Short/Body/Key —
    /// synonyms, paraphrases of how a user would ask ("time slots",
    /// "how many people", "which colours").
    /// </summary>
    IReadOnlyList<string> SearchTerms,
    /// <summary>
    /// Config keys this screen's settings control (page entries only, for
    /// the "Settings on this screen" block; empty elsewhere). Carried here
    /// rather than resolved by convention so the screen→settings link is
    /// explicit and registry-validated.
    /// </summary>
    IReadOnlyList<string> ConfigKeys)
{
    /// <summary>Whether the entry applies in the given guard mode.</summary>
    public bool AppliesIn(bool reservationMode) =>
        Modes switch
        {
            HelpModes.Reservation => reservationMode,
            HelpModes.Pin => !reservationMode,
            _ => true
        };

    /// <summary>Live documentation URL for this topic.</summary>
    public string DocsUrl => "https://product-help.example/docs/" + DocsSlug;
}
