namespace VelvaNor.Common;

/// <summary>
/// One entry in the Settings hub. Everything that HAS to agree across components
/// lives here: the page list, which group each page belongs to, and the
/// mode filters. The kiosk's remote-navigation command (Nav:&lt;page&gt;) resolves
/// a page tag through the same table, so the two can never drift apart.
/// </summary>
public sealed record AdminPage(
    string Tag,
    string Header,
    string Group,
    bool ReservationOnly = false,
    bool PinModeOnly = false);

public static class AdminPages
{
    /// <summary>Landed on when the requested page isn't visible in this mode.</summary>
    public const string FallbackTag = "Dashboard";

    /// <summary>
    /// These strings are both the expander titles and the Group values, so a page whose Group is
    /// not in Groups matches no expander.
    /// </summary>
    public const string Overview           = "Overview";
    public const string Bookings           = "Bookings";
    public const string Simulator          = "Simulator";
    public const string CustomerExperience = "Customer Experience";
    public const string LookAndSecurity    = "Look & Security";

    /// <summary>Expander order in Settings.</summary>
    public static IReadOnlyList<string> Groups { get; } = new[]
    {
        Overview, Bookings, Simulator, CustomerExperience, LookAndSecurity
    };

    /// <summary>
    /// Tags must stay unique because Find takes the first match, and headers too for TagForHeader.
    /// All[0] is the HeaderFor default. The FallbackTag page has neither flag, so Resolve's
    /// fallback is visible in both modes.
    /// </summary>
    public static IReadOnlyList<AdminPage> All { get; } = new[]
    {
        new AdminPage(FallbackTag,   "Dashboard",              Overview),
        new AdminPage("Calendar",    "Google Calendar",        Bookings, ReservationOnly: true),
        new AdminPage("Customers",   "Customers",              Bookings, ReservationOnly: true),
        new AdminPage("Members",     "Member Sign-In",         Bookings, ReservationOnly: true),
        new AdminPage("Launch",      "Launch & Uneekor",       Simulator),
        new AdminPage("KioskMode",   "Kiosk Mode",             Simulator),
        new AdminPage("ScreenText",  "Lock Screen Text",       CustomerExperience),
        new AdminPage("Video",       "Intro Video & Instructions", CustomerExperience),
        new AdminPage("Support",     "In-Session Help",        CustomerExperience),
        new AdminPage("Buttons",     "Menu Buttons",           CustomerExperience, PinModeOnly: true),
        new AdminPage("Branding",    "Branding & Colours",     LookAndSecurity),
        new AdminPage("Security",    "Security",               LookAndSecurity),
        new AdminPage("Backup",      "Backup",                 LookAndSecurity)
    };

    /// <summary>
    /// Null or empty gives null. The match is exact and case-sensitive, so "dashboard" is not
    /// found.
    /// </summary>
    public static AdminPage? Find(string? tag)
        => string.IsNullOrEmpty(tag) ? null : All.FirstOrDefault(p => p.Tag == tag);

    /// <summary>
    /// An unknown tag yields the first page's header.
    /// </summary>
    public static string HeaderFor(string? tag) => (Find(tag) ?? All[0]).Header;

    public static string? TagForHeader(string? header)
        => All.FirstOrDefault(p => p.Header == header)?.Tag;

    /// <summary>True if the tag names a real page that's shown in this mode.</summary>
    public static bool IsVisible(string? tag, bool reservationMode)
    {
        var page = Find(tag);
        if (page is null) return false;
        // A page with both flags set would never be visible in either mode.
        if (page.ReservationOnly && !reservationMode) return false;
        if (page.PinModeOnly && reservationMode) return false;
        return true;
    }

    /// <summary>Tag to actually show: itself if visible in this mode, else the
    /// dashboard.</summary>
    public static string Resolve(string? tag, bool reservationMode)
        => IsVisible(tag, reservationMode) ? tag! : FallbackTag;
}
