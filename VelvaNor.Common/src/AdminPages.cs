namespace VelvaNor.Common;

/// <summary>
/// One entry in the admin sidebar.
///
/// Group is the heading the page sits under in the left-hand menu rather
/// than in one long, unbroken list, so finding a setting means choosing a
/// topic instead of scrolling past twenty unrelated pages. An empty group
/// is ungrouped and sits above the headed ones (the Dashboard).
///
/// ReservationOnly hides a page whenever SubscriptionMode is off; it never
/// implies the other direction, so a pay-as-you-go site can still add a
/// booking system later without this method getting in the way.
///
/// PinModeOnly is the inverse: it hides a page only when
/// SubscriptionMode is ON. The first (and only) use is the per-button
/// catalogue — under a subscription the venue's direction is "contact us",
/// which overrides any per-button choice at runtime, so per-button
/// settings would be inert configuration that the venue can never see
/// take effect.
/// </summary>
public sealed record AdminPage(
    string Tag,
    string Header,
    string Group,
    bool ReservationOnly = false,
    bool PinModeOnly = false);

/// <summary>
/// The page catalogue and pure navigation rules, kept apart from the main
/// window so the navigation behaviour can be tested without owning a
/// window.
/// </summary>
public static class AdminPages
{
    /// <summary>Shown after a subscription-only page is locked again.</summary>
    public const string FallbackTag = "Dashboard";

    /// <summary>The label a page with no GroupName gets — and what Groups
    /// calls it — so the menu build and the filter cannot disagree on
    /// what counts as ungrouped.</summary>
    public const string NoGroup = "";

    // The headings, in menu order — the first is the Bookings cluster,
    // which the subscription-mode lock hides as a unit. Named rather than
    // repeated as literals, so a heading the sidebar can show is the same
    // string the lock keys off.
    public const string Bookings = "Bookings";
    /// <summary>
    /// Each heading must equal, character for character, the Group string its pages carry in All,
    /// where those are written as literals. Renaming one here without those leaves its pages under
    /// no listed heading.
    /// </summary>
    public const string Simulator = "Simulator";
    public const string LockScreen = "Lock screen";
    /// <summary>
    /// Inside this class the simple name System binds to this string constant before the System
    /// namespace, so a namespace reference written here needs global::System.
    /// </summary>
    public const string System = "System";

    /// <summary>
    /// The sidebar headings, in menu order, and no others. Every non-empty
    /// group in the catalogue is one of these.
    /// </summary>
    public static IReadOnlyList<string> Groups { get; } = new[]
    {
        Bookings,
        Simulator,
        LockScreen,
        System,
    };

    /// <summary>The catalogue, in menu order within each group.</summary>
    public static IReadOnlyList<AdminPage> All { get; } = new[]
    {
        // Ungrouped — the operational dashboards sit above the headed groups.
        new AdminPage("Dashboard",   "Home",                     NoGroup),
        new AdminPage("Calendar",    "Google Calendar",          "Bookings", ReservationOnly: true),
        new AdminPage("Customers",   "Customers & members",      "Bookings", ReservationOnly: true),

        new AdminPage("Launch",      "Session start & end",      "Simulator"),
        new AdminPage("KioskMode",   "Kiosk lockdown",           "Simulator"),

        new AdminPage("Branding",    "Appearance",               "Lock screen"),
        new AdminPage("ScreenText",  "Words on screen",          "Lock screen"),
        new AdminPage("Video",       "Intro video",              "Lock screen"),
        new AdminPage("Support",     "Help button",              "Lock screen"),
        new AdminPage("Buttons",     "Menu buttons",             "Lock screen", PinModeOnly: true),

        new AdminPage("Security",    "Passwords & PIN",          "System"),
        new AdminPage("Backup",      "Backup & copy settings",   "System"),
        new AdminPage("Licence",     "Licence & updates",        "System"),
    };

    /// <summary>
    /// The page a tag names, or null when there is none — an unknown tag
    /// must answer "not one of mine" rather than throw.
    /// </summary>
    public static AdminPage Find(string? tag) =>
        string.IsNullOrEmpty(tag) ? null
        : All.FirstOrDefault(p => p.Tag == tag);

    /// <summary>The heading a tag displays under. An unknown tag reads as
    /// Home rather than blank — the same call the window makes when it
    /// falls back to the Dashboard.</summary>
    public static string HeaderFor(string? tag) =>
        (Find(tag) ?? All[0]).Header;

    /// <summary>
    /// The tag under a heading, or null for one that is not in the
    /// catalogue — which lets the menu walk skip an item it has never
    /// heard of instead of navigating somewhere undefined.
    /// </summary>
    public static string TagForHeader(string? header) =>
        All.FirstOrDefault(p => p.Header == header)?.Tag;

    /// <summary>Whether a page should be shown (and reachable) right now.</summary>
    public static bool IsVisible(string? tag, bool reservationMode) =>
        Find(tag) is AdminPage page
        && !(page.ReservationOnly && !reservationMode)
        && !(page.PinModeOnly && reservationMode);

    /// <summary>
    /// The page that should actually be shown: the requested tag while it
    /// is visible, the Dashboard once it isn't. Turning subscription mode
    /// on while a locked page is open used to leave that page showing with
    /// nothing in the menu selected, until the next navigation; callers
    /// route every transition through here, so that cannot happen again.
    /// </summary>
    public static string Resolve(string? tag, bool reservationMode) =>
        IsVisible(tag, reservationMode) ? tag! : FallbackTag;
}
