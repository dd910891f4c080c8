/*
 * Small XML helpers used by the connection code.
 */
using System.Xml;

namespace Aras.IOM
{
	internal class InternalUtils
	{
		internal const string I18n_NS = Soap.I18NNamespaceUri;

		internal static XmlDocument CreateXmlDocument()
		{
			XmlDocument newDoc = new XmlDocument();
			// Keeps whitespace text nodes when documents are loaded, so replies are held as
			// received.
			newDoc.PreserveWhitespace = true;
			return newDoc;
		}

		internal static string GetAttribute(XmlElement element, string attributeName)
		{
			string result = element.GetAttribute(attributeName);
			// Guarantees callers a non-null string for a missing attribute.
			if (result == null)
				result = "";

			return result;
		}

		internal static XmlNodeType GetNodeType(XmlNode node)
		{
			return node.NodeType;
		}

		internal static bool HasAttribute(XmlElement element, string attrName)
		{
			return element.HasAttribute(attrName);
		}
	}
}
