// Stand-in item server (not the real server): the get action, its criteria turned into SQL with
// values as parameters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

namespace ItemServer
{
	public partial class Actions
	{
		/// <summary>
		/// Runs a get: criteria from the property elements and and/or/not nodes, select, order_by,
		/// and nested Relationships queries for each result. Nothing found: a fault with code 0.
		/// </summary>
		public string Get(XmlElement item, string sourceId, Session s)
		{
			// The where, page, pagesize and maxRecords attributes of a get are not read here,
			// though the real server applies them.
			string type = item.GetAttribute("type");
			List<string> columns = store.Columns(type);
			List<object> args = new List<object>();
			List<string> conditions = Criteria(item, columns, args);
			string id = item.GetAttribute("id");
			if (id.Length > 0)
				conditions.Add(Condition("id", "eq", id, columns, args));
			if (sourceId != null)
				conditions.Add(Condition("source_id", "eq", sourceId, columns, args));
			List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
			if (columns.Count > 0)
			{
				string sql = "SELECT * FROM " + Store.Quote(type);
				if (conditions.Count > 0)
					sql += " WHERE " + string.Join(" AND ", conditions.ToArray());
				sql += OrderBy(item.GetAttribute("order_by"), columns);
				rows = store.Query(sql, args);
			}
			if (rows.Count == 0)
			{
				if (sourceId != null) return "";
				throw new Fault("0", "No items of type " + type + " found.");
			}
			List<string> select = null;
			if (item.GetAttribute("select").Length > 0)
			{
				select = new List<string>();
				foreach (string part in item.GetAttribute("select").Split(','))
					select.Add(part.Split('(')[0].Trim());
			}
			StringBuilder sb = new StringBuilder();
			foreach (Dictionary<string, string> row in rows)
			{
				XmlElement found = ItemElement(type, row, select, true);
				foreach (XmlElement rel in item.SelectNodes("Relationships/Item"))
				{
					string related = Get(rel, row["id"], s);
					if (related.Length == 0) continue;
					XmlElement rels = (XmlElement)(found.SelectSingleNode("Relationships") ?? found.AppendChild(found.OwnerDocument.CreateElement("Relationships")));
					XmlDocumentFragment fragment = found.OwnerDocument.CreateDocumentFragment();
					fragment.InnerXml = related;
					rels.AppendChild(fragment);
				}
				sb.Append(found.OuterXml);
			}
			return sb.ToString();
		}

		/// <summary>The conditions of a node's property elements and logical children.</summary>
		private List<string> Criteria(XmlElement node, List<string> columns, List<object> args)
		{
			List<string> conditions = new List<string>();
			foreach (XmlNode n in node.ChildNodes)
			{
				XmlElement e = n as XmlElement;
				if (e == null || e.NamespaceURI.Length > 0 || e.LocalName == "Relationships" || e.SelectSingleNode("Item") != null)
					continue;
				switch (e.LocalName.ToLowerInvariant())
				{
					case "and":
					case "not":
						List<string> all = Criteria(e, columns, args);
						string joined = all.Count == 0 ? "1=1" : "(" + string.Join(" AND ", all.ToArray()) + ")";
						conditions.Add(e.LocalName.ToLowerInvariant() == "not" ? "NOT " + joined : joined);
						break;
					case "or":
						List<string> any = Criteria(e, columns, args);
						conditions.Add(any.Count == 0 ? "1=1" : "(" + string.Join(" OR ", any.ToArray()) + ")");
						break;
					default:
						string condition = e.GetAttribute("condition");
						if (e.GetAttribute("is_null") == "1" && condition.Length == 0)
							condition = "is null";
						conditions.Add(Condition(e.LocalName, condition, e.InnerText, columns, args));
						break;
				}
			}
			return conditions;
		}

		/// <summary>One property condition; a property that the type lacks reads as NULL.</summary>
		private static string Condition(string name, string condition, string value, List<string> columns, List<object> args)
		{
			string column = columns.Contains(name) ? Store.Quote(name) : "NULL";
			string mark = "@p" + args.Count;
			double number;
			switch (condition.Trim().ToLowerInvariant())
			{
				case "":
				case "eq":
					args.Add(value);
					return column + " = " + mark;
				case "ne":
					args.Add(value);
					return column + " <> " + mark;
				case "like":
					args.Add(value.Replace('*', '%'));
					return column + " LIKE " + mark;
				case "is null":
					return column + " IS NULL";
				case "is not null":
					return column + " IS NOT NULL";
				case "in":
					List<string> marks = new List<string>();
					foreach (string part in value.Split(','))
					{
						marks.Add("@p" + args.Count);
						args.Add(part.Trim().Trim('\''));
					}
					return column + " IN (" + string.Join(", ", marks.ToArray()) + ")";
				case "lt":
				case "le":
				case "gt":
				case "ge":
					string op = new Dictionary<string, string> { { "lt", "<" }, { "le", "<=" }, { "gt", ">" }, { "ge", ">=" } }[condition.Trim().ToLowerInvariant()];
					if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
					{
						args.Add(number);
						return "CAST(" + column + " AS REAL) " + op + " " + mark;
					}
					args.Add(value);
					return column + " " + op + " " + mark;
				// The between, not between, not like and not in conditions, which the real server
				// accepts, end up here as a fault.
				default:
					throw new Fault("1", "Unknown condition: " + condition);
			}
		}

		private static string OrderBy(string orderBy, List<string> columns)
		{
			List<string> terms = new List<string>();
			foreach (string part in orderBy.Split(','))
			{
				string[] words = part.Trim().Split(' ');
				if (!columns.Contains(words[0])) continue;
				bool desc = words.Length > 1 && words[words.Length - 1].ToLowerInvariant() == "desc";
				terms.Add(Store.Quote(words[0]) + (desc ? " DESC" : ""));
			}
			return terms.Count == 0 ? "" : " ORDER BY " + string.Join(", ", terms.ToArray());
		}
	}
}
