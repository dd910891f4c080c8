/*
 * Thin static wrappers over the process's current culture, UI culture and local time zone. The
 * zone id is reported as a Windows zone name when TimeZoneConverter can map it from IANA, and
 * otherwise unchanged.
 */
using System;
using System.Globalization;
using TimeZoneConverter;
namespace Aras.I18NUtils
{
	internal static class I18NSystemInfo
	{
		internal static void ClearCachedData()
		{
			CultureInfo.CurrentCulture.ClearCachedData();
		}

		internal static CultureInfo CurrentCulture
		{ 
			get{ return CultureInfo.CurrentCulture; } 
		}

		internal static CultureInfo CurrentUICulture
		{ 
			get{ return CultureInfo.CurrentUICulture; } 
		}

		internal static string CurrentTimeZoneName
		{
			// This machine's own zone, under its Windows name where it has one.
			get
			{
				string id = TimeZoneInfo.Local.Id, windowsName;
				return TZConvert.TryIanaToWindows(id, out windowsName) ? windowsName : id;
			}
		}
	}		 
}
