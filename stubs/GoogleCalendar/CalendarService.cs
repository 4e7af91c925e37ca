// STAND-IN for the Google.Apis.Calendar.v3 client: CalendarService with the calls
// GoogleCalendarService makes (CalendarList.List, Events.List, Events.Patch). Google's servers
// can't be had, so each request is answered from the calendar files of CalendarStore instead of
// over HTTP. The real Google.Apis package supplies BaseClientService and the credential plumbing.
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3;

/// <summary>The Calendar API client.</summary>
public class CalendarService : BaseClientService
{
    public CalendarService(Initializer initializer) : base(initializer)
    {
        CalendarList = new CalendarListResource();
        Events = new EventsResource();
    }

    /// <summary>OAuth scopes of the Calendar API.</summary>
    public static class Scope
    {
        /// <summary>See, edit, share and delete all the calendars the account can reach.</summary>
        public const string Calendar = "https://www.googleapis.com/auth/calendar";
    }

    public virtual CalendarListResource CalendarList { get; }

    public virtual EventsResource Events { get; }

    public override string Name => "calendar";

    /// <summary>Empty: requests never leave this machine.</summary>
    public override string BaseUri => "";

    public override string BasePath => "";

    public override IList<string> Features => Array.Empty<string>();
}

/// <summary>The account's calendar list.</summary>
public class CalendarListResource
{
    public virtual ListRequest List() => new();

    public class ListRequest
    {
        public Task<Data.CalendarList> ExecuteAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(new Data.CalendarList { Items = CalendarStore.ListCalendars() });
        }
    }
}

/// <summary>The entries of one calendar.</summary>
public class EventsResource
{
    public virtual ListRequest List(string calendarId) => new(calendarId);

    /// <summary>Changes only what <paramref name="body"/> carries (here: its private extended properties).</summary>
    public virtual PatchRequest Patch(Data.Event body, string calendarId, string eventId) => new(body, calendarId, eventId);

    public class ListRequest
    {
        public ListRequest(string calendarId) => CalendarId = calendarId;

        public string CalendarId { get; }

        /// <summary>Entries ending after this time.</summary>
        public DateTimeOffset? TimeMinDateTimeOffset { get; set; }

        /// <summary>Entries starting before this time.</summary>
        public DateTimeOffset? TimeMaxDateTimeOffset { get; set; }

        /// <summary>Recurring entries as their single instances; ordering by start needs it.</summary>
        public bool? SingleEvents { get; set; }

        public OrderByEnum? OrderBy { get; set; }

        /// <summary>Entries per page; 250 when unset.</summary>
        public int? MaxResults { get; set; }

        /// <summary>Whether cancelled entries are returned too.</summary>
        public bool? ShowDeleted { get; set; }

        /// <summary>The previous page's NextPageToken; null for the first page.</summary>
        public string? PageToken { get; set; }

        public enum OrderByEnum { StartTime }

        public Task<Data.Events> ExecuteAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(CalendarStore.ListEvents(this));
        }
    }

    public class PatchRequest
    {
        private readonly Data.Event _body;
        private readonly string _calendarId, _eventId;

        public PatchRequest(Data.Event body, string calendarId, string eventId)
        {
            _body = body; _calendarId = calendarId; _eventId = eventId;
        }

        /// <summary>Writes the change into the calendar file and returns the changed entry.</summary>
        public Task<Data.Event> ExecuteAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(CalendarStore.Patch(_calendarId, _eventId, _body));
        }
    }
}
