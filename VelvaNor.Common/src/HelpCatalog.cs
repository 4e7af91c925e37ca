/*
 * Holds one fixed, ordered catalogue of help topics for the admin screens and answers every lookup
 * from it. During type initialisation, Build makes each entry through E and the resulting list
 * becomes All. ByKey is then filled from All, so the order of the static declarations matters. Get
 * and Find resolve a key through ByKey, while ForPage and ForConfigKey scan All in catalogue
 * order. Search drops entries through HelpEntry.AppliesIn and AdminPages.IsVisible, scores each
 * query word with WordScore, adds a bonus when all words name the page's section, and sorts by
 * score, then by catalogue position.
 */
namespace VelvaNor.Common;

/// <summary>The single list of help topics, with lookup by key, page or setting and a ranked search.</summary>
public static class HelpCatalog
{
    /// <summary>
    /// Because this is a const, the value 110 is copied into any calling code when that code
    /// compiles, so changing it only takes effect in callers that are rebuilt.
    /// </summary>
    public const int MaxShortLength = 110;

    /// <summary>
    /// This must stay above All. Build runs while All initialises, and E substitutes None for
    /// missing terms and config keys. Declared later, None would still be null at that point, and
    /// those entries would get null arrays instead of empty ones.
    /// </summary>
    static readonly string[] None = Array.Empty<string>();

    /// <summary>Every help topic, in the order they should appear on the Help page.</summary>
    public static IReadOnlyList<HelpEntry> All { get; } = Build();

    /// <summary>
    /// Static fields initialise in the order they are written, so All must stay above ByKey. If
    /// ByKey moved above it, ToDictionary would run on a null All and the type would fail to load.
    /// ToDictionary also throws on a duplicate key, so two entries sharing a key make the whole
    /// class fail on first use, not just that lookup.
    /// </summary>
    static readonly Dictionary<string, HelpEntry> ByKey =
        All.ToDictionary(e => e.Key, StringComparer.Ordinal);

    /// <summary>
    /// Use this for keys that must exist: an unknown key throws KeyNotFoundException. A null key
    /// throws from the dictionary lookup, so callers with optional keys should use Find.
    /// </summary>
    public static HelpEntry Get(string key)
        => ByKey.TryGetValue(key, out var e)
            ? e
            : throw new KeyNotFoundException($"No help entry '{key}'.");

    /// <summary>
    /// Unlike Get, a null or unknown key returns null instead of throwing. Matching is ordinal, so
    /// the case must match exactly.
    /// </summary>
    public static HelpEntry? Find(string key) => key is not null && ByKey.TryGetValue(key, out var e) ? e : null;

    /// <summary>
    /// The page tag is compared ordinally, so the case must match. The result is a new list in
    /// catalogue order, empty for an unknown tag.
    /// </summary>
    public static IReadOnlyList<HelpEntry> ForPage(string pageTag) => All.Where(e => e.PageTag == pageTag).ToList();

    /// <summary>
    /// If several entries listed the same setting key, the first in catalogue order would win. A
    /// key no entry lists returns null. Matching is case-sensitive.
    /// </summary>
    public static HelpEntry? ForConfigKey(string configKey)
        => All.FirstOrDefault(e => e.ConfigKeys.Contains(configKey, StringComparer.Ordinal));

    /// <summary>
    /// Searches every word, in any order, against title, terms, short line, body, example and the page's section name (Title beats everything).
    /// Returns nothing for an empty query.
    /// </summary>
    /// <param name="reservationMode">Null searches every page. True or false also drops pages hidden from that operating mode and entries that don't apply in it.</param>
    public static IReadOnlyList<HelpEntry> Search(string query, bool? reservationMode = null, int max = 20)
    {
        // Only the space character separates words; a tab or other whitespace stays inside a word.
        // Runs of spaces and padding produce no empty words, and a null query counts as empty.
        var words = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // An empty or all-space query returns nothing rather than every entry.
        if (words.Length == 0) return Array.Empty<HelpEntry>();

        // Each item carries its catalogue index so the sort can fall back to catalogue order.
        var ranked = new List<(HelpEntry e, int score, int order)>();
        // An indexed loop, not a foreach, so that i can be stored as the tie-break position. All
        // never changes after type initialisation, so every Search call walks the same entries in
        // the same order.
        for (var i = 0; i < All.Count; i++)
        {
            // Every entry is visited, including ones that will fail the mode check, so the cost of
            // a search grows with the catalogue size times the number of words.
            var e = All[i];
            // Mode filtering happens before scoring, so a hidden entry never reaches the ranking
            // and cannot take one of the max slots.
            if (reservationMode is bool mode && (!e.AppliesIn(mode) || !AdminPages.IsVisible(e.PageTag, mode))) continue;

            // Matching is all-or-nothing: the first word scoring 0 stops the loop, and the partial
            // total is thrown away. Words are not de-duplicated, so "gspro gspro" adds each
            // entry's GSPro tier twice.
            var total = 0;
            // This starts true and is cleared only by a miss. Since words is known to be non-empty
            // here, at least one WordScore call always decides the outcome.
            var allWords = true;
            // Word order changes neither the total nor the result, because scores only add. It
            // only changes how early a missing word ends the loop.
            foreach (var w in words)
            {
                // Each word is scored on its own and never as a phrase. For "lock screen", "lock"
                // and "screen" may be found in different fields of the same entry.
                var s = WordScore(e, w);
                // WordScore returns 0 only when no field contains the word. A single typo
                // therefore removes the entry, however well the other words matched.
                if (s == 0) { allWords = false; break; }
                // Each word adds between 10 and 1000, so for n words a matching entry scores at
                // least 10·n before any section bonus.
                total += s;
            }
            // Every word naming this page's own section
            // beats entries that merely mention those words somewhere in their text.
            if (allWords && e.PageTag != "Dashboard" &&
                words.All(w => AdminPages.HeaderFor(e.PageTag).Contains(w, StringComparison.OrdinalIgnoreCase)))
                total += 150;
            // The section bonus is added only when every word already matched. Worked numbers: one
            // word found only in the body scores 10, plus 150 is 160. That beats a short-line
            // match (100) but not a search-term match (300).
            if (allWords) ranked.Add((e, total, i));
        }

        // Ties keep catalogue order through the stored index, so the Help page order decides among
        // equal scores. A max of 0 or less returns an empty list.
        return ranked.OrderByDescending(x => x.score).ThenBy(x => x.order).Take(max).Select(x => x.e).ToList();
    }

    /// <summary>
    /// Each word takes the first tier it hits, not the sum of all fields, so a word found in the
    /// title and in the body still scores 1000, not 1010. Title matches outrank everything else by
    /// a wide margin. For "calendar sync", the title "Calendar sync" scores 1000 + 900 = 1900,
    /// while any entry matching both words only in its search terms tops out at 600.
    /// </summary>
    static int WordScore(HelpEntry e, string word)
    {
        // The title is compared from its first character, so "lock" reaches 1000 on "Lock kiosk"
        // while "kiosk" in the same title falls to the 900 tier. A title that opens with
        // punctuation, such as a quote mark, can never reach this tier.
        if (e.Title.StartsWith(word, StringComparison.OrdinalIgnoreCase)) return 1000;
        // This tier only counts a word that follows a space. In "Import past bookings (Catch up)",
        // "catch" follows "(", so it misses here and falls through to 800.
        if (e.Title.Contains(" " + word, StringComparison.OrdinalIgnoreCase)) return 900;
        // This tier catches a word that starts after punctuation or sits inside another word. For
        // example, "connect" scores 800 on "Disconnect Google" but 1000 on "Connect Google", and
        // 900 on "Test connection".
        if (e.Title.Contains(word, StringComparison.OrdinalIgnoreCase)) return 800;
        // Any single term containing the word is enough. Terms are substrings too, so "art"
        // matches the term "restart".
        if (e.SearchTerms.Any(t => t.Contains(word, StringComparison.OrdinalIgnoreCase))) return 300;
        // The short line is tried only after the search terms, so a word found in both scores 300.
        // Example: "inter" scores 100 on the YouTube download entry, whose short line ends
        // "without internet".
        if (e.Short.Contains(word, StringComparison.OrdinalIgnoreCase)) return 100;
        // A null Example is treated as no match instead of throwing.
        if (e.Body.Contains(word, StringComparison.OrdinalIgnoreCase) ||
            (e.Example?.Contains(word, StringComparison.OrdinalIgnoreCase) ?? false)) return 10;
        // Search treats 0 as a miss. Every match tier is at least 10, so a real match can never be
        // mistaken for one.
        return 0;
    }

    // ------------------------------------------------------------------ catalogue
    static HelpEntry E(string key, string page, string title, string shortLine, string body,
        string docs, HelpModes modes, string[]? terms = null, string[]? config = null, string? example = null)
        => new(key, page, title, shortLine, body, example, docs, modes,
            terms ?? None, config ?? None);

    /// <summary>
    /// The order of the Add calls is the order of All. That is the Help page order, and Search uses
    /// it to break ties.
    /// </summary>
    static List<HelpEntry> Build()
    {
        // Build runs once, from All's initialiser, so one list serves the whole process. The
        // dictionary in ByKey holds the same HelpEntry objects that this list holds.
        var list = new List<HelpEntry>();
        // Every entry goes through here, so the list order is exactly the call order below.
        void Add(HelpEntry e) => list.Add(e);

        // ------------------------------------------------------------- Dashboard
        Add(E("home.operatingMode", "Dashboard", "How golfers get on the bay", "They book online (Google Calendar), or staff unlock it with a 4-digit code.",
            "They book online: the lock screen welcomes each golfer at their booking time and locks again when it ends. Staff unlock it: the lock screen comes up when your simulator program starts, and a 4-digit code opens it. The change takes effect when you save, and Admin then shows only the settings that mode uses.",
            "kiosk-mode", HelpModes.Both,
            terms: new[] { "operating mode", "reservation", "pin mode", "process monitor", "booking", "staff unlock" },
            config: new[] { "operatingMode" },
            example: "A venue sold through an online booking site picks bookings; a front-desk venue that hands out a code picks staff unlock."));
        // No setting key: this entry is reached by key, page or search only.
        Add(E("home.setupChecklist", "Dashboard", "Setup checklist", "What this bay still needs before golfers can use it. Each row opens the page that fixes it.",
            "The list follows the mode you picked. It hides itself when every step is done; open it again from Setup guide on Home.",
            "first-setup", HelpModes.Both, terms: new[] { "setup guide", "getting started", "first run", "new bay" }));
        // This entry is Reservation-only, so a staff-unlock search drops it. It has no setting
        // key, so ForConfigKey never returns it.
        Add(E("home.calendarSync", "Dashboard", "Calendar sync", "When this bay last read its bookings from Google. Normally under a minute old.",
            "The VelvaNor Monitor reads the calendars every 30 seconds. If the last read is more than 2 minutes old, bookings are not being picked up: check this PC's internet and the Google connection.",
            "google-calendar", HelpModes.Reservation,
            terms: new[] { "sync stopped", "last sync", "events", "poll" }));
        // For the query "manager override", this entry scores 1000 + 900 = 1900. The two Security
        // entries whose titles start with "Manager Override" tie with it. This entry comes first
        // in the catalogue, so it wins the tie unless those Security entries also earn the section
        // bonus, which Dashboard entries never get.
        Add(E("home.managerOverride", "Dashboard", "Manager Override is on", "The bay is unlocked for staff and kiosk lockdown is relaxed until you lock it again.",
            "It stays unlocked until you press Lock kiosk or relock from the VelvaNor tray icon. In bookings mode an override left on from before a booking ends when that booking starts, so a forgotten override can't block a golfer.",
            "security", HelpModes.Both,
            terms: new[] { "maintenance", "unlocked", "staff", "override" }));
        // This is an action with no setting behind it, so it has no config key.
        Add(E("home.lockKiosk", "Dashboard", "Lock kiosk", "Ends Manager Override, turns lockdown back on, shows the lock screen and closes Admin.",
            "Use it when you have finished working on the bay. Save first: unsaved changes are lost.",
            "dashboard", HelpModes.Both, terms: new[] { "relock", "end maintenance", "lock now" }));
        // For "lock screen", this entry scores 300 (the term "lock screen" holds "lock") plus 900
        // (" screen" in the title), 1200 in all. Lock kiosk scores 1000 + 100 = 1100, because
        // "screen" appears only in its short line.
        Add(E("home.tryFullScreen", "Dashboard", "Try it full screen", "Opens the real lock screen with your saved settings. Leave it with Manager Override.",
            "It shows what is saved, not unsaved changes. In bookings mode you see the idle screen unless a booking is on right now.",
            "first-setup", HelpModes.Both, terms: new[] { "test", "lock screen", "full screen" }));
        // The term "log" makes this entry score 300 for the query "log". So do the term "login" on
        // Connect Google and on Admin password, because terms match as substrings, and this entry
        // is first among those three in the tie. For "error", its term "errors" also ties at 300
        // with the Warning text colour entry, which comes later.
        Add(E("home.recentActivity", "Dashboard", "Recent activity", "The last things this bay did: bookings, launches, calendar syncs and errors.",
            "Red rows are errors worth a look. The newest 25 are shown here; the full log stays on this PC.",
            "dashboard", HelpModes.Both, terms: new[] { "log", "history", "errors", "activity log" }));

        // ------------------------------------------------------------- Google Calendar
        Add(E("calendar.connectGoogle", "Calendar", "Connect Google", "Sign in with the Google account that owns your bay calendars. No Google Cloud setup needed.",
            "Your browser opens Google's sign-in. VelvaNor reads the bookings and marks each one when the golfer arrives, so use an account that can edit the bay calendars.",
            "google-calendar", HelpModes.Reservation, terms: new[] { "sign in", "google account", "oauth", "login" }));
        // The sign-out entry has no setting key. For the query "connect", it scores only 800,
        // since the word sits inside "Disconnect", while Connect Google scores 1000.
        Add(E("calendar.disconnectGoogle", "Calendar", "Disconnect Google", "Signs this bay out of Google. Bookings stop being read until you connect again.",
            "It deletes the Google sign-in stored on this PC. Your calendars and bookings in Google are not touched.",
            "google-calendar", HelpModes.Reservation, terms: new[] { "sign out", "google account" }));
        // ForConfigKey("myBayCalendarId") returns this entry. The example text is searched only at
        // the 10-point tier, so "front" finds this entry at 10 points through the example alone.
        Add(E("calendar.myBayCalendarId", "Calendar", "This bay's calendar", "Bookings on this calendar unlock this bay. Nothing happens until it is set.",
            "Pick the calendar your booking system writes this bay's bookings to. At each booking's start the lock screen welcomes the golfer, and it locks again when the booking ends.",
            "google-calendar", HelpModes.Reservation, terms: new[] { "my bay", "calendar", "bookings", "reservations" },
            config: new[] { "myBayCalendarId" },
            example: "Front 9's PC uses the \"Front 9\" calendar."));
        // "birrdi" appears in both the terms and the body. Terms are checked first, so the word
        // scores 300, not 10. The example's escaped quotes are part of the stored text and are
        // matched like any other characters.
        Add(E("calendar.myBayTitleName", "Calendar", "This bay's name in booking titles", "Only if all bays share one calendar: a booking is this bay's when its title ends with this name.",
            "Some booking systems (Birrdi, for one) put every bay on one calendar and end each title with the bay's name. Type that name here (capitals don't matter); it is also removed from the golfer's greeting. Leave it empty when the calendar belongs to this bay alone.",
            "google-calendar", HelpModes.Reservation, terms: new[] { "birrdi", "shared calendar", "bay name", "title" },
            config: new[] { "myBayTitleName" },
            example: "With \"Front 9\" here, \"Alex Morgan Front 9\" is this bay's booking and the greeting says Alex Morgan."));
        // The query "cross bay" splits into "cross", which scores 300 through the term
        // "cross-bay", and "bay", which scores 900 from " bays" in the title, 1200 in all. The
        // single word "cross-bay" scores only 300.
        Add(E("calendar.crossBayCalendarIds", "Calendar", "Other bays' calendars", "Read only, to recognise golfers who have played your other bays. They never unlock this bay.",
            "A golfer who has booked any bay you tick here counts as returning on this one, so they skip the intro video. Tick your other bays' calendars.",
            "google-calendar", HelpModes.Reservation, terms: new[] { "cross-bay", "returning", "recognise", "other bays" },
            config: new[] { "crossBayCalendarIds" }));
        // This action has no setting key. For "refresh", its title start gives 1000, well above
        // the Verify licence entry, which reaches 300 only through its "refresh" term.
        Add(E("calendar.refreshList", "Calendar", "Refresh calendar list", "Reloads the calendar names from Google, e.g. after you add a calendar there.",
            "The list also loads by itself when Admin opens and Google is connected.",
            "google-calendar", HelpModes.Reservation, terms: new[] { "reload", "calendars" }));
        // ForConfigKey("customerNameStripWords") lands here. The word "remove" scores 900 from "
        // remove" in the title, while "strip" reaches only the 300 terms tier.
        Add(E("calendar.customerNameStripWords", "Calendar", "Words to remove from customer names", "Comma-separated words your booking system adds to titles, removed from golfers' names.",
            "Booking systems often add the location to each title. Listed words are removed (whole words, any capitals) when bookings are read, and saving also cleans names already in your customer list.",
            "google-calendar", HelpModes.Reservation, terms: new[] { "name cleanup", "strip", "location", "clean names" },
            config: new[] { "customerNameStripWords" },
            example: "\"Stratford, Bay 1\" turns \"Alex Morgan Stratford\" into \"Alex Morgan\"."));
        // The search terms cover both "catch up" and "import". The title match on "catch" still
        // outranks them because the title is checked first.
        Add(E("calendar.catchUp", "Calendar", "Import past bookings (Catch up)", "Reads past bookings from your calendars into the customer list. Use it once after setup.",
            "Pick how far back to look (1 week, 1 month or 3 months). Run it after setting up, or after this PC was off for a while, so returning golfers are recognised.",
            "google-calendar", HelpModes.Reservation, terms: new[] { "catch up", "history", "backfill", "past bookings", "import" }));
        // This entry and the client secret entry share the same terms. "advanced" therefore scores
        // 300 on both, and on the View / GSPro button entry, and before any section bonus they
        // rank in catalogue order: this one, the secret, then that button.
        Add(E("calendar.googleClientId", "Calendar", "Your own Google client ID", "Optional. Leave empty to use VelvaNor's built-in Google sign-in.",
            "Only for a venue that wants its own Google Cloud sign-in app. Both the client ID and the secret must be filled to replace the built-in ones; then connect Google again.",
            "google-calendar", HelpModes.Reservation, terms: new[] { "google cloud", "oauth", "credentials", "advanced" },
            config: new[] { "googleClientId" }));
        // For "client secret", this entry scores 900 + 900 = 1800. The client ID entry scores 900
        // + 10 = 910, since "secret" appears only in its body.
        Add(E("calendar.googleClientSecret", "Calendar", "Your own Google client secret", "Optional. Goes with your own client ID; leave both empty for the built-in sign-in.",
            "It is kept on this PC only and is never copied into a settings profile.",
            "google-calendar", HelpModes.Reservation, terms: new[] { "google cloud", "oauth", "credentials", "advanced" },
            config: new[] { "googleClientSecret" }));

        // ------------------------------------------------------------- Customers
        Add(E("customers.list", "Customers", "Customer list", "Everyone who has booked this bay or your other bays. Changes here save at once.",
            "Visits decides whether a golfer is new: 0 means new, and a new golfer watches the intro video if that is on. Double-click a row to edit it.",
            "customers", HelpModes.Reservation, terms: new[] { "customers", "database", "golfers" }));
        // For the query "visits", this title scores 1000 and Mark all returning scores 300 through
        // its term. The Customer list entry scores 10, from the body alone.
        Add(E("customers.visits", "Customers", "Visits", "How many sessions this golfer has started here. 0 = new: they get the intro video.",
            "The count goes up when a golfer taps Start. Set it to 1 or more to stop someone seeing the intro video.",
            "customers", HelpModes.Reservation, terms: new[] { "new customer", "returning", "tutorial", "intro" }));
        // "member" starts both this title and "Member sign-in", so both score 1000 and this
        // earlier entry leads the tie. "Only members can sign in" gets 900 from " members".
        Add(E("customers.memberFlag", "Customers", "Member", "A member can sign in at the lock screen with their phone number, no booking needed.",
            "It only matters when Member sign-in is on and Only members can sign in is ticked. Their bookings work the same either way.",
            "member-sign-in", HelpModes.Reservation, terms: new[] { "make member", "remove member", "phone" }));
        // For "returning", this entry scores 900 from " returning" in its title. The Returning
        // Golfer button entry later in the catalogue scores 1000 and outranks it.
        Add(E("customers.markAllReturning", "Customers", "Mark all returning", "Sets every 0-visit customer to 1 visit, so imported history doesn't trigger the intro video.",
            "Use it after Catch up or a CSV import of people who have played before.",
            "customers", HelpModes.Reservation, terms: new[] { "visits", "intro video", "returning" }));
        // The column names live only in the body text. Searching "FirstName" matches at the body
        // tier (10).
        Add(E("customers.importCsv", "Customers", "Import CSV", "Adds customers from a spreadsheet saved as CSV. CSV Template gives you the right columns.",
            "The columns are FirstName, LastName, Email, Phone and Member. You choose whether the people in the file become members.",
            "customers", HelpModes.Reservation, terms: new[] { "spreadsheet", "csv", "template", "excel" }));
        // Member sign-in
        Add(E("members.memberModeEnabled", "Customers", "Member sign-in", "Adds a Sign In button to the idle screen: members play without a booking, using their phone number.",
            "A member types their phone number, picks how long to play, and the bay unlocks. The time on offer always stops before this bay's next booking, so this bay's calendar must be set. Bookings work exactly as before.",
            "member-sign-in", HelpModes.Reservation,
            terms: new[] { "members", "walk-in", "phone", "sign in" }, config: new[] { "memberModeEnabled" }));
        // For the query "sign in", this title scores 900 + 900 = 1800. "Member sign-in" scores
        // only 900 + 800 = 1700, because the hyphen means "in" follows no space.
        // ForConfigKey("memberRequireMemberFlag") finds this entry.
        Add(E("members.memberRequireMemberFlag", "Customers", "Only members can sign in", "On: only customers marked Member. Off: anyone in the customer list can sign in by phone.",
            "A customer who isn't allowed is told the number wasn't found, so the keypad can't be used to look people up.",
            "member-sign-in", HelpModes.Reservation,
            terms: new[] { "members", "member flag" }, config: new[] { "memberRequireMemberFlag" }));
        // The single word "sign-in" starts this title and scores 1000. "sign in" as two words
        // gives 1000 + 800 = 1800, which ties with the previous entry and so sorts after it.
        Add(E("members.memberSignInButtonText", "Customers", "Sign-in button text", "The words on the idle screen's sign-in button.",
            "Keep it short: it is a large touch button.",
            "member-sign-in", HelpModes.Reservation,
            terms: new[] { "members", "button" }, config: new[] { "memberSignInButtonText" }));
        // For "not found", " not" and " found" each hit the title's space tier, 900 + 900 = 1800.
        // The term "not found" would give only 300 per word, but the title is checked first.
        Add(E("members.memberNotFoundMessage", "Customers", "Message when the number is not found", "Shown when the phone number typed isn't in the customer list, or isn't a member.",
            "Tell the golfer what to do next, e.g. see the front desk.",
            "member-sign-in", HelpModes.Reservation,
            terms: new[] { "members", "not found", "phone" }, config: new[] { "memberNotFoundMessage" }));
        // "duration" and "time" reach this entry only through its terms, at 300 each. "longest"
        // starts the title and scores 1000.
        Add(E("members.memberMaxSessionMinutes", "Customers", "Longest session", "The most a member can pick in one sign-in. Time is offered in 30-minute steps.",
            "A member can also be offered a shorter last step that runs right up to the next booking.",
            "member-sign-in", HelpModes.Reservation,
            terms: new[] { "members", "duration", "time" }, config: new[] { "memberMaxSessionMinutes" }));
        // "free time" scores 900 + 900 = 1800 here. The body word "free" elsewhere gives other
        // entries only 10.
        Add(E("members.memberMinFreeMinutes", "Customers", "Minimum free time to sign in", "With less free time than this before the next booking, sign-in shows the bay-is-booked message.",
            "It stops a member starting a session that would be over almost at once.",
            "member-sign-in", HelpModes.Reservation,
            terms: new[] { "members", "free time" }, config: new[] { "memberMinFreeMinutes" }));
        // "gap" starts the title (1000), while "buffer" is found only among the terms (300). The
        // setting key memberBookingGapMinutes is the ForConfigKey route in.
        Add(E("members.memberBookingGapMinutes", "Customers", "Gap before the next booking", "A member session ends this long before a booking starts, leaving time to reset the simulator.",
            "If a booking is added while a member is playing, their session is shortened to keep this gap.",
            "member-sign-in", HelpModes.Reservation,
            terms: new[] { "members", "gap", "buffer" }, config: new[] { "memberBookingGapMinutes" }));
        // "calendar" scores 900 here from " calendar" in the title, and "stale" scores 300 through
        // the terms.
        Add(E("members.memberSyncMaxAgeMinutes", "Customers", "Refuse sign-in if calendar is out of date", "Member sign-in is refused when the last successful calendar sync is older than this. 0 turns the check off.",
            "A bay that cannot read its calendar cannot see a new booking, so a member could be started on top of it.",
            "member-sign-in", HelpModes.Reservation,
            terms: new[] { "members", "sync", "stale", "calendar" }, config: new[] { "memberSyncMaxAgeMinutes" }));
        // The term "nextTime" matches the query "nexttime" at 300, since case is ignored. The
        // query "{nextTime}", braces included, misses that term and scores 100 from the short
        // line.
        Add(E("members.memberBookedMessage", "Customers", "Message when the bay is booked", "Shown instead of the time picker when the bay is booked soon. {nextTime} = that booking's start.",
            "It appears when there is less free time than the minimum before the next booking.",
            "member-sign-in", HelpModes.Reservation,
            terms: new[] { "members", "booked", "nextTime", "placeholder" }, config: new[] { "memberBookedMessage" },
            example: "\"This bay is booked at {nextTime}.\" shows as \"This bay is booked at 6:30 PM.\""));
        // This entry is Reservation-only, as are the other member timing entries.
        Add(E("members.memberFirstWarningMinutes", "Customers", "First warning", "A warning shows over the game for 20 seconds this long before the session ends. 0 = off.",
            "It must be longer than the final countdown, or it never shows.",
            "member-sign-in", HelpModes.Reservation,
            terms: new[] { "members", "warning", "time left" }, config: new[] { "memberFirstWarningMinutes" }));
        // For the word "countdown", four titles score 900: this one, "Booking: final countdown",
        // "Final countdown stays for" and "Final countdown text". This member entry comes first in
        // the catalogue, so it leads that tie before any section bonus.
        Add(E("members.memberFinalWarningMinutes", "Customers", "Final countdown", "A live countdown stays on screen for this last stretch, until the bay locks. 0 = off.",
            "It shows over the game so the member can finish their shot.",
            "member-sign-in", HelpModes.Reservation,
            terms: new[] { "members", "countdown", "time left" }, config: new[] { "memberFinalWarningMinutes" }));
        // The key prefix is launch, and this entry is Both, while its neighbours below are
        // Reservation-only. A staff-unlock search keeps this one and drops those.
        Add(E("launch.sessionLaunchMode", "Launch", "What starts when a golfer taps Start", "Bookings: what VelvaNor opens at Start. Staff unlock: tells the Help button what it can restart.",
            "Nothing: your simulator stays open all day. Uneekor GSPro tile: VelvaNor presses the GSPro tile in the Uneekor Launcher. GSPro only: VelvaNor runs GSPro. Uneekor VIEW + GSPro: both start. VTrack: VelvaNor starts VTrack ToolKit (on 2.x it presses Launch) and moves it to monitor 2.",
            "launch-uneekor", HelpModes.Both,
            terms: new[] { "launch mode", "simulator", "gspro", "uneekor", "vtrack", "start" },
            config: new[] { "sessionLaunchMode" }));
        // The term "kill" is found only through the terms tier (300).
        // ForConfigKey("closeSimulatorAtSessionEnd") returns this entry.
        Add(E("launch.closeSimulatorAtSessionEnd", "Launch", "Close the simulator when a session ends", "On: what VelvaNor started is closed at the end, and so is the Kiosk lockdown program.",
            "Applies to bookings and member sessions, so the next golfer starts clean. Turn it off if your simulator should stay open all day; then nothing is closed.",
            "launch-uneekor", HelpModes.Reservation,
            terms: new[] { "close", "session end", "kill", "stay open" },
            config: new[] { "closeSimulatorAtSessionEnd" }));
        // "crash" scores 900 here because " crashes" contains " crash", so the "crash" term never
        // gets a say. "watchdog" appears only in the terms and body, and scores 300.
        Add(E("launch.watchdogEnabled", "Launch", "Restart the simulator if it crashes or freezes",
            "During a session, VelvaNor restarts GSPro, its connector or VIEW if it closes or stops responding.",
            "A program gone for 20 seconds, or frozen for 60, is restarted; if it happens again everything restarts. After 3 tries in 15 minutes VelvaNor stops and logs it. A program the golfer closed normally stays closed. While this is off, VelvaNor only logs what it would have done (watchdog.shadow rows).",
            "launch-uneekor", HelpModes.Reservation,
            terms: new[] { "watchdog", "crash", "freeze", "auto restart" },
            config: new[] { "watchdogEnabled" }));
        // "3rd-party" follows a space inside the parentheses, so it reaches the 900 tier, unlike
        // words right after "(". "connector" also scores 900 here and on the GSPro connector
        // program entry.
        Add(E("launch.connectorLinkRepairEnabled", "Launch", "Fix the GSPro connector if Uneekor does not connect (Uneekor 3rd-party mode)",
            "During a session, VelvaNor restarts GSPro Connect when the Uneekor Launcher stays unconnected to it.",
            "The fix staff do by hand when Uneekor never goes green. VelvaNor checks that Uneekor is connected to GSPro Connect and GSPro Connect to GSPro. A link missing for 20 seconds (after a 45-second start-up allowance) restarts GSPro Connect; at most 3 times per session, 90 seconds apart, then VelvaNor stops and logs it. Works whether or not the restart switch above is on.",
            "launch-uneekor", HelpModes.Reservation,
            terms: new[] { "connector", "gspconnect", "gspro connect", "green", "link", "uneekor", "repair" },
            config: new[] { "connectorLinkRepairEnabled" }));
        // "view" scores 900 from " View" in the title. "advanced" reaches this entry only through
        // its term "advanced mode", at 300.
        Add(E("launch.advancedModeEnabled", "Launch", "Offer a View / GSPro button", "Adds a second Start button that opens Uneekor VIEW and GSPro side by side. Uneekor tile option only.",
            "The normal Start button keeps working as before. With Uneekor VIEW + GSPro chosen above, the one Start button already starts both.",
            "launch-uneekor", HelpModes.Reservation,
            terms: new[] { "advanced mode", "view", "practice" },
            config: new[] { "advancedModeEnabled" }));
        // The port number is also a search term, so typing it scores at the terms tier (300)
        // before the short line (100) is checked.
        Add(E("launch.uneekorCdpPort", "Launch", "Uneekor Launcher port", "The port VelvaNor uses to press the Launcher's tiles. Leave it at 9333 unless support says otherwise.",
            "It must match the debug port the Launcher was started with; Configure Launcher sets that up.",
            "launch-uneekor", HelpModes.Both,
            terms: new[] { "cdp", "debug port", "9333", "uneekor" },
            config: new[] { "uneekorCdpPort" }));
        // This action has no setting key. "probe" and "check" reach it only through the terms, at
        // 300. For "check", this entry ties with the Verify licence entry and leads it in
        // catalogue order.
        Add(E("launch.testConnection", "Launch", "Test connection", "Checks VelvaNor can reach the Uneekor Launcher right now. Green means a session can start.",
            "If it fails, the Launcher was started without its debug port: use Configure Launcher once.",
            "launch-uneekor", HelpModes.Both, terms: new[] { "uneekor", "cdp", "probe", "check" }));
        // For "debug port", this entry gets 300 + 300 from its term "debug port". The port entry
        // scores 300 + 900 = 1200, because " port" is in its title.
        Add(E("launch.configureLauncher", "Launch", "Configure Launcher", "Sets the Uneekor Launcher to start with its debug port, then restarts it. Needs Windows admin approval.",
            "Don't run it while a golfer is playing: the Launcher restarts. Afterwards Test connection should be green. It cannot work if Windows signs in as the built-in Administrator account.",
            "launch-uneekor", HelpModes.Both, terms: new[] { "uneekor", "cdp", "debug port", "repair" }));
        // The body holds the literal path text with escaped backslashes. A search word containing
        // a backslash only matches at the body tier.
        Add(E("launch.gsProExePath", "Launch", "GSPro program", "Where GSPro.exe is. Used by GSPro only, Uneekor VIEW + GSPro and the View / GSPro button.",
            "Any path inside C:\\GSProV1\\Core starts the GSPro version GSPro's own launcher has selected (v4 is in Core\\GSPv4). A path anywhere else is used exactly as typed.",
            "launch-uneekor", HelpModes.Both, terms: new[] { "gspro", "path", "exe" }, config: new[] { "gsProExePath" }));
        // "gspconnect" scores 300 through the terms here and on the link-repair entry above. The
        // tie goes to that earlier entry. The short line also holds the word, but terms are
        // checked first.
        Add(E("launch.gsProConnectExePath", "Launch", "GSPro connector program", "GSPconnect.exe, GSPro's own link to the launch monitor. Only the Help button's restart uses it.",
            "Not the Uneekor Connect window. The usual place is C:\\GSProV1\\Core\\GSPC\\GSPconnect.exe.",
            "launch-uneekor", HelpModes.Both, terms: new[] { "gspconnect", "connector", "path" }, config: new[] { "gsProConnectExePath" }));
        // "monitor" starts this title and scores 1000. The operating-mode entry reaches only 300
        // through its term "process monitor", and Calendar sync gets 10 from its body.
        Add(E("launch.vTrackToolkitMonitor", "Launch", "Monitor for VTrack ToolKit", "The screen VTrack ToolKit's window moves to. Empty = the first monitor that isn't the main one.",
            "VTrack ToolKit opens on the main screen, where the golfer plays, so VelvaNor moves it to a staff screen at Start.",
            "launch-uneekor", HelpModes.Reservation,
            terms: new[] { "vtrack", "display", "second screen", "monitor" }, config: new[] { "vTrackToolkitMonitor" }));
        // The page tag is "KioskMode" while the key prefix is "kiosk". Lookups by page must use
        // the tag.
        Add(E("kiosk.monitoredProcessName", "KioskMode", "Program to watch", "Staff unlock: the lock screen comes up when this program starts. Bookings: closed at session end.",
            "Type the program's name without .exe, or use Select software. In bookings mode the same program is force-closed when a session ends, if Close the simulator is on.",
            "kiosk-mode", HelpModes.Both, terms: new[] { "process", "monitored software", "gspro", "exe" },
            config: new[] { "monitoredProcessName" }, example: "gspro watches GSPro.exe."));
        // ForPage("KioskMode") returns this entry between the program-to-watch entry and Kiosk
        // lockdown, in Add order. It has no setting key.
        Add(E("kiosk.selectSoftware", "KioskMode", "Select software", "Pick the program to watch from the programs running on this PC now.",
            "Start your simulator first so it appears in the list.",
            "kiosk-mode", HelpModes.Both, terms: new[] { "process", "running programs" }));
        // The query "ctrl alt del" is three words, and each one matches the single term "ctrl alt
        // del", so this entry scores 300 × 3 = 900.
        Add(E("kiosk.lockdown", "KioskMode", "Kiosk lockdown", "Blocks Task Manager, locking, signing out, password change and user switching on this PC.",
            "The installer turns these Windows rules on and stops Windows Update restarting while someone is signed in. Manager Override relaxes them; Lock kiosk turns them back on.",
            "kiosk-mode", HelpModes.Both, terms: new[] { "hardening", "task manager", "ctrl alt del", "security" }));

        // ------------------------------------------------------------- Branding
        Add(E("look.presets", "Branding", "Start from a look", "Sets every lock-screen colour at once. Your logo, font and pictures stay as they are.",
            "Pick one, check the preview, then fine-tune any colour. Nothing changes on the bay until you save.",
            "branding-colours", HelpModes.Both,
            terms: new[] { "theme", "preset", "fairway", "clubhouse", "night range", "championship" }));
        // "logo" starts this title and "Logo size", so both score 1000 and this entry leads by
        // catalogue order. ForConfigKey("logoPath") returns only this one.
        Add(E("look.logoPath", "Branding", "Logo", "Shown on every lock screen. A PNG with a transparent background looks best.",
            "The picture is copied into VelvaNor's folder on this PC, so the original can be moved or deleted.",
            "branding-colours", HelpModes.Both, terms: new[] { "logo", "image", "brand" }, config: new[] { "logoPath" }));
        // The setting key lockScreenLogoSize differs from the entry key. ForConfigKey must be
        // given the setting key, and Get or Find the entry key.
        Add(E("look.lockScreenLogoSize", "Branding", "Logo size", "How tall the large logo is on the splash, idle, welcome and session-ended screens.",
            "The small logos on the menu, PIN and video screens keep their own size.",
            "branding-colours", HelpModes.Both, terms: new[] { "logo", "size" }, config: new[] { "lockScreenLogoSize" }));
        // colours
        Add(E("look.themeAccentColor", "Branding", "Button colour", "The big buttons (Start, Returning Golfer, Sign In) and the small heading above the idle title.",
            "The button text turns dark or white to stay readable on the colour you pick.",
            "branding-colours", HelpModes.Both, terms: new[] { "accent", "button", "colour", "color" }, config: new[] { "themeAccentColor" }));
        // Titles use "colour", which does not contain "color". An American-spelled query reaches
        // this entry only through its "color" term, at 300.
        Add(E("look.themePrimaryColor", "Branding", "Highlight colour", "The help button during play, member time warnings, sliders and outlines.",
            "Text on it turns dark or white, whichever reads better on the colour you pick.",
            "branding-colours", HelpModes.Both, terms: new[] { "primary", "colour", "color" }, config: new[] { "themePrimaryColor" }));
        // "secondary" starts both this title and "Secondary text", so both score 1000 and this
        // entry leads the tie.
        Add(E("look.themeSecondaryColor", "Branding", "Secondary colour", "Kept for older looks. Today's lock screen does not use it.",
            "Changing it has no effect on the lock screen; looks set it to match the others.",
            "branding-colours", HelpModes.Both, terms: new[] { "secondary", "colour", "color" }, config: new[] { "themeSecondaryColor" }));
        // "background" starts this title for 1000. The picture entries score 900 from "
        // background", and the screen colour entries 300 from their terms.
        Add(E("look.themeBackgroundColor", "Branding", "Background", "Behind every lock screen that has no picture or colour of its own.",
            "The splash, menu and PIN screens can have their own colour or picture below.",
            "branding-colours", HelpModes.Both, terms: new[] { "background", "colour", "color" }, config: new[] { "themeBackgroundColor" }));
        // "keypad" scores 900 from " keypad" in this title. The PIN screen colour and PIN title
        // entries reach only 300, through their terms.
        Add(E("look.themeSurfaceColor", "Branding", "Cards and keypad", "The panels, cards and number-pad keys, and the splash text box unless it has its own colour.",
            "Keep it different enough from the background that the cards stand out.",
            "branding-colours", HelpModes.Both, terms: new[] { "surface", "panel", "card", "colour", "color" }, config: new[] { "themeSurfaceColor" }));
        // "font" reaches this entry only through its term "font colour", at 300. The Lock screen
        // font entry scores 900 from its title.
        Add(E("look.themeTextPrimaryColor", "Branding", "Main text", "Titles and most words on the lock screen.",
            "Make sure it reads clearly on the background and card colours.",
            "branding-colours", HelpModes.Both, terms: new[] { "text", "font colour", "color" }, config: new[] { "themeTextPrimaryColor" }));
        // "hint" scores 300 here from the terms. The splash hint size entry scores 900, because "
        // hint" follows the closing quote and a space.
        Add(E("look.themeTextSecondaryColor", "Branding", "Secondary text", "Subtitles, hints and smaller words.",
            "Usually a softer shade of the main text colour.",
            "branding-colours", HelpModes.Both, terms: new[] { "subtitle", "hint", "text", "color" }, config: new[] { "themeTextSecondaryColor" }));
        // "error" finds this entry only through the terms, at 300, since the title says "Warning
        // text". Recent activity's term "errors" ties at 300 and comes earlier in the catalogue.
        Add(E("look.themeErrorColor", "Branding", "Warning text", "Error messages, such as a wrong code.",
            "Keep it a strong red so mistakes are noticed.",
            "branding-colours", HelpModes.Both, terms: new[] { "error", "red", "colour", "color" }, config: new[] { "themeErrorColor" }));
        // For the query "inter", this entry scores 300 through its term. The YouTube entry scores
        // 100 (short line "internet") and Calendar sync scores 10 (body "internet").
        Add(E("look.themeFontFamily", "Branding", "Lock screen font", "The typeface on every lock screen. Only fonts on this PC or bundled with VelvaNor can be used.",
            "A font this PC doesn't have falls back to Inter, VelvaNor's built-in font.",
            "branding-colours", HelpModes.Both, terms: new[] { "font", "typeface", "inter" }, config: new[] { "themeFontFamily" }));
        // Pin-only entries like this one are dropped from a reservation-mode search.
        Add(E("look.splashBackgroundColor", "Branding", "Splash screen colour", "The splash screen's colour when it has no picture. Empty = the background colour.",
            "The splash is the first screen in staff-unlock mode.",
            "branding-colours", HelpModes.Pin, terms: new[] { "splash", "background", "colour" }, config: new[] { "splashBackgroundColor" }));
        // "menu" starts this title and "Menu background picture", both at 1000. This entry is
        // earlier in the catalogue and sorts first.
        Add(E("look.menuBackgroundColor", "Branding", "Menu screen colour", "The menu screen's colour when it has no picture. Empty = the background colour.",
            "The menu holds the Returning Golfer, tutorial and custom buttons.",
            "branding-colours", HelpModes.Pin, terms: new[] { "menu", "background", "colour" }, config: new[] { "menuBackgroundColor" }));
        // "pin" starts three titles: this one, the PIN background picture and the PIN screen
        // title. All score 1000, since case is ignored, and this entry is the earliest of them.
        Add(E("look.pinBackgroundColor", "Branding", "PIN screen colour", "The number-pad screen's colour when it has no picture. Empty = the background colour.",
            "Golfers type the 4-digit code on this screen.",
            "branding-colours", HelpModes.Pin, terms: new[] { "pin", "keypad", "background", "colour" }, config: new[] { "pinBackgroundColor" }));
        // "transparent" is in the terms, and "Transparent" is in the short line. Terms are checked
        // first, so the score is 300.
        Add(E("look.splashOverlayColor", "Branding", "Splash text box colour", "The box behind the splash text. Empty = the card colour; type Transparent to hide the box.",
            "Use a 6-digit colour such as #FFFFFF. How solid it is comes from the opacity setting.",
            "branding-colours", HelpModes.Pin, terms: new[] { "splash", "overlay", "text box", "transparent" }, config: new[] { "splashOverlayColor" }));
        // "opacity" scores 900 here from " opacity". The help button's see-through entry reaches
        // only 300, through its term.
        Add(E("look.splashTextBoxOpacity", "Branding", "Splash text box opacity", "How solid the box behind the splash text is. 0% = invisible.",
            "Lower it to let a background picture show through.",
            "branding-colours", HelpModes.Pin, terms: new[] { "splash", "opacity", "transparency" }, config: new[] { "splashTextBoxOpacity" }));
        // pictures
        Add(E("look.splashBackgroundImage", "Branding", "Splash background picture", "A picture behind the splash screen. Without one, the splash colour is used.",
            "The picture is copied into VelvaNor's folder on this PC.",
            "branding-colours", HelpModes.Pin, terms: new[] { "splash", "picture", "image", "background" }, config: new[] { "useSplashBackgroundImage", "splashBackgroundImagePath" }));
        // This entry also lists two setting keys, and either finds it.
        Add(E("look.menuBackgroundImage", "Branding", "Menu background picture", "A picture behind the menu screen. Without one, the menu colour is used.",
            "The picture is copied into VelvaNor's folder on this PC.",
            "branding-colours", HelpModes.Pin, terms: new[] { "menu", "picture", "image", "background" }, config: new[] { "useMenuBackgroundImage", "menuBackgroundImagePath" }));
        // Both setting keys on this entry resolve to it through ForConfigKey.
        Add(E("look.pinBackgroundImage", "Branding", "PIN background picture", "A picture behind the number pad. Without one, the PIN screen colour is used.",
            "The picture is copied into VelvaNor's folder on this PC.",
            "branding-colours", HelpModes.Pin, terms: new[] { "pin", "picture", "image", "background" }, config: new[] { "usePinBackgroundImage", "pinBackgroundImagePath" }));
        // This action entry has no setting key, so only key, page or search lookups reach it.
        Add(E("look.resetToDefault", "Branding", "Reset to default", "Puts every colour and the font back to VelvaNor's standard look. Saved only when you save.",
            "Your logo and pictures are not touched.",
            "branding-colours", HelpModes.Both, terms: new[] { "reset", "default", "undo" }));

        // ------------------------------------------------------------- Text
        Add(E("text.splashTitle", "ScreenText", "Splash title", "The first words a golfer sees in staff-unlock mode, before they tap to continue.",
            "Put your venue's name here: the installer's default names BelteNix Golf.",
            "lock-screen-text", HelpModes.Pin, terms: new[] { "splash", "title", "welcome" }, config: new[] { "splashTitle" }));
        // "splash subtitle" scores 1000 + 900 = 1900 on this entry and on "Splash subtitle size".
        // This entry comes first in the catalogue.
        Add(E("text.splashSubtitle", "ScreenText", "Splash subtitle", "The line under the splash title.",
            "A short tagline works best.",
            "lock-screen-text", HelpModes.Pin, terms: new[] { "splash", "subtitle" }, config: new[] { "splashSubtitle" }));
        // For "splash title", this entry and the splash title entry both score 1900. The splash
        // subtitle entry gets 1000 + 800 = 1800, because "title" there sits inside "subtitle".
        Add(E("text.splashTitleFontSize", "ScreenText", "Splash title size", "How big the splash title is, in pixels.",
            "Check the preview: a long venue name may need a smaller size.",
            "lock-screen-text", HelpModes.Pin, terms: new[] { "splash", "size", "font size" }, config: new[] { "splashTitleFontSize" }));
        // For "font size", "font" is found only in the term "font size" (300) and "size" in the
        // title (900), 1200 in all.
        Add(E("text.splashSubtitleFontSize", "ScreenText", "Splash subtitle size", "How big the splash subtitle is, in pixels.",
            "Keep it smaller than the title.",
            "lock-screen-text", HelpModes.Pin, terms: new[] { "splash", "size", "font size" }, config: new[] { "splashSubtitleFontSize" }));
        // The title opens with a quote mark, so "touch" can neither start the title nor follow a
        // space. It falls to the 800 tier.
        Add(E("text.splashHintFontSize", "ScreenText", "\"Touch anywhere\" hint size", "How big the \"Touch anywhere to continue\" hint on the splash screen is.",
            "The hint's wording is fixed.",
            "lock-screen-text", HelpModes.Pin, terms: new[] { "splash", "hint", "touch anywhere", "size" }, config: new[] { "splashHintFontSize" }));
        // "splash" sits right after "(", so it scores 800 here. "custom message" scores 1000 + 900
        // = 1900, above the two message entries below, which get 1300.
        Add(E("text.splashCustomMessageFontSize", "ScreenText", "Custom message size (splash)", "How big the custom message is on the splash screen.",
            "The message itself is set under Message along the bottom.",
            "lock-screen-text", HelpModes.Pin, terms: new[] { "splash", "custom message", "size" }, config: new[] { "splashCustomMessageFontSize" }));
        Add(E("text.pinScreenTitle", "ScreenText", "PIN screen title", "The heading above the number pad.",
            "Tell golfers where to find the code, if that helps.",
            "lock-screen-text", HelpModes.Pin, terms: new[] { "pin", "code", "keypad", "title" }, config: new[] { "pinScreenTitle" }));
        // "message" starts four titles at 1000: the two member messages, this one and the bare
        // "Message". The member entries come earlier in the catalogue and lead that tie.
        Add(E("text.showCustomMessage", "ScreenText", "Message along the bottom", "Shows a line along the bottom of every lock screen, e.g. opening hours.",
            "Shown on the splash, menu, PIN, idle and welcome screens; not on member sign-in or the countdown.",
            "lock-screen-text", HelpModes.Pin, terms: new[] { "custom message", "promo", "opening hours" }, config: new[] { "showCustomMessage" }));
        // For "custom message", this entry and the one above each score 300 + 1000 = 1300, with
        // the earlier one first. Both rank under the splash message size entry at 1900.
        Add(E("text.customMessage", "ScreenText", "Message", "The words shown along the bottom of the lock screens.",
            "Nothing shows while it is empty, even with the message turned on.",
            "lock-screen-text", HelpModes.Pin, terms: new[] { "custom message", "promo" }, config: new[] { "customMessage" }));
        // idle screen
        Add(E("text.idleEyebrow", "ScreenText", "Idle: small heading", "Small capitals above the idle title, shown while no booking is on.",
            "The idle screen is what the bay shows between bookings.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "idle", "eyebrow", "heading" }, config: new[] { "idleEyebrow" }));
        // "idle title" scores 1900 on this entry, "Idle title size" and "Idle title colour". "Idle
        // subtitle" gets only 1800, because "title" there sits inside "subtitle".
        Add(E("text.idleTitle", "ScreenText", "Idle title", "The big words on the idle screen between bookings.",
            "Your venue's name or a short welcome works well.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "idle", "title" }, config: new[] { "idleTitle" }));
        // ForConfigKey("idleTitleFontSize") returns this entry. For "idle size", " size" in the
        // title scores 900, after 1000 for "idle".
        Add(E("text.idleTitleFontSize", "ScreenText", "Idle title size", "How big the idle title is, in pixels.",
            "Check the preview after changing it.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "idle", "size", "font size" }, config: new[] { "idleTitleFontSize" }));
        // "idle subtitle" ties at 1900 on this entry, its size entry and its colour entry.
        // Catalogue order puts this one first.
        Add(E("text.idleSubtitle", "ScreenText", "Idle subtitle", "The line under the idle title.",
            "With member sign-in on, the Sign In button shows in its place.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "idle", "subtitle" }, config: new[] { "idleSubtitle" }));
        // For "font size", this entry scores 300 + 900 = 1200, the same as the other size entries
        // whose titles end in " size".
        Add(E("text.idleSubtitleFontSize", "ScreenText", "Idle subtitle size", "How big the idle subtitle is, in pixels.",
            "Keep it smaller than the title.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "idle", "size", "font size" }, config: new[] { "idleSubtitleFontSize" }));
        // "eyebrow" appears only in the terms here, so it scores 300. The idle small heading entry
        // above ties and sorts first.
        Add(E("text.idleEyebrowColor", "ScreenText", "Idle small heading colour", "Colour of the small heading above the idle title. Empty = the button colour.",
            "Type a hex colour such as #146C43, or leave it empty.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "idle", "eyebrow", "colour", "color" }, config: new[] { "idleEyebrowColor" }));
        // "hex" appears only in the body text, so it scores the 10-point tier here and on the
        // other two idle colour entries.
        Add(E("text.idleTitleColor", "ScreenText", "Idle title colour", "Colour of the idle title. Empty = the main text colour.",
            "Type a hex colour such as #101814, or leave it empty.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "idle", "title", "colour", "color" }, config: new[] { "idleTitleColor" }));
        // For "colour", this entry gets 900 from the title. The US spelling "color" gets 300 from
        // the terms.
        Add(E("text.idleSubtitleColor", "ScreenText", "Idle subtitle colour", "Colour of the idle subtitle. Empty = the secondary text colour.",
            "Type a hex colour such as #59635D, or leave it empty.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "idle", "subtitle", "colour", "color" }, config: new[] { "idleSubtitleColor" }));
        // "walk-in" starts this title for 1000, while Member sign-in reaches 300 through its term.
        // "walk in" as two words gives 1000 + 800 = 1800.
        Add(E("text.walkInToastMessage", "ScreenText", "Walk-in message", "Pops up for 3 seconds when someone taps the idle screen with no booking.",
            "Not shown when member sign-in is on: the Sign In button is the walk-in path then. Leave it empty to show nothing.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "walk-in", "toast", "no booking" }, config: new[] { "walkInToastMessage" }));
        // welcome screen
        Add(E("text.welcomeTitleTemplate", "ScreenText", "Welcome title", "Greets the golfer at their booking time. {firstName}, {lastName}, {startTime}, {endTime} fill in.",
            "The name comes from the booking, cleaned of the words you remove on the Google Calendar page.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "welcome", "greeting", "placeholder", "firstName" }, config: new[] { "welcomeTitleTemplate" },
            example: "\"Welcome, {firstName}\" shows as \"Welcome, Alex\"."));
        // "welcome title" ties at 1900 between the welcome title entry and this size entry, and
        // the catalogue puts the template first.
        Add(E("text.welcomeTitleFontSize", "ScreenText", "Welcome title size", "How big the welcome title is, in pixels.",
            "Long names wrap onto a second line.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "welcome", "size", "font size" }, config: new[] { "welcomeTitleFontSize" }));
        // "starttime" is found only in the short line's "{startTime}", so it scores 100 here and
        // on the welcome title entry, which comes earlier.
        Add(E("text.welcomeSessionTimeTemplate", "ScreenText", "Session time line", "The booking's times under the welcome title. {startTime} and {endTime} fill in.",
            "{firstName} and {lastName} work here too.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "welcome", "time", "placeholder" }, config: new[] { "welcomeSessionTimeTemplate" },
            example: "\"Your session: {startTime} – {endTime}\" shows as \"Your session: 6:00 PM – 7:00 PM\"."));
        // "session time" scores 1000 + 900 = 1900. The longer "session time size" adds 900 for "
        // size", giving 2800.
        Add(E("text.welcomeSessionTimeFontSize", "ScreenText", "Session time size", "How big the session time line is, in pixels.",
            "Keep it smaller than the welcome title.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "welcome", "size", "font size" }, config: new[] { "welcomeSessionTimeFontSize" }));
        // "start" starts this title for 1000. The launch mode entry gets 900, because " starts"
        // contains " start".
        Add(E("text.welcomeStartButtonText", "ScreenText", "Start button text", "The big button the golfer taps to start their session.",
            "Tapping it starts the simulator (if you chose one) and unlocks the bay.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "start", "button", "tap to start" }, config: new[] { "welcomeStartButtonText" }));
        // session ended screen
        Add(E("text.sessionEndedTitleTemplate", "ScreenText", "Session ended title", "Shown for 5 seconds when a session the golfer started ends. Placeholders like {firstName} work.",
            "Then the bay goes back to idle, or straight to the next booking's welcome.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "session ended", "thank you", "placeholder" }, config: new[] { "sessionEndedTitleTemplate" },
            example: "\"Hello {firstName}, your session has ended.\""));
        // "session ended" scores 1900 on all four session-ended titles, and their catalogue order
        // decides the ranking.
        Add(E("text.sessionEndedTitleFontSize", "ScreenText", "Session ended title size", "How big the session ended title is, in pixels.",
            "Check the preview with a long name.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "session ended", "size", "font size" }, config: new[] { "sessionEndedTitleFontSize" }));
        // ForConfigKey("sessionEndedSubtitleTemplate") lands here. "subtitle" scores 900 from "
        // subtitle" in the title.
        Add(E("text.sessionEndedSubtitleTemplate", "ScreenText", "Session ended subtitle", "The line under the session ended title. Placeholders like {firstName} work.",
            "A thank-you or a reminder to book again works well.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "session ended", "subtitle" }, config: new[] { "sessionEndedSubtitleTemplate" }));
        // "subtitle size" gives this entry 1800. The session-ended title size entry gets only
        // 1700, because "subtitle" is not in its title; it matches through the terms at 800 less.
        Add(E("text.sessionEndedSubtitleFontSize", "ScreenText", "Session ended subtitle size", "How big the session ended subtitle is, in pixels.",
            "Keep it smaller than the title.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "session ended", "size", "font size" }, config: new[] { "sessionEndedSubtitleFontSize" }));
        // "warn" starts this title for 1000. "Where the warning sits" gets 900 from " warning".
        Add(E("text.bookingWarningsEnabled", "ScreenText", "Warn before a booking ends", "Show a banner over the game shortly before a booking's end time.",
            "On by default. Members have their own timing on Customers & members.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "booking", "warning", "time left", "end" }, config: new[] { "bookingWarningsEnabled" }));
        // For "first warning", this title gets 900 + 900 = 1800. The member "First warning" title
        // scores 1900 and ranks above it.
        Add(E("text.bookingFirstWarningMinutes", "ScreenText", "Booking: first warning", "The first banner shows this many minutes before the booking ends. 0 = off.",
            "It must be longer than the final countdown, or it never shows. A booking shorter than this warns as soon as the golfer taps Start.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "warning", "first", "minutes" }, config: new[] { "bookingFirstWarningMinutes" }));
        // "final countdown" gives this entry 900 + 900 = 1800. The member "Final countdown" entry
        // scores 1000 + 900 = 1900.
        Add(E("text.bookingFinalWarningMinutes", "ScreenText", "Booking: final countdown", "A live countdown shows for the last stretch of the booking. 0 = off.",
            "It stays on until the bay locks unless you set a time under 'Final countdown stays for'.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "warning", "countdown", "final" }, config: new[] { "bookingFinalWarningMinutes" }));
        // "position" reaches this entry only through its term, at 300. The help button's "Position
        // on screen" title scores 1000.
        Add(E("text.warningPosition", "ScreenText", "Where the warning sits", "Which corner, edge or the middle of the screen the banner appears in.",
            "Applies to booking and member warnings. Pick a spot away from the game's own scoreboard. The preview shows it.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "warning", "position", "corner", "where" }, config: new[] { "warningPosition" }));
        // "size" scores 900 here from " size". "warning size" scores 1000 + 900 = 1900.
        Add(E("text.warningSize", "ScreenText", "Warning size", "Small, medium or large banner.",
            "Larger is easier to read from the hitting area. Applies to booking and member warnings.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "warning", "size", "big" }, config: new[] { "warningSize" }));
        // A value of 0 is described as "until the session ends"; the catalogue only stores the
        // wording.
        Add(E("text.warningFirstSeconds", "ScreenText", "First warning stays for", "How many seconds the first banner stays up. 0 = until the session ends.",
            "The banner never takes a tap: taps go through to the game, so it hides by itself.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "warning", "duration", "seconds", "how long" }, config: new[] { "warningFirstSeconds" }));
        // "seconds" is not in this entry's terms, so it scores 100 from the short line. The
        // first-warning duration entry's term gives it 300.
        Add(E("text.warningFinalSeconds", "ScreenText", "Final countdown stays for", "How many seconds the final countdown stays up. 0 = until the session ends.",
            "0 is best for a countdown: it keeps showing until the bay locks.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "warning", "duration", "countdown" }, config: new[] { "warningFinalSeconds" }));
        // "minutes" scores 300 through the terms here and on "Booking: first warning", and the
        // booking entry comes earlier.
        Add(E("text.warningFirstText", "ScreenText", "First warning text", "The words on the first banner. {minutes} = time left, such as 10 min.",
            "Applies to booking and member warnings. Empty uses the default.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "warning", "text", "words", "minutes", "placeholder" }, config: new[] { "warningFirstText" },
            example: "\"Your session ends in {minutes}\" shows \"Your session ends in 10 min\""));
        // "{minutes}" with braces is found only in the short lines of this entry and the one
        // above, at 100 each. The earlier entry leads the tie.
        Add(E("text.warningFinalText", "ScreenText", "Final countdown text", "The words on the countdown. {minutes} = the live countdown, such as 1:59.",
            "Applies to booking and member warnings. Empty uses the default.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "warning", "text", "countdown", "placeholder" }, config: new[] { "warningFinalText" },
            example: "\"Time left: {minutes}\" shows \"Time left: 1:59\""));
        // "custom" starts this title for 1000. The splash custom message size entry also scores
        // 1000 and sorts ahead of it.
        Add(E("text.warningColorMode", "ScreenText", "Custom warning colours", "Off: the banner uses your highlight colour. On: you choose its background and text colours.",
            "Off follows the lock screen look, so changing the look changes the banner too.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "warning", "colour", "color", "custom" }, config: new[] { "warningColorMode" }));
        // "background" gets 900 from " background" in this title. "warning background" scores 1000
        // + 900 = 1900.
        Add(E("text.warningCustomBackground", "ScreenText", "Warning background colour", "The banner's background when custom colours are on.",
            "Pick a strong colour that stands out against the game, such as dark red for the final minutes.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "warning", "colour", "background" }, config: new[] { "warningCustomBackground" }));
        // ForConfigKey("warningCustomText") returns this entry. "text" scores 900 from " text" in
        // the title.
        Add(E("text.warningCustomText", "ScreenText", "Warning text colour", "The banner's text and clock colour when custom colours are on.",
            "Keep high contrast with the background: white on dark, dark on light.",
            "lock-screen-text", HelpModes.Reservation, terms: new[] { "warning", "colour", "text" }, config: new[] { "warningCustomText" }));

        // ------------------------------------------------------------- Video
        Add(E("video.localVideoPath", "Video", "Video file that plays", "The intro video the lock screen plays. Filled in after a download, or browse to your own.",
            "Browse copies the file into VelvaNor's Videos folder on this PC.",
            "intro-video", HelpModes.Both, terms: new[] { "video", "tutorial", "mp4", "file" }, config: new[] { "localVideoPath" }));
        // The setting key here, videoUrl, differs from the entry key. ForConfigKey("videoUrl")
        // returns this entry.
        Add(E("video.downloadVideo", "Video", "Get a video from YouTube", "Paste a YouTube link and download it once, so the bay plays it without internet.",
            "Only the downloaded file is played; the link is never streamed. The first download also fetches VelvaNor's download tools.",
            "intro-video", HelpModes.Both, terms: new[] { "youtube", "download", "link", "url" }, config: new[] { "videoUrl" }));
        // For "first time", " first" scores 900 and "time", inside "first-time", scores 800, 1700
        // in all. The Watch Tutorial button gets 300 + 300 from its term "first time".
        Add(E("video.autoPlayIntroForNewCustomers", "Video", "Play it for first-time golfers", "A golfer this bay hasn't seen (0 visits) watches the video before play. Returning golfers skip it.",
            "Their simulator starts loading while the video plays.",
            "intro-video", HelpModes.Reservation, terms: new[] { "new customer", "tutorial", "auto play", "first time" }, config: new[] { "autoPlayIntroForNewCustomers" }));
        // This entry lists two setting keys, and either one finds it through ForConfigKey.
        Add(E("video.instructions", "Video", "Instructions screen", "Adds a View Instructions button to the menu that shows a web page or PDF full screen.",
            "It closes by itself after the time you set and goes back to the menu.",
            "intro-video", HelpModes.Pin, terms: new[] { "instructions", "pdf", "web page", "menu button" }, config: new[] { "instructionsEnabled", "showInstructionsButton" }));
        // For "web page", this title scores 900 + 900 = 1800. The Web page entry below scores 1000
        // + 900 = 1900.
        Add(E("video.instructionsMode", "Video", "Show a web page or a PDF", "Choose whether the instructions screen shows a web page or a PDF file.",
            "A web page needs this PC to be online; a PDF does not.",
            "intro-video", HelpModes.Pin, terms: new[] { "instructions", "pdf", "url" }, config: new[] { "instructionsMode" }));
        Add(E("video.instructionsUrl", "Video", "Web page", "The web page the instructions screen shows. https:// is added if you leave it off.",
            "Use a page that works without signing in.",
            "intro-video", HelpModes.Pin, terms: new[] { "instructions", "url", "link" }, config: new[] { "instructionsUrl" }));
        // "pdf" starts this title for 1000. "Show a web page or a PDF" scores 900.
        Add(E("video.instructionsPdfPath", "Video", "PDF file", "The PDF the instructions screen shows. Browse copies it into VelvaNor's Videos folder.",
            "The PDF opens full screen on the kiosk.",
            "intro-video", HelpModes.Pin, terms: new[] { "instructions", "pdf", "file" }, config: new[] { "instructionsPdfPath" }));
        // "seconds" sits right after "(" in this title, so it scores 800, not 900.
        Add(E("video.instructionsDurationSeconds", "Video", "Close after (seconds)", "The instructions close by themselves after this many seconds, at least 5.",
            "Give golfers enough time to read the whole page.",
            "intro-video", HelpModes.Pin, terms: new[] { "instructions", "timeout", "seconds" }, config: new[] { "instructionsDurationSeconds" }));

        // ------------------------------------------------------------- Support
        Add(E("support.supportButtonEnabled", "Support", "Help button during play", "A small button floats over the simulator for the whole session so golfers can ask for help.",
            "Off by default. In staff-unlock mode it appears once the bay unlocks.",
            "in-session-help", HelpModes.Both, terms: new[] { "support", "help", "need help", "in-session" }, config: new[] { "supportButtonEnabled" }));
        // "label" reaches this entry only through its term, at 300. The custom button label titles
        // score 900.
        Add(E("support.supportButtonLabel", "Support", "Button text", "The words on the floating help button.",
            "Short words fit best, e.g. Need help?",
            "in-session-help", HelpModes.Both, terms: new[] { "support", "label" }, config: new[] { "supportButtonLabel" }));
        // "position" starts this title for 1000.
        Add(E("support.supportButtonPosition", "Support", "Position on screen", "Which corner or edge of the screen the help button sits in.",
            "Pick a spot that doesn't cover the game's own buttons.",
            "in-session-help", HelpModes.Both, terms: new[] { "support", "corner", "position" }, config: new[] { "supportButtonPosition" }));
        // "button" starts this title and "Button text", both at 1000. The earlier "Button text"
        // leads the tie.
        Add(E("support.supportButtonSize", "Support", "Button size", "Small, medium or large.",
            "Larger is easier to hit on a touchscreen from the hitting area.",
            "in-session-help", HelpModes.Both, terms: new[] { "support", "size" }, config: new[] { "supportButtonSize" }));
        // "opacity" scores 300 here from the terms. The splash text box opacity title scores 900.
        Add(E("support.supportButtonIdleOpacity", "Support", "See-through when not touched", "How solid the help button is when no one is touching it. Lower keeps it out of the game's way.",
            "It turns fully solid when touched.",
            "in-session-help", HelpModes.Both, terms: new[] { "support", "opacity", "transparency" }, config: new[] { "supportButtonIdleOpacity" }));
        // "fix" scores 300 through the terms. The connector repair entry, whose title starts with
        // "Fix", scores 1000.
        Add(E("support.supportMenuItems", "Support", "Help menu", "What golfers can pick from the help button, in your words. Each entry asks first, then runs one fix.",
            "The fixes on offer depend on what starts at Start: with Nothing only Show help works; GSPro only and VTrack can restart GSPro or its connector; the Uneekor options can also restart VIEW or everything. An empty menu shows one Contact Support entry.",
            "in-session-help", HelpModes.Both, terms: new[] { "support", "menu", "restart", "fix" }, config: new[] { "supportMenuItems" }));
        // There is no setting key here, so ForConfigKey never returns this entry. Only Get, Find,
        // ForPage and Search reach it.
        Add(E("support.menuItemMessage", "Support", "Question before it runs", "What the golfer is asked before the fix runs. Leave blank for the standard question.",
            "When the fix has finished the golfer reads the standard done message. If the fix fails, the golfer is asked to call your help number instead, or to ask staff if no number is set.",
            "in-session-help", HelpModes.Both, terms: new[] { "support", "done", "message", "confirm" }));
        // "contact" scores 900 from " contact" on this entry and the message below, and only 300
        // on the phone entry, through its terms.
        Add(E("support.supportHelpTitle", "Support", "Help and contact title", "The heading of the help and contact details at the bottom of the help menu.",
            "Show help entries open the same details.",
            "in-session-help", HelpModes.Both, terms: new[] { "support", "contact" }, config: new[] { "supportHelpTitle" }));
        // ForConfigKey("supportHelpBody") returns this entry, which ties with the title entry
        // above for "contact".
        Add(E("support.supportHelpBody", "Support", "Help and contact message", "A few words of help under that heading, e.g. where to find staff.",
            "Leave it empty to show only the title and number.",
            "in-session-help", HelpModes.Both, terms: new[] { "support", "contact" }, config: new[] { "supportHelpBody" }));
        // "phone" starts this title for 1000. The Member entry reaches 300 through its term, and
        // "sms" is found here only in the terms.
        Add(E("support.supportHelpPhone", "Support", "Phone or text number", "The number golfers should call or text. It is also shown when a fix fails.",
            "Use a number someone answers during opening hours.",
            "in-session-help", HelpModes.Both, terms: new[] { "support", "phone", "contact", "sms" }, config: new[] { "supportHelpPhone" }));

        // ------------------------------------------------------------- Buttons (2)
        Add(E("buttons.showReturningGolferButton", "Buttons", "Returning Golfer button", "Takes golfers who know the code straight to the number pad.",
            "Turn it off only if you give golfers another way to the number pad.",
            "menu-buttons", HelpModes.Pin, terms: new[] { "returning", "pin pad", "menu" }, config: new[] { "showReturningGolferButton" }));
        // "tutorial" scores 900 here from " Tutorial". The intro video file entry and Visits get
        // 300 from their terms.
        Add(E("buttons.showTutorialButton", "Buttons", "Watch Tutorial button", "Plays the intro video, then unlocks the bay — no code needed.",
            "Anyone who taps it gets in after the video, so turn it off if every golfer must get a code from staff first.",
            "menu-buttons", HelpModes.Pin, terms: new[] { "tutorial", "first time", "video", "menu" }, config: new[] { "showTutorialButton" }));
        // This adds four entries per custom button, for buttons 1 and 2. Raising the upper bound
        // adds more buttons' help without any other change here.
        for (var n = 1; n <= 2; n++)
        {
            // Keys and setting keys include n, so each pass adds distinct keys. Without n, the
            // dictionary build would fail on duplicates.
            Add(E($"buttons.showCustomButton{n}", "Buttons", $"Custom button {n}", "Adds a menu button that opens a program, website, video, PDF or picture.",
                "Programs, websites, PDFs and pictures unlock the bay when they open; a video plays and returns to the menu.",
                "menu-buttons", HelpModes.Pin, terms: new[] { "custom button", "menu" }, config: new[] { $"showCustomButton{n}" }));
            // Both passes give this label entry a title with " label", which scores 900 for
            // "label".
            Add(E($"buttons.customButton{n}Label", "Buttons", $"Custom button {n} label", "The words on the button.",
                "Say what it opens, e.g. Food menu.",
                "menu-buttons", HelpModes.Pin, terms: new[] { "custom button", "label" }, config: new[] { $"customButton{n}Label" }));
            // For "custom button 2", only the n = 2 entries match every word. On n = 1 the word
            // "2" is in no field, so those entries are dropped.
            Add(E($"buttons.customButton{n}ActionType", "Buttons", $"Custom button {n}: what it does", "Start a program, open a website, play a video, open a PDF or show a picture.",
                "The target below must match: a website needs http:// or https://, a program must be an .exe.",
                "menu-buttons", HelpModes.Pin, terms: new[] { "custom button", "action" }, config: new[] { $"customButton{n}ActionType" }));
            // "target" scores 900 from " target" in the title, and "url" scores 300 through the
            // terms, on both passes.
            Add(E($"buttons.customButton{n}Target", "Buttons", $"Custom button {n} target", "The file or web address it opens. VelvaNor refuses one that doesn't match what it does.",
                "Files must exist on this PC.",
                "menu-buttons", HelpModes.Pin, terms: new[] { "custom button", "target", "path", "url" }, config: new[] { $"customButton{n}Target" }));
        }

        // ------------------------------------------------------------- Security
        Add(E("security.adminPassword", "Security", "Admin password", "Opens this Admin panel and Manager Override. Leave blank to keep the current one.",
            "Admin makes you change the default admin123 at sign-in. It is stored scrambled, never as plain text. Five wrong tries in a row (Admin, Manager Override or the tray) pause entry, for longer each time, up to 15 minutes.",
            "security", HelpModes.Both, terms: new[] { "password", "login", "admin123" }, config: new[] { "adminPassword" }));
        // This is Pin-only, so a reservation-mode search leaves it out even though other Security
        // entries are Both.
        Add(E("security.unlockCode", "Security", "4-digit unlock code", "The 4 digits golfers type to unlock the bay. Leave blank to keep the current code.",
            "It must be exactly 4 digits. Admin makes you change the default 1234 at sign-in. Five wrong codes in a row pause the keypad, for longer each time, up to 15 minutes.",
            "security", HelpModes.Pin, terms: new[] { "pin", "code", "1234", "unlock" }, config: new[] { "unlockCode" }));
        // "manager override" ties at 1900 with the Dashboard override entry, which comes earlier
        // in the catalogue.
        Add(E("security.showManagerOverrideButton", "Security", "Manager Override button", "Puts a small staff button on the lock screen. It asks for the admin password, then unlocks.",
            "After an override the bay stays unlocked, with lockdown relaxed, until you lock it again from Admin or the tray icon.",
            "security", HelpModes.Both, terms: new[] { "manager override", "staff", "unlock" }, config: new[] { "showManagerOverrideButton" }));
        // ForConfigKey("managerOverrideButtonText") returns this entry. "label" scores 300 here
        // through the terms.
        Add(E("security.managerOverrideButtonText", "Security", "Manager Override button text", "The words on the staff button.",
            "Golfers see it too, so keep it plain, e.g. Staff.",
            "security", HelpModes.Both, terms: new[] { "manager override", "label" }, config: new[] { "managerOverrideButtonText" }));

        // ------------------------------------------------------------- Backup
        Add(E("backup.export", "Backup", "Export settings", "Saves this bay's settings to a file you can import on another bay. No passwords or licence.",
            "The file holds the look, words, timings and how sessions start. Pictures and videos are not inside it.",
            "backup", HelpModes.Both, terms: new[] { "export", "profile", "copy", "clone", "velvanorprofile" }));
        // "import" starts three titles: Catch up, Import CSV and this one. All score 1000, and
        // catalogue order puts this entry last.
        Add(E("backup.import", "Backup", "Import settings", "Copies settings from a profile file onto this bay. Its passwords, licence and calendars stay.",
            "Afterwards connect Google, choose this bay's calendar and tick the other bays, then save.",
            "backup", HelpModes.Both, terms: new[] { "import", "profile", "copy", "clone", "restore" }));

        // ------------------------------------------------------------- Licence
        Add(E("licence.activationEmail", "Licence", "Send code", "Type the email your VelvaNor licence was bought with, then Send code. We email a 6-digit code to that address.",
            "Without a licence the lock screen shows Activation Required. The bay re-checks with licensing.example once a day and keeps working up to 7 days offline.",
            "licensing", HelpModes.Both, terms: new[] { "activate", "license", "licence", "email" }, config: new[] { "activationEmail" }));
        // This entry has no setting key. "code" scores 900 here and on the 4-digit unlock code
        // entry, which comes earlier.
        Add(E("licence.activationCode", "Licence", "Activation code", "Type the 6-digit code from the email, then Activate. The code works on this PC only, for 10 minutes.",
            "No email? Check spam, then Send a new code. Five wrong codes cancel it.",
            "licensing", HelpModes.Both, terms: new[] { "activate", "code", "license", "licence", "email" }));
        // "check" scores 300 through the terms here and on Test connection, which leads the tie.
        Add(E("licence.verify", "Licence", "Verify", "Asks licensing.example about this PC's licence again now.",
            "Use it after renewing, or when the licence shows a warning.",
            "licensing", HelpModes.Both, terms: new[] { "license", "check", "refresh" }));
        // For "activate", this title scores 800, because the word sits inside "Deactivate". The
        // two activation entries reach only 300, since "Activation" does not contain "activate".
        Add(E("licence.deactivate", "Licence", "Deactivate", "Frees this PC's licence so you can use it on another PC. The lock screen stops working here.",
            "Do it before replacing or wiping this PC.",
            "licensing", HelpModes.Both, terms: new[] { "license", "move", "transfer", "release" }));
        // This entry lists machineId as a setting key, so ForConfigKey("machineId") returns it.
        Add(E("licence.machineId", "Licence", "Machine ID", "This PC's identity for the licence. Support may ask for it.",
            "A licence belongs to one Machine ID, so it can't be copied to another PC.",
            "licensing", HelpModes.Both, terms: new[] { "license", "hardware", "id" }, config: new[] { "machineId" }));
        // This entry sits on the Licence page but points at the install docs topic. Page and docs
        // need not match.
        Add(E("licence.update", "Licence", "Update software", "Checks licensing.example for a newer VelvaNor and installs it. Save your changes first.",
            "Installing needs Windows admin approval, and Admin closes while it runs.",
            "install", HelpModes.Both, terms: new[] { "update", "upgrade", "version", "install" }));

        // This list becomes All and is never added to afterwards, so lookups, page lists and
        // search all see the same fixed set.
        return list;
    }
}
