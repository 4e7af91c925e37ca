using System.Reflection;
using System.Text.Json;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Calendar.v3;
using Google.Apis.Util.Store;
using VelvaNor.Common;
using Xunit;

namespace VelvaNor.Tests;

/// <summary>
/// Booking sync over the calendar stand-in: calendar files in a temporary folder, the machine-wide
/// config.json and customers.db set up here and put back afterwards.
/// </summary>
public class BookingSyncTests : IDisposable
{
    private const string Bay = "bay2@calendar.test";
    private readonly string _calendars = Directory.CreateTempSubdirectory("velvanor-calendars-").FullName;
    private readonly RealConfigFiles _realConfig = new();
    private readonly DateTime _now = DateTime.UtcNow;

    public BookingSyncTests()
    {
        Environment.SetEnvironmentVariable("VELVANOR_CALENDAR_DIR", _calendars);
        GoogleCalendarService.DeleteTokens();
        ClearCustomerDatabase();
    }

    public void Dispose()
    {
        GoogleCalendarService.DeleteTokens();
        _realConfig.Dispose();
        Directory.Delete(_calendars, true);
    }

    internal static void ClearCustomerDatabase()
    {
        CustomerDatabase.Initialize();
        foreach (Customer c in CustomerDatabase.GetAllCustomers()) CustomerDatabase.DeleteCustomer(c.Id);
        CustomerDatabase.DeleteOldEvents(TimeSpan.FromDays(-3650));
    }

    private void WriteCalendar(string id, params object[] items) =>
        File.WriteAllText(Path.Combine(_calendars, id + ".json"),
            JsonSerializer.Serialize(new { id, summary = id, accessRole = "owner", items }));

    private object Entry(string id, string summary, int hoursAhead, string? email = null, string? name = null,
        string? description = null, string status = "confirmed") => new
    {
        id, status, summary, description,
        start = new { dateTime = _now.AddHours(hoursAhead).ToString("o") },
        end = new { dateTime = _now.AddHours(hoursAhead + 1).ToString("o") },
        attendees = email == null ? null : new[] { new { email, displayName = name } },
    };

    /// <summary>Google's sign-in is not rebuilt here: the token it would have stored, valid for a day.</summary>
    private static async Task<GoogleCalendarService> SignedInAsync()
    {
        await new ProtectedFileDataStore(GoogleCalendarService.GetTokenDir()).StoreAsync("user", new TokenResponse
        {
            AccessToken = "access", RefreshToken = "refresh", Scope = CalendarService.Scope.Calendar,
            ExpiresInSeconds = 86400, IssuedUtc = DateTime.UtcNow,
        });
        var gcal = new GoogleCalendarService("client", "secret");
        await gcal.AuthorizeAsync();
        return gcal;
    }

    /// <summary>
    /// A poller for this bay's calendar, holding a signed-in client as it does after its first
    /// connect (a new connect refreshes the token at Google's sign-in server, which can't be had).
    /// </summary>
    private static async Task<CalendarPoller> PollerAsync(string calendarId, string bayTitle = "", string stripWords = "")
    {
        var cfg = new AppConfig { MyBayCalendarId = calendarId, MyBayTitleName = bayTitle, CustomerNameStripWords = stripWords };
        cfg.Save();
        var poller = new CalendarPoller(cfg);
        typeof(CalendarPoller).GetField("_gcal", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(poller, await SignedInAsync());
        return poller;
    }

    private List<string> MyBayEventIds() =>
        CustomerDatabase.GetMyBayEventsStartingBetween(_now, _now.AddDays(1)).Select(e => e.GoogleEventId).ToList();

    [Fact]
    public async Task Pass_UpsertsCustomersAndThisBaysEvents_AndStampsOk()
    {
        WriteCalendar(Bay,
            Entry("e2", "14:00 - Bob Smith - Bay 2", 4, description: "Customer: Bob Smith\nPhone: 555 010 9911"),
            Entry("e1", "Booking", 2, "Jane.Doe@Example.com", "Jane Doe VIP", "Phone: +1 (555) 010-4477"),
            Entry("e3", "Cancelled booking", 3, "gone@example.com", status: "cancelled"));
        using CalendarPoller poller = await PollerAsync(Bay, stripWords: "VIP");

        await poller.PollOnceAsync();

        Assert.Equal(new[] { "e1", "e2" }, MyBayEventIds());
        Customer jane = CustomerDatabase.GetCustomerByEmail("jane.doe@example.com")!;
        Assert.Equal(("Jane", "Doe"), (jane.FirstName, jane.LastName));
        Assert.Equal(jane.Id, CustomerDatabase.GetCustomerByPhone("555-010-4477")!.Id);
        Assert.Equal("Bob Smith", CustomerDatabase.GetCustomerByPhone("(555) 010-9911")!.FullName);
        Assert.Null(CustomerDatabase.GetCustomerByEmail("gone@example.com"));
        AppConfig saved = AppConfig.Load();
        Assert.Equal(("ok", 2), (saved.CalendarLastSyncStatus, saved.CalendarLastSyncEventCount));
        Assert.Equal(saved.CalendarLastSyncIso, saved.CalendarLastOkSyncIso);
    }

    [Fact]
    public async Task Pass_ReadsEveryPage_OfALongCalendar()
    {
        // The sync asks for 250 entries a page.
        WriteCalendar(Bay, Enumerable.Range(1, 260).Select(i => Entry("p" + i, "Booking", i)).ToArray());
        using CalendarPoller poller = await PollerAsync(Bay);

        await poller.PollOnceAsync();

        Assert.Equal(260, AppConfig.Load().CalendarLastSyncEventCount);
        Assert.Equal("p260", Assert.Single(CustomerDatabase.GetMyBayEventsStartingBetween(_now.AddHours(259.5), _now.AddHours(261))).GoogleEventId);
    }

    [Fact]
    public async Task EventRemovedFromTheCalendar_IsGoneAfterTheNextPass()
    {
        WriteCalendar(Bay, Entry("e1", "Jane - Bay 2", 2), Entry("e2", "Bob - Bay 2", 3));
        using CalendarPoller poller = await PollerAsync(Bay);
        await poller.PollOnceAsync();
        Assert.Equal(new[] { "e1", "e2" }, MyBayEventIds());

        // Deleting an entry leaves it on the calendar as cancelled.
        WriteCalendar(Bay, Entry("e1", "Jane - Bay 2", 2, status: "cancelled"), Entry("e2", "Bob - Bay 2", 3));
        await poller.PollOnceAsync();

        Assert.Equal(new[] { "e2" }, MyBayEventIds());
    }

    [Fact]
    public async Task SharedCalendar_KeepsOnlyEntriesTitledForThisBay()
    {
        WriteCalendar(Bay,
            Entry("mine", "Jane Doe - Bay 2.", 2),
            Entry("bay12", "Bob - Bay 12", 2),
            Entry("bay3", "Ann - Bay 3", 3));
        using CalendarPoller poller = await PollerAsync(Bay, bayTitle: "Bay 2");

        await poller.PollOnceAsync();

        Assert.Equal(new[] { "mine" }, MyBayEventIds());
        Assert.Contains(ActivityLog.ReadRecent(5), e => e.EventType == "calendar.bay_filter"
            && e.Message.Contains("1 booking(s) for \"Bay 2\" · 2 for other bays"));
    }

    [Fact]
    public async Task FailingPass_StampsTheError_AndLogsIt()
    {
        // Never signed in: the poller's own connect finds no tokens.
        var cfg = new AppConfig { MyBayCalendarId = Bay };
        cfg.Save();
        using (var unconnected = new CalendarPoller(cfg))
            await unconnected.PollOnceAsync();
        Assert.Equal("error: not connected", AppConfig.Load().CalendarLastSyncStatus);

        // Signed in, but the calendar is not there.
        using CalendarPoller poller = await PollerAsync("missing@calendar.test");
        await poller.PollOnceAsync();

        Assert.StartsWith("error: all calendars failed — missing@calendar.test: ", AppConfig.Load().CalendarLastSyncStatus);
        ActivityLogEntry logged = ActivityLog.ReadRecent(5).First(e => e.EventType == "calendar.sync");
        Assert.Equal(Severity.Warn, logged.Severity);
        Assert.Contains("missing@calendar.test", logged.Message);
    }

    [Fact]
    public async Task ArrivedMarker_IsWrittenToTheCalendar_AndRaisesTheVisitCount()
    {
        WriteCalendar(Bay, Entry("e1", "Jane - Bay 2", 2, "jane@example.com", "Jane Doe"));
        using CalendarPoller poller = await PollerAsync(Bay);
        await poller.PollOnceAsync();
        Assert.Equal(0, CustomerDatabase.GetCustomerByEmail("jane@example.com")!.TimesArrived);

        using GoogleCalendarService gcal = await SignedInAsync();
        DateTime arrived = DateTime.UtcNow;
        await gcal.WriteArrivedMarkerAsync(Bay, "e1", arrived);
        UpcomingEvent read = (await gcal.PollEventsAsync(Bay, true, _now, _now.AddDays(1))).Single();
        Assert.Equal(arrived.ToString("o"), read.ArrivedMarker);

        await poller.PollOnceAsync();
        Assert.Equal(1, CustomerDatabase.GetCustomerByEmail("jane@example.com")!.TimesArrived);
        await poller.PollOnceAsync();
        Assert.Equal(1, CustomerDatabase.GetCustomerByEmail("jane@example.com")!.TimesArrived);
    }

    [Fact]
    public void SyncSummary_ListsBookingsSoonestFirst_MaskedAndBounded()
    {
        var events = new[]
        {
            new UpcomingEvent { Summary = "Late jane@example.com", StartTime = _now.AddHours(3), EndTime = _now.AddHours(4) },
            new UpcomingEvent { Summary = "Early +1 555 010 4477", StartTime = _now.AddHours(1), EndTime = _now.AddHours(2), IsMyBay = true },
        };

        string line = CalendarSyncSummary.Describe(events);

        Assert.StartsWith("Early ***4477 (", line);
        Assert.Contains(", this bay); Late j***@example.com (", line);
        Assert.EndsWith(", other bay)", line);
        Assert.EndsWith("; +1 more", CalendarSyncSummary.Describe(events, line.Length - 1));
    }

    [Fact]
    public async Task TokenStore_KeepsTokensProtected_AndMigratesGooglesPlainFiles()
    {
        string folder = GoogleCalendarService.GetTokenDir();
        var token = new TokenResponse { AccessToken = "plain-access", RefreshToken = "plain-refresh" };
        await new FileDataStore(folder, true).StoreAsync("user", token);
        File.WriteAllText(Path.Combine(folder, "half-written.tmp"), "{}");

        ProtectedFileDataStore.MigrateFolder(folder);

        Assert.Equal("{}", File.ReadAllText(Path.Combine(folder, "half-written.tmp")));
        string[] files = Directory.GetFiles(folder).Where(f => !f.EndsWith(".tmp")).ToArray();
        Assert.DoesNotContain("plain-access", File.ReadAllText(Assert.Single(files)));
        var store = new ProtectedFileDataStore(folder);
        Assert.Equal("plain-refresh", (await store.GetAsync<TokenResponse>("user")).RefreshToken);
        await store.DeleteAsync<TokenResponse>("user");
        Assert.Null(await store.GetAsync<TokenResponse>("user"));
        Assert.False(GoogleCalendarService.TokensExist());
    }
}
