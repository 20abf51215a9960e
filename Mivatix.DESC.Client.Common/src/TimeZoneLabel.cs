/*
 * Builds a parenthesized zone label for an instant, using the zone's daylight or standard name, or
 * a UTC offset such as "UTC+02:00" when that name is blank; the DateTime overload first turns its
 * input into a UTC DateTimeOffset.
 */
namespace Mivatix.DESC.Client;

public static class TimeZoneLabel
{
	public static string For(DateTimeOffset utc, TimeZoneInfo? zone = null)
	{
		zone ??= TimeZoneInfo.Local;
		var inUtc = utc.UtcDateTime;
		var name = zone.IsDaylightSavingTime(inUtc) ? zone.DaylightName : zone.StandardName;
		if (string.IsNullOrWhiteSpace(name))
		{
			name = FormatOffset(zone.GetUtcOffset(inUtc));
		}

		return $"({name})";
	}

	public static string For(DateTime utc, TimeZoneInfo? zone = null)
	{
		// Local values are shifted to UTC, while Unspecified values are relabeled as UTC without
		// any shift.
		var asOffset = new DateTimeOffset(utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : DateTime.SpecifyKind(utc, DateTimeKind.Utc));
		return For(asOffset, zone);
	}

	private static string FormatOffset(TimeSpan offset)
	{
		if (offset == TimeSpan.Zero)
		{
			return "UTC";
		}

		var sign = offset < TimeSpan.Zero ? "-" : "+";
		// The format string prints only the magnitude, so the sign is taken separately; -05:30
		// becomes "UTC-05:30".
		var abs = offset.Duration();
		return $"UTC{sign}{abs:hh\\:mm}";
	}
}
