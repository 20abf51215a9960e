using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Mivatix.Exporting.Calendar;

/// <summary>
/// Exports a calendar event in iCalendar(*.ics) format
/// </summary>
/// <seealso cref="Mivatix.Exporting.ExportBase" />
public sealed class CalendarExport : ExportBase
{
    /// <summary>
    /// Read at export time, so the result holds the events in the list when Export runs.
    /// </summary>
    private readonly List<CalendarEvent> _Events = new List<CalendarEvent>();

    /// <summary>
    /// Gets the events used to create the calendar content.
    /// </summary>
    public List<CalendarEvent> Events => _Events;

    /// <summary>
    /// Exports the calendar.
    /// </summary>
    /// <param name="method">The method.</param>
    /// <returns>The calendar content in iCalendar format.</returns>
    public String Export(CalendarMethod method)
    {
        OnProgressUpdated(new ProcessProgressEventArgs(0, "Export beginning..."));

        // Time
        var timer = Stopwatch.StartNew();

        // Start Document
        StringBuilder content = new StringBuilder();
        content.AppendLine("BEGIN:VCALENDAR");

        // Headers
        Assembly assembly = GetType().Assembly;
        content.AppendLine("VERSION:2.0");
        // The assembly must carry company and product attributes, or the null result is
        // dereferenced. The language comes from the current thread culture.
        content.AppendFormat("PRODID:-//{0}//{1}//{2}\r\n", assembly.GetCustomAttribute<AssemblyCompanyAttribute>().Company, assembly.GetCustomAttribute<AssemblyProductAttribute>().Product, Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToUpper());
        // The enum names are already upper case, so this writes REQUEST, PUBLISH or CANCEL.
        content.AppendFormat("METHOD:{0}\r\n", method.ToString().ToUpperInvariant());

        // Events
        for (int i = 0; i < _Events.Count; i++)
        {
            CalendarEvent dtCal = _Events[i];
            content.AppendLine(dtCal.ToString());
            // Progress counts the events written so far, starting at 1.
            OnProgressUpdated(new ProcessProgressEventArgs(i + 1, string.Format("Processed event \"{0}\".", dtCal.Summary)));
        }

        // End iCal
        content.AppendLine("END:VCALENDAR");

        // Return, with every line ending in CRLF as iCalendar requires
        timer.Stop();
        OnComplete(new ProcessCompleteEventArgs(timer, string.Format("Export Completed in {0}.", timer.Elapsed)));
        return content.ToString().ReplaceLineEndings("\r\n");
    }

    /// <summary>
    /// Determines the method of the calendar event.
    /// </summary>
    public enum CalendarMethod
    {
        /// <summary>
        /// Represents a request method.
        /// </summary>
        REQUEST        
        ,
        /// <summary>
        /// Represents a publish method.
        /// </summary>
        PUBLISH        
        ,
        /// <summary>
        /// Represents a cancel method.
        /// </summary>
        CANCEL
    }
}
