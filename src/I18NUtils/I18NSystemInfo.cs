using System.Globalization;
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
			// Always returns this fixed zone name, whatever the machine's own time zone is.
			get { return "Eastern Standard Time"; }
		}
	}		 
}
