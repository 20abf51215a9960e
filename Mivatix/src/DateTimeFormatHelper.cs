/*
 * Holds date format strings for .NET, jQuery and PHP, plus the range limits of SQL Server date and
 * time types as strings and as parsed values, and converts dates to XML text. The static
 * constructor derives each readonly limit from the matching string or from SqlDateTime, using the
 * invariant culture.
 */
using System;
using System.Data.SqlTypes;
using System.Globalization;
using System.Xml;

namespace Mivatix
{
    /// <summary>
    /// http://stackoverflow.com/questions/1105930/how-do-i-find-out-what-the-smallest-value-system-datetime-can-store-is
    /// </summary>
    public sealed class DateTimeFormatHelper
    {
        /// <summary>
        /// Helps with javascript and cross platform date parsing.
        /// </summary>
        /// <remarks>
        /// Everything created will use this.
        /// </remarks>
        public const String ISO8601DateFormatDotNet = "yyyy-MM-dd";
        /// <summary>
        /// In this pattern hh is the 12-hour clock and tt the AM/PM designator, so the output needs
        /// tt to tell morning from evening.
        /// </summary>
        public const String ISO8601DateTimeFormatDotNet = "yyyy-MM-dd hh:mm tt";
        public const String ISO8601DateTimeOffsetFormatDotNet = "yyyy-MM-dd hh:mm tt zzz";
        public const String ISO8601DateFormatjQuery = "yy-mm-dd";
        public const String ISO8601DateFormatPHP = "Y-m-d";
        public const String ISO8601DateTimeFormatPHP = "Y-m-d g:i A";
        /// <summary>
        /// In these PHP date() letters, g is the 12-hour hour without a leading zero, i is the
        /// minutes, A is upper-case AM/PM, and O is the offset written as a sign and four digits.
        /// </summary>
        public const String ISO8601DateTimeOffsetFormatPHP = "Y-m-d g:i A O";

        /// <summary>
        /// These are set only in the static constructor. Reading any of these readonly fields runs
        /// it first, but the const strings are copied into callers and do not trigger it.
        /// </summary>
        public static readonly DateTime SQLServerDateMinimum;
        public static readonly DateTime SQLServerDateMaximum;

        public static readonly DateTime SQLServerSmallDateTimeMinimum;
        public static readonly DateTime SQLServerSmallDateTimeMaximum;

        public static readonly DateTime SQLServerDateTimeMinimum;
        public static readonly DateTime SQLServerDateTimeMaximum;

        public static readonly DateTime SQLServerDateTime2Minimum;
        public static readonly DateTime SQLServerDateTime2Maximum;

        public static readonly DateTimeOffset SQLServerDateTimeOffsetMinimum;
        public static readonly DateTimeOffset SQLServerDateTimeOffsetMaximum;

        public const String SQLServerTimeMinimumValue = "00:00:00.0000000";
        public const String SQLServerTimeMaximumValue = "23:59:59.9999999";

        /// <summary>
        /// smalldatetime stores whole minutes, so its maximum ends at zero seconds.
        /// </summary>
        public const String SQLServerSmallDateTimeMinimumValue = "1900-01-01T00:00:00";
        public const String SQLServerSmallDateTimeMaximumValue = "2079-06-06T23:59:00";

        public const String SQLServerDateTimeMinimumValue = "1753-01-01T00:00:00";
        public const String SQLServerDateTimeMaximumValue = "9999-12-31T23:59:59";

        public const String SQLServerDateTime2MinimumValue = "0001-01-01T00:00:00";
        public const String SQLServerDateTime2MaximumValue = "9999-12-31T23:59:59";

        public const String SQLServerDateMinimumValue = "0001-01-01T00:00:00";
        public const String SQLServerDateMaximumValue = "9999-12-31T23:59:59";

        public const String SQLServerDateTimeOffsetMinimumValue = "0001-01-01T00:00:00";
        public const String SQLServerDateTimeOffsetMaximumValue = "9999-12-31T00:00:00";

        static DateTimeFormatHelper()
        {
            // The date type starts at 0001-01-01. The maximum is taken from SqlDateTime with the
            // time part dropped: 9999-12-31.
            SQLServerDateMinimum = DateTime.Parse(SQLServerDateMinimumValue, CultureInfo.InvariantCulture);
            SQLServerDateMaximum = SqlDateTime.MaxValue.Value.Date;
            SQLServerSmallDateTimeMinimum =
                DateTime.Parse(SQLServerSmallDateTimeMinimumValue, CultureInfo.InvariantCulture);
            SQLServerSmallDateTimeMaximum =
                DateTime.Parse(SQLServerSmallDateTimeMaximumValue, CultureInfo.InvariantCulture);
            // The datetime limits come straight from SqlDateTime, so the maximum carries
            // milliseconds beyond the whole seconds in SQLServerDateTimeMaximumValue.
            SQLServerDateTimeMinimum = SqlDateTime.MinValue.Value;
            SQLServerDateTimeMaximum = SqlDateTime.MaxValue.Value;
            SQLServerDateTime2Minimum = DateTime.Parse(SQLServerDateTime2MinimumValue, CultureInfo.InvariantCulture);
            SQLServerDateTime2Maximum = DateTime.Parse(SQLServerDateTime2MaximumValue, CultureInfo.InvariantCulture);
            // With no offset in the string, DateTimeOffset.Parse uses the local time zone's
            // offset, so the maximum depends on the machine. The minimum is read as UTC, since a
            // local offset east of UTC would put it before year 1.
            SQLServerDateTimeOffsetMinimum =
                DateTimeOffset.Parse(SQLServerDateTimeOffsetMinimumValue, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            SQLServerDateTimeOffsetMaximum =
                DateTimeOffset.Parse(SQLServerDateTimeOffsetMaximumValue, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// RoundtripKind keeps the value's Kind in the text: a UTC value ends in Z, a local value
        /// ends in its offset, and an unspecified value gets no suffix.
        /// </summary>
        public static string ConvertToXmlFormat(DateTime value)
        {
            return XmlConvert.ToString(value, XmlDateTimeSerializationMode.RoundtripKind);
        }

        public static string ConvertToXmlFormat(DateTimeOffset value)
        {
            // Uses the custom pattern rather than an XML schema form, giving a date, a 12-hour
            // time with AM/PM, and an offset such as +02:00.
            return XmlConvert.ToString(value, DateTimeFormatHelper.ISO8601DateTimeOffsetFormatDotNet);
        }
    }
}
