namespace VelvaNor.Common;

/// <summary>
/// One golfer the system knows about. <see cref="IsMember"/> marks a member; everyone else
/// is an ordinary customer.
/// </summary>
public class Customer
{
  /// <summary>
  /// As typed — expect formatting characters. Lookups must normalize first
  /// (<see cref="PhoneHelper.Normalize"/>).
  /// </summary>
  public string Phone { get; set; } = "";

  public int TimesArrived { get; set; }

  /// <summary>
  /// Treated as UTC: LastVisitText converts it with ToLocalTime, which also treats an Unspecified
  /// value as UTC.
  /// </summary>
  public DateTime? LastVisit { get; set; }

  public bool IsMember { get; set; }

  public string Email { get; set; } = "";

  public string FirstName { get; set; } = "";

  public string LastName { get; set; } = "";

  public string Notes { get; set; } = "";

  /// <summary>"csv_import", "calendar", or "manual" — where this row originally came from.</summary>
  public string Source { get; set; } = "manual";

  /// <summary>
  /// Stamped with the construction time, in UTC.
  /// </summary>
  public DateTime FirstSeen { get; set; } = DateTime.UtcNow;

  public long Id { get; set; }

  /// <summary>
  /// Trim drops the joining space when either name is empty, so "Ann" and "" give "Ann".
  /// </summary>
  public string FullName => (FirstName + " " + LastName).Trim();

  /// <summary>
  /// <see cref="Phone"/> formatted for display via <see cref="PhoneHelper.Display"/>.
  /// <b>Do not compare or look up against this</b> — it isn't normalized.
  /// </summary>
  public string PhoneDisplay => PhoneHelper.Display(Phone);

  /// <summary>"Member" or an empty string for an ordinary customer.</summary>
  public string MemberText => IsMember ? "Member" : "";

  /// <summary><see cref="LastVisit"/> rendered in local time; empty for someone who has never
  /// visited.</summary>
  public string LastVisitText => LastVisit is { } d ? d.ToLocalTime().ToString("MMM d, yyyy") : "";

  /// <summary>
  /// A Source value not listed here is shown exactly as stored.
  /// </summary>
  public string SourceText => Source switch
  {
    "csv_import" => "CSV import",
    "calendar" => "Calendar",
    "manual" => "Added by hand",
    _ => Source,
  };
}

/// <summary>
/// A booking read off the Google Calendar, keyed by <see cref="GoogleEventId"/>.
/// </summary>
public class UpcomingEvent
{
  /// <summary>Google's id for the event.</summary>
  public string GoogleEventId { get; set; } = "";

  /// <summary>Which calendar this row was read from.</summary>
  public string GoogleCalendarId { get; set; } = "";

  public string AttendeePhone { get; set; } = "";

  public string AttendeeEmail { get; set; } = "";

  public string AttendeeName { get; set; } = "";

  public string Summary { get; set; } = "";

  public DateTime StartTime { get; set; }

  public DateTime EndTime { get; set; }

  /// <summary>Whether this booking is for this bay.</summary>
  public bool IsMyBay { get; set; }

  /// <summary>Marks that this booking has been matched to an arrival; empty when it never has.</summary>
  public string ArrivedMarker { get; set; } = "";

  /// <summary>When this row was last (re)written.</summary>
  public DateTime LastSynced { get; set; } = DateTime.UtcNow;
}
