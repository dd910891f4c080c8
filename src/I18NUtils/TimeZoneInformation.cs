using System;
using TimeZoneConverter;

namespace Aras.I18NUtils
{
	/// <summary>
	/// Resolves time-zone names, Windows or IANA, and converts between a zone's local time and UTC.
	/// A null or empty name means UTC.
	/// </summary>
	internal static class TimeZoneInformation
	{
		internal static TimeZoneInfo ForName(string name)
		{
			if (name == null || name.Trim().Length == 0)
				return TimeZoneInfo.Utc;
			TimeZoneInfo zone;
			if (!TZConvert.TryGetTimeZoneInfo(name.Trim(), out zone))
				throw new ArgumentOutOfRangeException("name", name, "Unknown time zone name");
			return zone;
		}

		internal static DateTime ToUniversalTime(string name, DateTime dt)
		{
			return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), ForName(name));
		}

		internal static DateTime FromUniversalTime(string name, DateTime dt)
		{
			return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(dt, DateTimeKind.Utc), ForName(name)), DateTimeKind.Unspecified);
		}
	}
}
