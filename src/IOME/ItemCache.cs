using System.Collections;
using System.Text.RegularExpressions;
using System.Xml;

namespace Aras.IOME
{
	internal class ItemCache
	{
		private static readonly Regex guidRegex = new Regex("(?<![0-9A-Fa-f])[0-9A-Fa-f]{32}(?![0-9A-Fa-f])", RegexOptions.Compiled);

		/// <summary>
		/// Adds as keys every item id (32 hexadecimal digits) that the source holds: a string, an
		/// XmlElement, an ICacheable's dependencies, or an ArrayList of such.
		/// </summary>
		internal static void FindGuidsInValue(object source, Hashtable guids)
		{
			if (source is string)
			{
				foreach (Match m in guidRegex.Matches((string)source))
					guids[m.Value] = null;
			}
			else if (source is XmlElement)
				FindGuidsInValue(((XmlElement)source).OuterXml, guids);
			else if (source is ICacheable)
			{
				foreach (string guid in ((ICacheable)source).GetGuidsItemDependsOn())
					FindGuidsInValue(guid, guids);
			}
			else if (source is ArrayList)
			{
				foreach (object o in (ArrayList)source)
					FindGuidsInValue(o, guids);
			}
		}
	}
}
