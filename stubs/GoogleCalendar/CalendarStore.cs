// STAND-IN for Google Calendar's servers: the calendars of the Google.Apis.Calendar.v3 stand-in,
// kept as one JSON file per calendar in the folder named by VELVANOR_CALENDAR_DIR. A file is
// "<calendar id>.json" and holds the calendar-list fields and its entries in the API's JSON shape:
//   {"id": "bay2@example.com", "summary": "Bay 2", "primary": false, "accessRole": "owner",
//    "items": [{"id": "e1", "status": "confirmed", "summary": "Jane Doe - Bay 2",
//               "start": {"dateTime": "2026-12-14T15:00:00Z"}, "end": {"dateTime": "..."},
//               "attendees": [{"email": "jane@example.com", "displayName": "Jane Doe"}],
//               "extendedProperties": {"private": {"velvanor_arrived": "..."}}}]}
// Entries are single events (no recurrence rules); a deleted entry stays with status "cancelled".
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Google.Apis.Calendar.v3.Data;

namespace Google.Apis.Calendar.v3;

internal static class CalendarStore
{
    /// <summary>The environment variable naming the folder of calendar files.</summary>
    public const string FolderVariable = "VELVANOR_CALENDAR_DIR";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly object Gate = new();

    private sealed class StoredCalendar : CalendarListEntry
    {
        public List<Event>? Items { get; set; }
    }

    private static string Folder =>
        Environment.GetEnvironmentVariable(FolderVariable) is { Length: > 0 } folder
            ? folder
            : throw new InvalidOperationException(FolderVariable + " is not set: it names the folder of the calendar files.");

    private static string FileOf(string calendarId) => Path.Combine(Folder, calendarId + ".json");

    /// <summary>Every calendar file in the folder, by file name.</summary>
    public static IList<CalendarListEntry> ListCalendars()
    {
        if (!Directory.Exists(Folder)) return new List<CalendarListEntry>();
        return Directory.GetFiles(Folder, "*.json").Order(StringComparer.Ordinal)
            .Select(f => Read(f, Path.GetFileNameWithoutExtension(f)))
            .Select(c => new CalendarListEntry
            {
                Id = c.Id, Summary = c.Summary, SummaryOverride = c.SummaryOverride,
                Primary = c.Primary, AccessRole = c.AccessRole,
            })
            .ToList<CalendarListEntry>();
    }

    /// <summary>One page of a calendar's entries that overlap the request's window.</summary>
    public static Events ListEvents(EventsResource.ListRequest request)
    {
        // As the API: ordering by start time is only offered over single events.
        if (request.OrderBy == EventsResource.ListRequest.OrderByEnum.StartTime && request.SingleEvents != true)
            throw Error(HttpStatusCode.BadRequest, "The requested ordering is not available for the particular query.");

        IEnumerable<Event> entries = (Read(FileOf(request.CalendarId), request.CalendarId).Items ?? new List<Event>())
            .Where(e => request.ShowDeleted == true || e.Status != "cancelled")
            .Where(e => request.TimeMinDateTimeOffset is not { } min || When(e.End) > min)
            .Where(e => request.TimeMaxDateTimeOffset is not { } max || When(e.Start) < max);
        if (request.OrderBy == EventsResource.ListRequest.OrderByEnum.StartTime)
            entries = entries.OrderBy(e => When(e.Start));

        // The page token is the number of entries already handed out.
        List<Event> all = entries.ToList();
        int skip = string.IsNullOrEmpty(request.PageToken) ? 0 : int.Parse(request.PageToken);
        int take = request.MaxResults ?? 250;
        return new Events
        {
            Items = all.Skip(skip).Take(take).ToList(),
            NextPageToken = skip + take < all.Count ? (skip + take).ToString() : null,
        };
    }

    /// <summary>Merges the body's private extended properties into the stored entry, rewriting
    /// the file (other content of the file is kept as it is).</summary>
    public static Event Patch(string calendarId, string eventId, Event body)
    {
        lock (Gate)
        {
            string file = FileOf(calendarId);
            if (!File.Exists(file)) throw Error(HttpStatusCode.NotFound, "Not Found");
            JsonNode doc = JsonNode.Parse(File.ReadAllText(file))!;
            JsonNode entry = doc["items"]?.AsArray().FirstOrDefault(e => (string?)e?["id"] == eventId)
                ?? throw Error(HttpStatusCode.NotFound, "Not Found");

            foreach ((string key, string value) in body.ExtendedProperties?.Private__ ?? new Dictionary<string, string>())
            {
                JsonNode properties = entry["extendedProperties"] ??= new JsonObject();
                JsonNode own = properties["private"] ??= new JsonObject();
                own[key] = value;
            }

            // Written whole to a temporary file first, so a reader never sees half a calendar.
            File.WriteAllText(file + ".tmp", doc.ToJsonString(Json));
            File.Move(file + ".tmp", file, overwrite: true);
            return entry.Deserialize<Event>(Json)!;
        }
    }

    private static StoredCalendar Read(string file, string calendarId)
    {
        lock (Gate)
        {
            if (!File.Exists(file)) throw Error(HttpStatusCode.NotFound, "Not Found");
            StoredCalendar calendar = JsonSerializer.Deserialize<StoredCalendar>(File.ReadAllText(file), Json)!;
            calendar.Id ??= calendarId;
            return calendar;
        }
    }

    /// <summary>A timed entry's instant; an all-day entry counts from midnight UTC of its date.</summary>
    private static DateTimeOffset When(EventDateTime? time) =>
        time?.DateTimeDateTimeOffset
        ?? (time?.Date is { } date ? DateTimeOffset.Parse(date + "T00:00:00Z", System.Globalization.CultureInfo.InvariantCulture) : DateTimeOffset.MinValue);

    private static GoogleApiException Error(HttpStatusCode status, string message) =>
        new("calendar", message) { HttpStatusCode = status };
}
