using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Mivatix.Exporting.Calendar;

/// <summary>
/// Represents a ICal calendar event.
/// </summary>
public sealed class CalendarEvent
{
    private DateTime _DTStart;

    private DateTime? _DTEnd;

    private string _UID = string.Empty;

    private string _Summary = string.Empty;

    private string _Organizer = string.Empty;

    private string _Location = string.Empty;

    private string _Description = string.Empty;

    private string _URL = string.Empty;

    private PriorityLevel _Priority = PriorityLevel.Normal;

    private readonly List<CalendarAlarm> _Alarms = new List<CalendarAlarm>();

    public string UID { get { return _UID; } set { _UID = value; } }
    public DateTime Start { get { return _DTStart; } set { _DTStart = value; } }
    public DateTime? End { get { return _DTEnd; } set { _DTEnd = value; } }
    public string Summary { get { return _Summary; } set { _Summary = value; } }
    public string Organizer { get { return _Organizer; } set { _Organizer = value; } }
    public string Location { get { return _Location; } set { _Location = value; } }
    public string Description { get { return _Description; } set { _Description = value; } }
    public string URL { get { return _URL; } set { _URL = value; } }
    public PriorityLevel Priority { get { return _Priority; } set { _Priority = value; } }
    public List<CalendarAlarm> Alarms => _Alarms;
    public enum PriorityLevel
    {
        Low = 1
        ,
        Normal = 5
        ,
        High = 9
    }

    /// <summary>
    /// T and Z are literal characters in this pattern. Values are converted to UTC first, so the
    /// trailing Z matches.
    /// </summary>
    private const string DATE_TIME_FORMAT = "yyyyMMddTHHmmssZ";
    private const string DATE_TIME_FORMAT_ALL_DAY = "yyyyMMdd";

    /// <summary>
    /// Initializes a new instance of the <see cref="CalendarEvent" /> class.
    /// </summary>
    /// <param name="uid">The unique identifier.</param>
    /// <param name="start">The start.</param>
    /// <param name="end">The end.</param>
    /// <param name="summary">The summary.</param>
    /// <param name="organizer">The organizer.</param>
    /// <param name="location">The location.</param>
    /// <param name="description">The description.</param>
    public CalendarEvent(string uid, DateTime start, DateTime? end, string summary, string organizer, string location, string description)
    {
        _UID = uid;
        _DTStart = start;
        _DTEnd = end;
        _Summary = summary;
        _Organizer = organizer;
        _Location = location;
        _Description = description;
    }

    /// <summary>
    /// Returns a <see cref="System.String" /> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String" /> that represents this instance.
    /// </returns>
    public override String ToString()
    {
        StringBuilder content = new StringBuilder();

        // Event
        content.AppendLine("BEGIN:VEVENT");
        content.AppendLine("CLASS:PUBLIC");
        content.AppendFormat("ORGANIZER:{0}\r\n", _Organizer);
        // The language tag is the current thread culture name in lower case, so the output depends
        // on the thread that calls ToString.
        content.AppendFormat("SUMMARY;LANGUAGE={0}:{1}\r\n", Thread.CurrentThread.CurrentCulture.Name.ToLower(), EscapeText(_Summary));
        content.AppendFormat("DESCRIPTION:{0}\r\n", EscapeText(_Description));
        content.AppendFormat("LOCATION:{0}\r\n", EscapeText(_Location));
        // Writes the numeric enum value: 1, 5 or 9.
        content.AppendFormat("PRIORITY:{0}\r\n", (int)_Priority);
        content.AppendLine("SEQUENCE:0");
        // With an end, both times are written as UTC date-times. Without one, the event is written
        // with date-only values: the start date as given, and the next day as the (exclusive) end.
        if (_DTEnd != null)
        {
            // ToUniversalTime treats an Unspecified DateTime as local time.
            content.AppendFormat("DTSTART:{0}\r\n", _DTStart.ToUniversalTime().ToString(DATE_TIME_FORMAT));
            content.AppendFormat("DTEND:{0}\r\n", _DTEnd.Value.ToUniversalTime().ToString(DATE_TIME_FORMAT));
        }
        else
        {
            // We will assume that the day with not end time whould be all day
            content.AppendFormat("DTSTART;VALUE=DATE:{0}\r\n", _DTStart.ToString(DATE_TIME_FORMAT_ALL_DAY));
            content.AppendFormat("DTEND;VALUE=DATE:{0}\r\n", _DTStart.AddDays(1).ToString(DATE_TIME_FORMAT_ALL_DAY));
        }
        // DTSTAMP and CREATED read the clock on each ToString call, so two calls can differ.
        content.AppendFormat("DTSTAMP:{0}\r\n", DateTime.Now.ToUniversalTime().ToString(DATE_TIME_FORMAT));
        content.AppendFormat("CREATED:{0}\r\n", DateTime.Now.ToUniversalTime().ToString(DATE_TIME_FORMAT));
        content.AppendFormat("UID:{0}\r\n", _UID);
        // URL is left out when null or empty. The other fields are always written.
        if (!String.IsNullOrEmpty(_URL)) content.AppendFormat("URL:{0}\r\n", _URL);
        foreach (CalendarAlarm item in _Alarms)
        {
            // Each alarm block is nested inside the event, before END:VEVENT.
            content.AppendLine(item.ToString());
        }
        content.Append("END:VEVENT");

        // Return
        return content.ToString();
    }

    /// <summary>
    /// Escapes a TEXT value (RFC 5545 3.3.11): backslash, semicolon, comma and line breaks.
    /// </summary>
    internal static string EscapeText(string value)
    {
        return value?.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").ReplaceLineEndings("\\n");
    }
}
