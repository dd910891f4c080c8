/*
 * Converts date, decimal and float values held as strings between a culture's own form and the
 * invariant "neutral" form, and offers static helpers that parse and format dates and numbers
 * under a given culture. A static Hashtable caches CultureInfo objects by locale string and is
 * shared by the CurrentLocale setter and isValueNumber. convertToOrFromNeutral sets the instance's
 * locale, maps the data-type and pattern names to enum values, expands a named pattern through
 * GetDotNetDatePattern, and formats through parseFromDate. IsDatePatternWithTime formats with
 * whatever culture CurrentLocale last resolved, which is invariant until a conversion has set one.
 * Input that cannot be parsed comes back unchanged or as a sentinel such as DateTime.MinValue,
 * double.MinValue or -1.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Aras.I18NUtils
{
	internal class I18NConverter
	{
		/// <summary>
		/// Cache of CultureInfo objects keyed by locale string. It is static, so every instance and
		/// isValueNumber share it, and the code here only adds or overwrites entries.
		/// </summary>
		internal static Hashtable locales = new Hashtable();

		internal I18NConverter()
		{}

		/// <summary>
		/// Maps a data-type name onto InnovatorDataTypes by turning spaces into underscores and
		/// appending one underscore, so "date" becomes "date_". Null is treated as empty, and any
		/// result that is not an exact, case-sensitive member name yields undefined.
		/// </summary>
		internal static InnovatorDataTypes adjustDataType( string dataType)
		{
			if ( dataType == null ) dataType = "";
			dataType = dataType.Replace( " ", "_");
			dataType = String.Format ( CultureInfo.InvariantCulture, "{0}_", dataType);
			if ( Enum.IsDefined(typeof(InnovatorDataTypes), dataType ) == false )
				return InnovatorDataTypes.undefined;
			else
				return (InnovatorDataTypes)Enum.Parse(typeof(InnovatorDataTypes), dataType);
		}

		/// <summary>
		/// Unlike adjustDataType, this matches the name exactly as given, with no suffix added.
		/// Null, empty or any non-member name yields undefined.
		/// </summary>
		internal static InnovatorDatePatterns adjustDatePattern( string datePattern)
		{
			if ( datePattern == null ) datePattern = "";
			if ( Enum.IsDefined(typeof(InnovatorDatePatterns), datePattern ) == false )
				return InnovatorDatePatterns.undefined;
			else
				return (InnovatorDatePatterns)Enum.Parse(typeof(InnovatorDatePatterns), datePattern);
		}
		
		/// <summary>
		/// Backing field for currCultureInfo. Null stands for the invariant culture, which the
		/// getter returns in its place.
		/// </summary>
		CultureInfo _currCultureInfo = null;

		private CultureInfo currCultureInfo
		{
			get { return _currCultureInfo == null ? CultureInfo.InvariantCulture : _currCultureInfo; }
			set { _currCultureInfo = value; }
		}

		private string currentLocaleStr = null;
		/// <summary>
		/// Setting this resolves currCultureInfo from the cache first. On a miss it creates a
		/// specific culture, and if creation fails it falls back to the invariant culture.
		/// </summary>
		private string CurrentLocale
		{
			get{ return currentLocaleStr; }
			set
			{
				currentLocaleStr = value;
				
				// Null becomes empty here because Hashtable rejects null keys at the lookup below.
				if ( currentLocaleStr == null ) currentLocaleStr = "";

				currCultureInfo = locales[ currentLocaleStr ] as CultureInfo;

				// Tests the backing field rather than the property, because the property never
				// returns null and would hide a cache miss.
				if ( _currCultureInfo == null )
				{
					try
					{
						currCultureInfo = CultureInfo.CreateSpecificCulture(currentLocaleStr);
					}
					catch( NullReferenceException )
					{
						currCultureInfo = CultureInfo.InvariantCulture;
						// On failure the stored locale is replaced by the invariant name. The
						// cache entry below is then written under that name, not the requested
						// one, so a failing locale is looked up and created again on every later
						// set.
						currentLocaleStr = currCultureInfo.Name;
					}
					catch( ArgumentException )
					{
						currCultureInfo = CultureInfo.InvariantCulture;
						currentLocaleStr = currCultureInfo.Name;
					}
					
					locales[currentLocaleStr] = currCultureInfo;
				}
			}
		}

		/// <summary>
		/// Converts val between locale and invariant text. When isTo is true it parses in the
		/// locale and writes invariant text; otherwise it does the reverse. An unrecognised data
		/// type or a failed parse returns val unchanged. Setting CurrentLocale here also fixes the
		/// culture that IsDatePatternWithTime uses afterwards.
		/// </summary>
		internal string convertToOrFromNeutral(string val, 
			string dataType,
			bool isTo,
			string datePattern,
			string locale,
			string timeZone)	
		{
			string result = val;
			CultureInfo neutralCi = CultureInfo.InvariantCulture;
			
			CurrentLocale = locale;

			CultureInfo localeCi = currCultureInfo;
				
			InnovatorDataTypes dataTypeEnum = adjustDataType(dataType);
			InnovatorDatePatterns datePatternEnum;
			if ( datePattern == null ) datePattern = "";
			datePatternEnum = adjustDatePattern(datePattern);
			// Only a named pattern such as "short_date" is expanded to the culture's .NET pattern,
			// for example "M/d/yyyy" for en-US. Any other non-empty string is used as a literal
			// .NET custom format.
			if (datePatternEnum != InnovatorDatePatterns.undefined && !String.IsNullOrEmpty(datePattern) )
			{
				datePattern = GetDotNetDatePattern(datePattern, localeCi.Name);
			}
			switch(dataTypeEnum)
			{
				case InnovatorDataTypes.date_:
					if ( isTo )	//parse input value as value according to the current locale
					{
						DateTime val_date = DateTime.MinValue;

						bool status = false;

						// With no pattern, the value is parsed free-form under the locale's date
						// conventions.
						if ( String.IsNullOrEmpty(datePattern) )
						{
							if ( DateTime.TryParse(val, localeCi.DateTimeFormat, DateTimeStyles.AllowWhiteSpaces, out val_date) )
								status = true;
						}
						else
						{
							if ( DateTime.TryParseExact(val, datePattern, localeCi.DateTimeFormat, DateTimeStyles.AllowWhiteSpaces, out val_date ) )
								status = true;
						}
						
						if ( status == true )
						{
							// A 'z' or 'Z' in the pattern means the text carried an offset. The
							// value is moved to UTC and then shifted by the minutes
							// OffsetBetweenTimeZones returns for timeZone, so 120 adds two hours.
							// The invariant text written below carries no offset.
							if (datePattern != null && datePattern.IndexOf("z", StringComparison.OrdinalIgnoreCase) > -1)
							{
								val_date = val_date.ToUniversalTime();
								int offset = DateTimeConverter.OffsetBetweenTimeZones(timeZone, null, val_date);
								TimeSpan changeTZ = new TimeSpan(0, offset, 0);
								val_date = val_date.Add(changeTZ);
							}
							result = parseFromDate(val_date, "yyyy-MM-ddTHH:mm:ss", neutralCi.DateTimeFormat);
						}
					}
					else
					{
						DateTime val_date;
						// Invariant input is accepted with or without a time part. If neither form
						// matches, val is returned unchanged.
						bool status = DateTime.TryParseExact(val, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AllowWhiteSpaces, out val_date);
						
						if ( ! status )
						{
							status = DateTime.TryParseExact(val, "yyyy-MM-dd", CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AllowWhiteSpaces, out val_date);

							if ( ! status )
							{
								result = val;
								break;
							}
						}

						// An empty datePattern makes ToString use the locale's general "G" format.
						result = parseFromDate(val_date, datePattern, localeCi.DateTimeFormat );
					}
					break;

				case InnovatorDataTypes.decimal_:
					if ( isTo ) //parse the input value according to neutral locale 
					{
						decimal val_number;
						// Decimal is tried first, and double is the fallback for values outside
						// decimal's range. For example, a 30-digit integer overflows decimal and
						// is written with the round-trip "R" format as "1E+29".
						// NumberStyles.Number allows thousands separators but no exponent.
						bool status = decimal.TryParse(val,  NumberStyles.Number, localeCi.NumberFormat, out val_number);
						if ( status ) 
						{
							result = val_number.ToString( neutralCi.NumberFormat );
						}
						else
						{
							double val_number2;
							status = double.TryParse(val,  NumberStyles.Number, localeCi.NumberFormat, out val_number2);
							if ( status ) 
							{
								result = val_number2.ToString( "R", neutralCi.NumberFormat );
							}
						}
					}
					else //parse the input value according to neutral locale 
					{
						decimal val_number;
						bool status = decimal.TryParse(val, NumberStyles.Number, neutralCi.NumberFormat, out val_number);
						if ( status ) 
						{
							result = val_number.ToString( localeCi.NumberFormat );
						}
						else
						{
							double val_number2;
							status = double.TryParse(val, NumberStyles.Number, neutralCi.NumberFormat, out val_number2);
							if ( status ) 
							{
								result = val_number2.ToString( "R", localeCi.NumberFormat );
							}
						}
					}
					break;

				case InnovatorDataTypes.float_:
					if ( isTo ) //parse the input value according to neutral locale 
					{
						double val_number;
						// NumberStyles.Float accepts an exponent but no thousands separators.
						// Under en-US, "1.5e3" becomes "1500", while "1,234.5" fails and val is
						// returned unchanged.
						bool status = double.TryParse(val,  NumberStyles.Float, localeCi.NumberFormat, out val_number);
						if ( status ) 
						{
							result = val_number.ToString( "R", neutralCi.NumberFormat );
						}
					}
					else //parse the input value according to neutral locale 
					{
						double val_number;
						bool status = double.TryParse(val, NumberStyles.Float, neutralCi.NumberFormat, out val_number);
						if ( status ) 
						{
							result = val_number.ToString( "R", localeCi.NumberFormat );
						}
					}
					break;

			}
			return result;
		}

		/// <summary>
		/// Turns a named pattern into the .NET pattern of the given culture, falling back to
		/// invariant when CreateSpecificCulture throws an ArgumentException. For en-US,
		/// short_date_time joins the short date and long time patterns into "M/d/yyyy h:mm:ss tt".
		/// Unmatched names keep the short date pattern.
		/// </summary>
		internal static string GetDotNetDatePattern(string innovatorDateFormat, string locale)
		{
			CultureInfo ci;
			try
			{
				ci = CultureInfo.CreateSpecificCulture(locale);
			}
			catch (ArgumentException)
			{
				ci = CultureInfo.InvariantCulture;
			}
			DateTimeFormatInfo info = ci.DateTimeFormat;
			string resultPattern = info.ShortDatePattern;
			switch ( adjustDatePattern(innovatorDateFormat) ) 
			{
				case ( InnovatorDatePatterns.short_date):
					resultPattern = info.ShortDatePattern;
					break;
				case ( InnovatorDatePatterns.short_date_time):
					resultPattern = String.Format(CultureInfo.InvariantCulture, "{0} {1}", info.ShortDatePattern, info.LongTimePattern);
					break;
				case ( InnovatorDatePatterns.long_date):
					resultPattern = info.LongDatePattern;
					break;
				case ( InnovatorDatePatterns.long_date_time):
					resultPattern = info.FullDateTimePattern;
					break;
				default:
					// short_time and long_time are matched here as raw strings, since
					// adjustDatePattern did not map them to one of the four cases above.
					switch (innovatorDateFormat)
					{
						case ("short_time"):
							resultPattern = info.ShortTimePattern;
							break;
						case ("long_time"):
							resultPattern = info.LongTimePattern;
							break;
					}
						
					break;
			}
			return resultPattern;
		}

        /// <summary>
        /// First formats the current moment with the pattern and compares the text with each named
        /// pattern's output. A match with a date-only name gives false, and a match with a
        /// date-time name gives true. Otherwise it formats 01:01:01 on today's date and parses it
        /// back, and the time survives only if the pattern writes it. Formatting uses
        /// currCultureInfo, while the named patterns come from the locale argument.
        /// </summary>
        internal bool IsDatePatternWithTime(string pattern, string locale)
        {
            DateTime dt;
            dt = DateTime.Now;
            DateTimeFormatInfo dtfi = currCultureInfo.DateTimeFormat;
            string test = parseFromDate(dt, pattern, dtfi);
            //Check whether it is valid date pattern.
            //If it is not valid date pattern it can not contain time.
            string[] dateNames = Enum.GetNames(typeof(InnovatorDatePatterns));
            for (int i = 0; i < dateNames.Length; i++)
            {
                string dateName = dateNames[i];
                if (test == parseFromDate(dt, GetDotNetDatePattern(dateName, locale), dtfi))
                {
                    if (dateName == InnovatorDatePatterns.short_date.ToString() || dateName == InnovatorDatePatterns.long_date.ToString())
                        return false;
                    if (dateName == InnovatorDatePatterns.short_date_time.ToString() || dateName == InnovatorDatePatterns.long_date_time.ToString())
                        return true;
                }
            }
            //Check whether it may contain time.
            //"MM/dd/yyyy" = > "MM/01/0001" => "MM/dd/yyyy" - uncertain case.
            dt = new DateTime(dt.Year, dt.Month, dt.Day, 1, 1, 1);
            test = parseFromDate( dt, pattern, dtfi );
            // For example, "MM/dd/yyyy" writes only the date, so the parse yields midnight and the
            // result is false.
            dt = parseToDate(test, pattern, currCultureInfo, true);
            //uncertain case.
            if (dt.TimeOfDay != new TimeSpan(1, 1, 1))
                return false;
            //It is certain that the pattern contant time.
            return true;
        }

		/// <summary>
		/// Installs sp as every standard pattern of a culture copy so that free-form TryParse
		/// recognises it. An empty sp defaults to "MM/dd/yyyy". Returns DateTime.MinValue when
		/// nothing parses, which cannot be told apart from a real MinValue.
		/// </summary>
		internal static DateTime parseToDate( string si, String sp, CultureInfo ci, [Optional] bool forceSpecialISO8601FormatFirst)
		{
			DateTimeFormatInfo dtfi;

			if ( sp == null || sp == "" )
				sp = "MM/dd/yyyy";
			else
			{
				// Every 'a' becomes "tt" and every 'E' becomes "dddd", including any inside quoted
				// literals.
				sp = sp.Replace("a", "tt");
                // Convert format from NODE to CLR pattern
                sp = sp.Replace("E", "dddd");
            }

			// A clone is used because a culture's own DateTimeFormat may be read-only and would
			// throw when the patterns below are set. The writable clone also leaves the shared
			// culture untouched.
			if ( ci != null && ci.DateTimeFormat != null )
				dtfi = (DateTimeFormatInfo)ci.DateTimeFormat.Clone();
			else
				dtfi = new DateTimeFormatInfo();
			dtfi.FullDateTimePattern	= sp;
			dtfi.LongDatePattern		= sp;
			dtfi.ShortDatePattern		= sp;
			dtfi.LongTimePattern		= sp;
			dtfi.ShortTimePattern		= sp;
			
			DateTime dt = DateTime.MinValue;
			if (forceSpecialISO8601FormatFirst)
			{
				//UTC offset
				if (!DateTime.TryParseExact(si, "yyyy-MM-ddTHH:mm:sszzz", dtfi, DateTimeStyles.AllowWhiteSpaces, out dt))
				{
					//default INNOVATOR_UTCDATE_TIME_FORMAT ISO 8601 format
					if (!DateTime.TryParseExact(si, "yyyy-MM-ddTHH:mm:ss", dtfi, DateTimeStyles.AllowWhiteSpaces, out dt))
					{
						dt = DateTime.MinValue;
					}
				}
			}
			// Also reached when forceSpecialISO8601FormatFirst is false, since dt starts at
			// MinValue.
			if (dt == DateTime.MinValue)
			{
				if (!DateTime.TryParse(si, dtfi, DateTimeStyles.AllowWhiteSpaces, out dt))
				{
					dt = DateTime.MinValue;
				}
			}
			return dt;
		}

		internal static string parseFromDate( DateTime dt, String ptrn, DateTimeFormatInfo dtfi)
		{
			// A null or empty pattern gives the general "G" format of dtfi.
			return dt.ToString( ptrn, dtfi );
		}

		/// <summary>
		/// Resolves and caches the culture as the CurrentLocale setter does, except that a failed
		/// culture is cached under the requested name. A null locale throws at the lookup, since
		/// Hashtable rejects null keys.
		/// </summary>
		internal static bool isValueNumber( string val, string locale )
		{
			CultureInfo ci = locales[ locale ] as CultureInfo;
			if ( ci == null )
			{
				try
				{
					ci = CultureInfo.CreateSpecificCulture(locale);
				}
				catch( NullReferenceException )
				{
					ci = CultureInfo.InvariantCulture;
				}
				catch( ArgumentException )
				{
					ci = CultureInfo.InvariantCulture;
				}
				locales.Add(locale, ci);

			}
		
			decimal d;
			bool rv = decimal.TryParse( val,  NumberStyles.Number, ci.NumberFormat, out d );
			if ( rv == false )
			{
				// The double check uses NumberStyles.Float, so an exponent form such as "1e5",
				// rejected as decimal, still counts as a number.
				rv = isValueDouble(val, ci);
			}
				
			return rv;
		}

		internal static bool isValueDouble( string val, CultureInfo ci )
		{
			double i;
			return double.TryParse( val, NumberStyles.Float, ci.NumberFormat, out i );
		}

		internal static string parseFromDouble( double val, CultureInfo ci )
		{
			string rv = "";
			if ( ci != null )
				rv =  val.ToString( ci.NumberFormat );
			else
				rv =  val.ToString( CultureInfo.InvariantCulture.NumberFormat );

			return rv;
		}

		/// <summary>
		/// Tries the given culture, then the invariant culture, and returns double.MinValue when
		/// both fail. The order matters: under de-DE, where '.' groups thousands, "1.5" parses as
		/// 15 and the invariant attempt never runs.
		/// </summary>
		internal static double parseToDouble( string val, CultureInfo ci )
		{
			double rv = 0;
			bool status = false;
			if ( ci != null )
			{
				status = double.TryParse( val,  NumberStyles.Number, ci.NumberFormat, out rv);
			}

			if ( status == false )
			{
				status = double.TryParse( val,  NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out rv);
				if ( status == false )
				{
					rv = double.MinValue;
				}
			}
			return rv;
		}

		internal static string parseFromDecimal( decimal val, CultureInfo ci )
		{
			string rv = "";
			if ( ci != null )
				rv =  val.ToString( ci.NumberFormat );
			else
				rv =  val.ToString( CultureInfo.InvariantCulture.NumberFormat );

			return rv;
		}

		/// <summary>
		/// Follows the same order as parseToDouble, but failure returns -1, which matches a real -1
		/// input.
		/// </summary>
		internal static decimal parseToDecimal( string val, CultureInfo ci )
		{
			decimal rv = 0;
			bool status = false;
			if ( ci != null )
			{
				status = decimal.TryParse( val,  NumberStyles.Number, ci.NumberFormat, out rv);
			}

			if ( status == false )
			{
				status = decimal.TryParse( val,  NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out rv);
				if ( status == false )
				{
					rv = -1;
				}
			}
			return rv;
		}

		/// <summary>
		/// Tries decimal under sourceInfo, then under the invariant culture, then double in the
		/// same two cultures. The first success is formatted with targetInfo, where null means
		/// invariant. retType reports "decimal", "double" or null, and with null val comes back
		/// unchanged. sourceInfo is dereferenced without a null check. The double attempts catch
		/// values, such as a 30-digit integer, that overflow decimal.
		/// </summary>
		internal static string parseNumber( string val, ref string retType, CultureInfo sourceInfo, CultureInfo targetInfo )
		{
			string result;
			decimal out_value = -1; 
			bool is_decimal = true;
			double out_double_value = double.MinValue;
			bool is_double = false;

			bool status = decimal.TryParse( val,  NumberStyles.Number, sourceInfo.NumberFormat, out out_value );
			if ( status == false )
			{
				status = decimal.TryParse( val, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out out_value );
				if ( status == false )
				{
					is_decimal = false;
					is_double = true;
					status = double.TryParse( val,  NumberStyles.Number, sourceInfo.NumberFormat, out out_double_value);
					if ( status == false )
					{
						status = double.TryParse( val, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out out_double_value);
						if ( status == false )
						{
							is_double = false;
						}
					}

				}
			}
			if ( is_decimal )
			{
				result  = parseFromDecimal( out_value, targetInfo );
				retType = "decimal";
			}
			else if (is_double)
			{
				result = parseFromDouble( out_double_value, targetInfo );
				retType = "double";
			}
			else
			{
				result = val;
				retType = null;
			}
			return result;
		}
	}
} 
