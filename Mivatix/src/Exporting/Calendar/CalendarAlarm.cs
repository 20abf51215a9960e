using System;
using System.Text;

namespace Mivatix.Exporting.Calendar;

/// <summary>
/// Represents an alarm for a calendar entry.
/// </summary>
public sealed class CalendarAlarm
{
    #region Enums
    /// <summary>
    /// Lists possible actions the alarm can take.
    /// </summary>
    public enum AlarmAction
    {
        /// <summary>
        /// Represents an audio alarm.
        /// </summary>
        AUDIO        
        ,
        /// <summary>
        /// Represents a display alarm.
        /// </summary>
        DISPLAY        
        ,
        /// <summary>
        /// Represents an email alarm.
        /// </summary>
        EMAIL
    }
    #endregion
    #region Properties

    private TimeSpan _Trigger = TimeSpan.Zero;
    /// <summary>
    /// Gets or sets the trigger length of the calendar alarm.
    /// </summary>
    public TimeSpan Trigger { get { return _Trigger; } set { _Trigger = value; } }


    private AlarmAction _Action = AlarmAction.DISPLAY;
    /// <summary>
    /// Gets or sets the action to take for the calendar alarm.
    /// </summary>
    public AlarmAction Action { get { return _Action; } set { _Action = value; } }


    private string _Description = "Reminder";
    /// <summary>
    /// Gets or sets a description.
    /// </summary>
    public string Description { get { return _Description; } set { _Description = value; } }

    #endregion
    /// <summary>
    /// Initializes a new instance of the <see cref="CalendarAlarm"/> class.
    /// </summary>
    /// <param name="trigger">The trigger.</param>
    public CalendarAlarm(TimeSpan trigger)
    {
        _Trigger = trigger;
    }

    /// <summary>
    /// Returns a <see cref="System.String" /> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String" /> that represents this instance.
    /// </returns>
    public override string ToString()
    {
        var content = new StringBuilder();

        // Alarm Element
        content.AppendLine("BEGIN:VALARM");

        content.Append("TRIGGER:");
        // A negative span fires the alarm before the event start. The sign is written once, and
        // every part below uses absolute values.
        if (_Trigger < TimeSpan.Zero) content.Append("-");
        content.Append("P");

        // Whole weeks beyond seven days are written as weeks.
        int triggerDays = _Trigger.Days;
        // Only positive multiples of 7 above 7 qualify. 14 days gives "P2W", while 7 days gives
        // "P7D" and negative spans stay in days.
        if (triggerDays > 7 && (triggerDays % 7) == 0 && 
            _Trigger.Hours == 0 && _Trigger.Minutes == 0 &&
            _Trigger.Seconds == 0)
        {
            content.Append(Math.Round(((Math.Abs(triggerDays)) / 7d)) + "W");
        }
        else {
            if (_Trigger.Days != 0) content.Append(Math.Abs(_Trigger.Days) + "D");
            // Example: minus 90 minutes writes "-PT1H30M". Milliseconds are dropped, and a zero
            // trigger writes "PT0S".
            if (_Trigger.Hours != 0 || _Trigger.Minutes != 0 || _Trigger.Seconds != 0) {
                content.Append("T");
                if (_Trigger.Hours != 0) content.Append(Math.Abs(_Trigger.Hours) + "H");
                if (_Trigger.Minutes != 0) content.Append(Math.Abs(_Trigger.Minutes) + "M");
                if (_Trigger.Seconds != 0) content.Append(Math.Abs(_Trigger.Seconds) + "S");
            }
            else if (_Trigger.Days == 0) content.Append("T0S");
        }

        content.AppendLine();
        // Writes the enum name: AUDIO, DISPLAY or EMAIL.
        content.AppendFormat("ACTION:{0}\r\n", _Action.ToString().ToUpperInvariant());
        // Description defaults to "Reminder" unless set.
        content.AppendFormat("DESCRIPTION:{0}\r\n", CalendarEvent.EscapeText(_Description));
        content.Append("END:VALARM");

        return content.ToString();
    }
}
