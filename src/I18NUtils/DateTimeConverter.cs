using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Aras.I18NUtils
{
	/// <summary>
	/// Converts the string to DateTime for the 'date' and 'datetime' properties.
	/// </summary>
	[ComVisible(false)]
	public abstract class DateTimeConverter {
		/// <summary>
		/// Protected so the class can be subclassed, as the HasTimeZone remarks describe; all
		/// working members are static.
		/// </summary>
		protected DateTimeConverter() { }

		/// <summary>
		/// 19 characters long. ParseFromLocal treats any string of 10 characters or fewer as a
		/// date, so "2010-03-04" parses as a date and "2010-03-04T05:06:07" as a date-time.
		/// </summary>
		public const string DATETIME_NEUTRAL_FORMAT = "yyyy-MM-ddTHH:mm:ss";
		public const string DATE_NEUTRAL_FORMAT	= "yyyy-MM-dd";

		/// <summary>
		/// ParseFromLocal, ToLocalString and HasTimeZone treat a null or blank zone name as "no
		/// time zone" and skip conversion.
		/// </summary>
		public const string UTC_TIMEZONE_NAME = null;

		/// <summary>
		/// The neutral-language string given in the Client Local time needs to be 
		/// converted to universal time.
		/// </summary>
		/// <param name="tzname">The Client Local Time Zone Name.</param>
		/// <param name="s">The Neutral Date-Time string literal.</param>
		/// <returns>The universal date-time value, or the parsed value if no time zone is given.</returns>
		public static DateTime ParseFromLocal(string tzname, string s)
		{
			// Figure out the format
			string fmt = s.Length <= 10 ? DATE_NEUTRAL_FORMAT : DATETIME_NEUTRAL_FORMAT;

			// Parse into a result variable
			DateTime dt = DateTime.ParseExact(s, fmt,
				DateTimeFormatInfo.InvariantInfo);

			// Return the result as universal time if a time zone is given
			if(tzname != null && tzname.Trim().Length > 0)
				return TimeZoneInformation.ToUniversalTime(tzname, dt);
			else
				return dt;
		}
		
		/// <summary>
		/// Uses the neutral format for formatting the result against the Time Zone.
		/// (why the neutral format is needed: in order to translate a Date to ISO format.
		/// The easiest way is to apply the offset to the date, and format it using ISO pattern.
		/// DateTime does not know the ISO format, and can only apply the LocalDateTime format,
		/// for which it needs InfoFormatProvider. Therefore we will first subtract the InfoProvider
		/// formatting context, then add the offset and finally apply the Neutral format back.)
		/// </summary>
		/// <param name="tzname">The target Time Zone Name</param>
		/// <param name="dt">The date-time value to convert to the name TZ.</param>
		/// <returns>The formatted string.</returns>
		public static string ToLocalString(string tzname, DateTime dt)
		{
			// Now we can assume the UTC kind
			if(tzname != null && tzname.Trim().Length > 0)
				dt = TimeZoneInformation.FromUniversalTime(tzname, dt);

			// Formatting and returning
			return dt.ToString(DATETIME_NEUTRAL_FORMAT, DateTimeFormatInfo.InvariantInfo);
		}

		/// <summary>
		/// Enables checking for being a known timezone name.
		/// </summary>
		/// <param name="tzname">The timezone name.</param>
		/// <returns>False if the timezone name is unknown, true otherwise.</returns>
		/// <remarks>
		/// A bug existed in Aras Innovator earlier than 7.2 which caused it to accept unknown timezone names.
		/// Now that exact checking is enabled by default in Aras Innovator it can reject some weird timezone names, which was accepted earlier.
		/// This method is here to give the possibility to workaround this bug by overloading the DateTimeConverter class and making
		/// it accept all timezone names as valid.
		///	How to overload:
		///		1. Subclass the DateTimeConverter such that the HasTimeZone method always returns true.
		///		2. Add a reference to the above subclassed version in your solution/project.
		///		3. Link the subclassed version to the I18N class in your solution/project.
		/// </remarks>
		public static bool HasTimeZone(string tzname)
		{
			// A null or blank name counts as known, matching the no-conversion rule of the other
			// methods.
			bool result = true;
			if(tzname != null && tzname.Trim().Length > 0)
			{
				try {
					// Called only for its exception; the returned zone is discarded. Only
					// ArgumentOutOfRangeException marks a name unknown, and any other exception
					// reaches the caller.
					TimeZoneInformation.ForName(tzname);
				} catch(ArgumentOutOfRangeException) {
					result = false;
				}
			}
			return result;
		}
	
		/// <summary>
		/// Measures how much timezone one is ahead/behind from another.
		/// The server handles this per request and the UTC-now is taken from the server.
		/// However, the client needs it per instance only, fixed, so he can send the value
		/// as a header parmeter. The server will find it easy to maintain then.
		/// AXL specifies date intervals in scheduleinfo type ...
		/// </summary>
		/// <param name="tzname1">The first time zone name.</param>
		/// <param name="tzname2">The second time zone name.</param>
		/// <returns>The offset of the first time zone from the second one, in minutes.</returns>
		public static int OffsetBetweenTimeZones(string tzname1, string tzname2)
		{
			// Uses the current instant, so the result can change when either zone crosses a
			// daylight-saving boundary.
			return OffsetBetweenTimeZones(tzname1, tzname2, DateTime.UtcNow);
		}

		/// <summary>
		/// Both zones are evaluated at the same UTC instant, so daylight-saving rules apply as of
		/// utcdt.
		/// </summary>
		public static int OffsetBetweenTimeZones(string tzname1, string tzname2, DateTime utcdt)
		{
			// Identical names, including two nulls, give 0 without a zone lookup.
			if(String.Equals(tzname1, tzname2)) return 0;
			DateTime dt1 = TimeZoneInformation.FromUniversalTime(tzname1, utcdt);
			DateTime dt2 = TimeZoneInformation.FromUniversalTime(tzname2, utcdt);
			// Positive when the first zone is ahead. For example, 14:00 local against 09:00 local
			// is 300 minutes. Rounding absorbs sub-minute differences in the subtraction.
			return (int)Math.Round((dt1 - dt2).TotalMinutes);
		}
	}
}
