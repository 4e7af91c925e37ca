// STAND-IN for the Google.Apis.Calendar.v3 data classes: only the properties GoogleCalendarService
// reads or sets. They are also the shape of the local calendar files (CalendarStore.cs), named as
// in the Calendar API's JSON ("dateTime", "extendedProperties": {"private": {...}}).
using System.Globalization;
using System.Text.Json.Serialization;

namespace Google.Apis.Calendar.v3.Data;

/// <summary>One calendar in the account's calendar list.</summary>
public class CalendarListEntry
{
    public string? Id { get; set; }
    public string? Summary { get; set; }
    /// <summary>The account's own name for the calendar, when it gave one.</summary>
    public string? SummaryOverride { get; set; }
    public bool? Primary { get; set; }
    /// <summary>"owner", "writer", "reader" or "freeBusyReader".</summary>
    public string? AccessRole { get; set; }
}

/// <summary>The answer to CalendarList.List.</summary>
public class CalendarList
{
    public IList<CalendarListEntry>? Items { get; set; }
}

/// <summary>One page of Events.List.</summary>
public class Events
{
    public IList<Event>? Items { get; set; }
    /// <summary>Null on the last page.</summary>
    public string? NextPageToken { get; set; }
}

/// <summary>One calendar entry.</summary>
public class Event
{
    public string? Id { get; set; }
    /// <summary>"confirmed", "tentative" or "cancelled".</summary>
    public string? Status { get; set; }
    public string? Summary { get; set; }
    public string? Description { get; set; }
    public EventDateTime? Start { get; set; }
    /// <summary>Exclusive.</summary>
    public EventDateTime? End { get; set; }
    public IList<EventAttendee>? Attendees { get; set; }
    public ExtendedPropertiesData? ExtendedProperties { get; set; }

    /// <summary>Properties an application keeps on the entry.</summary>
    public class ExtendedPropertiesData
    {
        /// <summary>Seen only by the application's own copy of the entry.</summary>
        [JsonPropertyName("private")]
        public IDictionary<string, string>? Private__ { get; set; }
    }
}

/// <summary>A timed start or end ("dateTime") or, for an all-day entry, a date only ("date").</summary>
public class EventDateTime
{
    /// <summary>RFC 3339 text, e.g. "2026-12-14T15:00:00Z".</summary>
    [JsonPropertyName("dateTime")]
    public string? DateTimeRaw { get; set; }

    /// <summary>"yyyy-MM-dd", set instead of the time on all-day entries.</summary>
    public string? Date { get; set; }

    /// <summary><see cref="DateTimeRaw"/> parsed; null on an all-day entry.</summary>
    [JsonIgnore]
    public DateTimeOffset? DateTimeDateTimeOffset =>
        DateTimeRaw == null ? null : DateTimeOffset.Parse(DateTimeRaw, CultureInfo.InvariantCulture);
}

public class EventAttendee
{
    public string? Email { get; set; }
    public string? DisplayName { get; set; }
    /// <summary>True on the attendee who organises the entry.</summary>
    public bool? Organizer { get; set; }
}
