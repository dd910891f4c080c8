using System;
using System.Xml;
using System.Globalization;
using System.Web;
using System.Web.Caching;
using Aras.IOM;

namespace Aras.IOM
{
    public class I18NSessionContext
    {
        private string _locale;
        private string _language_code;
        private string _language_suffix;
        private string _default_language_code;
        private string _default_language_suffix;
        private string _time_zone;
        private int _corporate_to_local_offset;
        private Aras.I18NUtils.I18NConverter _I18NConverter = new Aras.I18NUtils.I18NConverter();

        /// <summary>
        /// Never throws on bad input: a null, empty or malformed reply, or one without the context
        /// node, leaves every string field null and the offset 0.
        /// </summary>
        internal I18NSessionContext(string validateUsrXmlResult)
        {
            XmlDocument doc;
            XmlElement cntx_node;

            // An empty string makes LoadXml throw, which the catch below turns into "no context".
            if (validateUsrXmlResult == null) validateUsrXmlResult = "";

            doc = new XmlDocument();
            try
            {
                doc.LoadXml(validateUsrXmlResult);
                // The node must sit exactly three levels below the root; an empty document makes
                // DocumentElement null, and the resulting exception is caught like a parse error.
                cntx_node = (XmlElement)doc.DocumentElement.SelectSingleNode("/*/*/*/i18nsessioncontext");
            }
            catch (Exception)
            {
                cntx_node = null;
            }

            if (cntx_node != null)
            {
                _locale = _getContextValue(cntx_node, "locale");
                _language_code = _getContextValue(cntx_node, "language_code");
                _language_suffix = _getContextValue(cntx_node, "language_suffix");
                _default_language_code = _getContextValue(cntx_node, "default_language_code");
                _default_language_suffix = _getContextValue(cntx_node, "default_language_suffix");
                _time_zone = _getContextValue(cntx_node, "time_zone");
                _corporate_to_local_offset = _getIntContextValue(cntx_node, "corporate_to_local_offset");
            }
        }

        /// <summary>
        /// Returns the trimmed text, or null when the child is missing or only whitespace, so
        /// callers never see an empty string.
        /// </summary>
        private static string _getContextValue(XmlElement cntx_node, string name)
        {
            XmlNode node = cntx_node.SelectSingleNode(name);
            return ((node != null) && (node.InnerText.Trim().Length != 0)) ? node.InnerText.Trim() : null;
        }

        /// <summary>
        /// Falls back to 0 for corporate_to_local_offset and -1 for time_zone when the value is
        /// missing or not an integer; any other name falls back to Int32.MinValue.
        /// </summary>
        private static int _getIntContextValue(XmlElement cntx_node, string name)
        {
            string val = _getContextValue(cntx_node, name);
            int result = Int32.MinValue;
            if (val != null)
            {
                try
                {
                    // Int32.Parse uses the current culture, and overflow or bad format both land
                    // in the catch and take the fallback.
                    result = Int32.Parse(val);
                }
                catch
                {
                    val = null;
                }
            }

            if (val == null)
            {
                if (name != null && name.ToLower(CultureInfo.InvariantCulture) == "time_zone")
                {
                    result = -1;
                }
                else if (name != null && name.ToLower(CultureInfo.InvariantCulture) == "corporate_to_local_offset")
                {
                    result = 0;
                }
            }
            return result;
        }

        /// <summary>
        /// Converts input local date string into neutral one using invariant locale rules.
        /// </summary>
        /// <param name="svalue">String to be converted.</param>
        /// <param name="vtype">Type of string to be converted.</param>
        /// <param name="datePtrn">pattern to format date string, if type is date.</param>
        /// <returns>Converted string.</returns>
        /// <see cref="ConvertFromNeutral"/>
        /// <seealso cref="GetDefaultLocale"/>
        /// <seealso cref="GetLocale"/>
        /// <remarks>convertToNeutral non-static method.</remarks>
        public string ConvertToNeutral(string svalue, string vtype, [System.Runtime.InteropServices.Optional] string datePtrn)
        {
            // Locale and time zone may be null if the login reply had no context node; the
            // converter receives them as they are.
            return _I18NConverter.convertToOrFromNeutral(svalue, vtype, true, datePtrn, GetLocale(), GetTimeZone());
        }

        /// <summary>
        /// Converts input neutral date string into local one using invariant locale rules.
        /// </summary>
        /// <param name="svalue">String to be converted.</param>
        /// <param name="vtype">Type of string to be converted.</param>
        /// <param name="datePtrn">Pattern to format date string, if type is date.</param>
        /// <returns>Converted string.</returns>
        /// <see cref="ConvertToNeutral"/>
        /// <seealso cref="GetDefaultLocale"/>
        /// <seealso cref="GetLocale"/>
        /// <remarks>convertFromNeutral non-static method.</remarks>
        public string ConvertFromNeutral(string svalue, string vtype, [System.Runtime.InteropServices.Optional] string datePtrn)
        {
            return _I18NConverter.convertToOrFromNeutral(svalue, vtype, false, datePtrn, GetLocale(), GetTimeZone());
        }

        /// <summary>
        /// Gets locale.
        /// </summary>
        /// <returns>Locale of current user.</returns>
        /// <seealso cref="GetDefaultLocale"/>
        /// <remarks>runtimeGetLocale non-static method.</remarks>
        public string GetLocale()
        {
            return _locale;
        }

        /// <summary>
        /// Gets language code.
        /// </summary>
        /// <returns>Language code of current user.</returns>
        /// <seealso cref="GetLanguageSuffix"/>
        /// <remarks>runtimeGetLanguageCode non-static method.</remarks>
        public string GetLanguageCode()
        {
            return _language_code;
        }

        /// <summary>
        /// Gets language suffix.
        /// </summary>
        /// <returns>Language suffix of current user.</returns>
        /// <seealso cref="GetLanguageCode"/>
        /// <remarks>runtimeGetLanguageSuffix non-static method.</remarks>
        public string GetLanguageSuffix()
        {
            return _language_suffix;
        }
        public string GetDefaultLanguageCode()
        {
            return _default_language_code;
        }
        public string GetDefaultLanguageSuffix()
        {
            return _default_language_suffix;
        }
        public string GetTimeZone()
        {
            return _time_zone;
        }
        public int GetCorporateToLocalOffset()
        {
            return _corporate_to_local_offset;
        }

        /// <summary>
        /// Maps a server date pattern name to a .NET format string for the user's locale.
        /// </summary>
        public string GetUIDatePattern(string innovatorDatePattern)
        {
            return Aras.I18NUtils.I18NConverter.GetDotNetDatePattern(innovatorDatePattern, GetLocale());
        }
    }
}
