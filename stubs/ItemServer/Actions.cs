// Stand-in item server (not the real server): the SOAP actions and the AML item actions, computed
// from what the client sends and kept in the Store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Xml;
using Aras.I18NUtils;
using Aras.IOM;

namespace ItemServer
{
	/// <summary>A SOAP fault: code "0" means that nothing was found.</summary>
	public class Fault : Exception
	{
		public readonly string Code;
		public Fault(string code, string message) : base(message) { Code = code; }
	}

	/// <summary>The user of one request, and the locale and time zone that the client sent.</summary>
	public class Session
	{
		public string UserId, Login, Locale, TimeZone;
	}

	public partial class Actions
	{
		public const string I18NNamespace = "http://www.vendor.example/I18N";
		public const string EnvelopeStart = "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:i18n=\"" + I18NNamespace + "\"><SOAP-ENV:Body>";
		public const string EnvelopeEnd = "</SOAP-ENV:Body></SOAP-ENV:Envelope>";

		private readonly Store store;
		private readonly Hashtable settings;

		public Actions(Hashtable settings)
		{
			this.settings = settings;
			store = new Store(Path.GetFullPath((string)settings["data"]));
			Seed();
		}

		public string Setting(string name)
		{
			return (string)settings[name];
		}

		/// <summary>At first start: the administrator, its Identity and Alias, and a Vault.</summary>
		private void Seed()
		{
			if (store.Columns("User").Count > 0) return;
			Session system = new Session();
			string vault = Add(Element("<Item type='Vault' action='add'><name>Default</name>" +
				"<vault_url>$[HTTP_PREFIX_SERVER]$[HTTP_HOST_SERVER]$[HTTP_PORT_SERVER]$[HTTP_PATH_SERVER]" + VaultPath + "</vault_url></Item>"), null, system).GetAttribute("id");
			string identity = Add(Element("<Item type='Identity' action='add'><name>Administrators</name></Item>"), null, system).GetAttribute("id");
			XmlElement user = Element("<Item type='User' action='add'><login_name/><password/><default_vault/><Relationships>" +
				"<Item type='Alias' action='add'><related_id/></Item></Relationships></Item>");
			user.SelectSingleNode("login_name").InnerText = Setting("admin_login");
			user.SelectSingleNode("password").InnerText = Innovator.ScalcMD5(Setting("admin_password"));
			user.SelectSingleNode("default_vault").InnerText = vault;
			user.SelectSingleNode("Relationships/Item/related_id").InnerText = identity;
			Add(user, null, system);
		}

		public static XmlElement Element(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc.DocumentElement;
		}

		public static string Envelope(string body)
		{
			return EnvelopeStart + body + EnvelopeEnd;
		}

		public static string FaultBody(string code, string message, string detail)
		{
			return "<SOAP-ENV:Fault><faultcode>" + SecurityElement.Escape(code) + "</faultcode><faultstring>" + SecurityElement.Escape(message) +
				"</faultstring><detail>" + SecurityElement.Escape(detail) + "</detail></SOAP-ENV:Fault>";
		}

		private static string Result(string inner)
		{
			return "<Result>" + inner + "</Result>";
		}

		/// <summary>
		/// Checks a request's credentials: the user is a User item whose password is the MD5 sent.
		/// </summary>
		public Session Authenticate(string login, string password, string database)
		{
			if (database != Setting("database"))
				throw new Fault("1", "Database '" + database + "' is not available");
			List<Dictionary<string, string>> users = store.Columns("User").Contains("login_name")
				? store.Query("SELECT id, password FROM \"User\" WHERE login_name = @p0", new object[] { login })
				: new List<Dictionary<string, string>>();
			if (users.Count == 0 || password == null || !users[0].ContainsKey("password")
				|| !string.Equals(users[0]["password"], password, StringComparison.OrdinalIgnoreCase))
				throw new Fault("1", "Authentication failed for " + login);
			Session s = new Session();
			s.UserId = users[0]["id"];
			s.Login = login;
			return s;
		}

		/// <summary>Answers one request to InnovatorServer.aspx with a SOAP envelope, faults included.</summary>
		public string Soap(string action, string login, string password, string database, string locale, string timeZone, string body)
		{
			return Guarded(() =>
			{
				Session s = Authenticate(login, password, database);
				s.Locale = locale;
				s.TimeZone = timeZone;
				XmlDocument inDom = new XmlDocument();
				inDom.LoadXml(body);
				return Dispatch(action, inDom, s);
			});
		}

		/// <summary>Answers a SOAP action with an envelope: its result, or the fault it raised.</summary>
		public static string Guarded(Func<string> answer)
		{
			try
			{
				return Envelope(answer());
			}
			catch (Fault f)
			{
				return Envelope(FaultBody(f.Code, f.Message, f.Message));
			}
			catch (Exception e)
			{
				return Envelope(FaultBody("1", e.Message, e.ToString()));
			}
		}

		/// <summary>Runs a SOAP action as the session's user; returns what goes into the Body.</summary>
		public string Dispatch(string action, XmlDocument inDom, Session s)
		{
			XmlElement root = inDom.DocumentElement;
			// Only the actions listed here are answered, and any other SOAP action name becomes a
			// fault, whereas the real server serves many more SOAP actions.
			switch ((action ?? "").ToLowerInvariant())
			{
				case "validateuser":
					return ValidateUserResult(s);
				case "getcurrentuserid":
					return Result(s.UserId);
				case "logoff":
					if (root.GetAttribute("skip_unlock") == "0")
						UnlockAll(s.UserId);
					return Result("");
				case "applyitem":
				case "applyaml":
					return Result(ApplyAny(root, s));
				case "getitem":
					return Result(Get(root, null, s));
				case "getnextsequence":
					return Result(store.NextSequence(root.SelectSingleNode("name").InnerText).ToString(CultureInfo.InvariantCulture));
				case "applysql":
					return Result(ApplySql(root.InnerText));
				case "transformvaultserverurl":
					return Result(SecurityElement.Escape(TransformVaultUrl(root.InnerText)));
				case "getassignedactivities":
					return Result(AssignedActivities(root.InnerText.Trim(), s));
				case "applymethod":
					return ApplyMethod(inDom, s);
				default:
					throw new Fault("1", "Unknown action: " + action);
			}
		}

		public string ValidateUserResult(Session s)
		{
			string serverZone = TimeZoneInfo.Local.Id;
			string clientZone = string.IsNullOrEmpty(s.TimeZone) ? serverZone : s.TimeZone;
			string locale = (s.Locale ?? "").Split(',')[0];
			int offset = DateTimeConverter.OffsetBetweenTimeZones(clientZone, serverZone);
			// The language codes are fixed to English here, whatever locale the client sent, while
			// the real server answers with the language of the session.
			return Result("<id>" + s.UserId + "</id><i18nsessioncontext><locale>" + SecurityElement.Escape(locale) + "</locale>" +
				"<language_code>en</language_code><language_suffix>_en</language_suffix>" +
				"<default_language_code>en</default_language_code><default_language_suffix>_en</default_language_suffix>" +
				"<time_zone>" + SecurityElement.Escape(clientZone) + "</time_zone>" +
				"<corporate_to_local_offset>" + offset + "</corporate_to_local_offset></i18nsessioncontext>");
		}

		private void UnlockAll(string userId)
		{
			foreach (string type in store.Types())
				if (store.Columns(type).Contains("locked_by_id"))
					store.Execute("UPDATE " + Store.Quote(type) + " SET locked_by_id = NULL WHERE locked_by_id = @p0", userId);
		}

		private string ApplySql(string sql)
		{
			StringBuilder sb = new StringBuilder();
			foreach (Dictionary<string, string> row in store.Query(sql, null))
			{
				sb.Append("<Item>");
				foreach (KeyValuePair<string, string> col in row)
					sb.Append("<" + XmlConvert.EncodeLocalName(col.Key) + ">" + SecurityElement.Escape(col.Value) + "</" + XmlConvert.EncodeLocalName(col.Key) + ">");
				sb.Append("</Item>");
			}
			return sb.ToString();
		}

		/// <summary>An AML document: an Item, or an AML of several Items applied one by one.</summary>
		public string ApplyAny(XmlElement root, Session s)
		{
			if (root.LocalName != "AML")
				return Apply(root, null, s);
			StringBuilder sb = new StringBuilder();
			foreach (XmlElement item in root.SelectNodes("Item"))
				sb.Append(Apply(item, null, s));
			return sb.ToString();
		}

		/// <summary>Applies one Item by its action; returns the answer's Items.</summary>
		public string Apply(XmlElement item, string sourceId, Session s)
		{
			string action = item.GetAttribute("action");
			// No action here checks the user's permissions on the item, as the real server does
			// before it applies an action.
			switch (action.ToLowerInvariant())
			{
				case "add":
				case "create":
					return Add(item, sourceId, s).OuterXml;
				case "":
				case "get":
					return Get(item, sourceId, s);
				case "update":
				case "edit":
					return Update(item, FindRow(item), s).OuterXml;
				case "merge":
					return Merge(item, sourceId, s);
				// Delete and purge both remove just the one stored row and leave its relationship
				// rows in place. In the real server, delete removes every generation of a
				// versionable item, purge removes only the given one, and relationships go with
				// their source item.
				case "delete":
				case "purge":
					Dictionary<string, string> gone = FindRow(item);
					store.Delete(item.GetAttribute("type"), gone["id"]);
					return "";
				case "lock":
					return Lock(item, s, true);
				case "unlock":
					return Lock(item, s, false);
				// The state is written as sent, with no lifecycle check, whereas the real server
				// allows a promotion only along a lifecycle transition open to the user and runs
				// that transition's methods.
				case "promoteitem":
					return SetProperty(item, "state", Property(item, "state")).OuterXml;
				default:
					return ApplyWorkflowOrEmail(action, item, s);
			}
		}

		private static string Property(XmlElement item, string name)
		{
			XmlNode n = item.SelectSingleNode(name);
			return n == null ? null : n.InnerText;
		}

		public static string IdOf(XmlElement item)
		{
			string id = item.GetAttribute("id");
			if (id.Length == 0 && item.SelectSingleNode("id") != null)
				id = item.SelectSingleNode("id").InnerText.Trim();
			return id;
		}

		/// <summary>The stored row of the Item's id; a fault when there is none.</summary>
		private Dictionary<string, string> FindRow(XmlElement item)
		{
			string type = item.GetAttribute("type"), id = IdOf(item);
			Dictionary<string, string> row = id.Length == 0 ? null : store.Row(type, id);
			if (row == null)
				throw new Fault("1", "No " + type + " item with id '" + id + "'");
			return row;
		}

		/// <summary>
		/// The Item's properties: its own elements, but for Relationships and logical nodes; a
		/// property that holds an Item holds that Item's id, the Item applied first.
		/// </summary>
		private Dictionary<string, string> Properties(XmlElement item, Session s)
		{
			Dictionary<string, string> props = new Dictionary<string, string>();
			foreach (XmlNode n in item.ChildNodes)
			{
				XmlElement e = n as XmlElement;
				if (e == null || e.NamespaceURI.Length > 0 || e.LocalName == "Relationships" || e.LocalName == "id"
					|| e.LocalName == "and" || e.LocalName == "or" || e.LocalName == "not" || e.LocalName.StartsWith("___"))
					continue;
				XmlElement inner = (XmlElement)e.SelectSingleNode("Item");
				if (inner != null)
					props[e.LocalName] = NestedId(inner, s);
				else
					props[e.LocalName] = e.GetAttribute("is_null") == "1" ? null : e.InnerText;
			}
			return props;
		}

		private string NestedId(XmlElement inner, Session s)
		{
			string action = inner.GetAttribute("action");
			if (action.Length == 0 && IdOf(inner).Length > 0)
				return IdOf(inner);
			XmlElement answer = Element("<r>" + (action.Length == 0 ? Add(inner, null, s).OuterXml : Apply(inner, null, s)) + "</r>");
			XmlElement first = (XmlElement)answer.SelectSingleNode("Item");
			if (first == null)
				throw new Fault("1", "The nested " + inner.GetAttribute("type") + " item gives no id");
			return first.GetAttribute("id");
		}

		public XmlElement Add(XmlElement item, string sourceId, Session s)
		{
			string type = item.GetAttribute("type"), id = IdOf(item);
			if (type.Length == 0)
				throw new Fault("1", "The item has no type");
			if (id.Length == 0)
				id = Guid.NewGuid().ToString("N").ToUpperInvariant();
			if (store.TypeOf(id) != null)
				throw new Fault("1", "An item with id '" + id + "' already exists");
			Dictionary<string, string> props = Properties(item, s);
			if (sourceId != null)
				props["source_id"] = sourceId;
			// The keyed_name falls back to name or to the id, whereas the real server builds it
			// from the properties that the ItemType marks for its keyed name.
			if (!props.ContainsKey("keyed_name") || props["keyed_name"] == null)
				props["keyed_name"] = props.ContainsKey("name") && props["name"] != null ? props["name"] : id;
			store.Insert(type, id, props);
			SaveTranslations(item, id);
			ApplyRelationships(item, id, s);
			return Stored(type, id);
		}

		private XmlElement Update(XmlElement item, Dictionary<string, string> row, Session s)
		{
			string type = item.GetAttribute("type");
			store.Update(type, row["id"], Properties(item, s));
			SaveTranslations(item, row["id"]);
			ApplyRelationships(item, row["id"], s);
			return Stored(type, row["id"]);
		}

		private void ApplyRelationships(XmlElement item, string id, Session s)
		{
			foreach (XmlElement rel in item.SelectNodes("Relationships/Item"))
			{
				if (rel.GetAttribute("action").Length == 0)
					rel.SetAttribute("action", "add");
				Apply(rel, id, s);
			}
		}

		/// <summary>Updates what the id, or the where clause, matches; adds the item otherwise.</summary>
		private string Merge(XmlElement item, string sourceId, Session s)
		{
			string type = item.GetAttribute("type"), id = IdOf(item), where = item.GetAttribute("where");
			List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
			if (id.Length > 0)
			{
				Dictionary<string, string> row = store.Row(type, id);
				if (row != null) rows.Add(row);
			}
			else if (where.Length > 0 && store.Columns(type).Count > 0)
			{
				List<object> args = new List<object>();
				string sql = "SELECT id FROM " + Store.Quote(type) + " WHERE (" + where + ")";
				if (sourceId != null && store.Columns(type).Contains("source_id"))
				{
					sql += " AND source_id = @p0";
					args.Add(sourceId);
				}
				rows = store.Query(sql, args);
			}
			if (rows.Count == 0)
				return Add(item, sourceId, s).OuterXml;
			StringBuilder sb = new StringBuilder();
			foreach (Dictionary<string, string> row in rows)
				sb.Append(Update(item, row, s).OuterXml);
			return sb.ToString();
		}

		private string Lock(XmlElement item, Session s, bool doLock)
		{
			Dictionary<string, string> row = FindRow(item);
			string holder;
			if (doLock && row.TryGetValue("locked_by_id", out holder) && holder.Length > 0 && holder != s.UserId)
				throw new Fault("1", "The item is locked by another user");
			return SetProperty(item, "locked_by_id", doLock ? s.UserId : null).OuterXml;
		}

		private XmlElement SetProperty(XmlElement item, string name, string value)
		{
			string type = item.GetAttribute("type");
			Dictionary<string, string> row = FindRow(item);
			store.Update(type, row["id"], new Dictionary<string, string> { { name, value } });
			return Stored(type, row["id"]);
		}

		/// <summary>Keeps the Item's properties in a language: each element that carries xml:lang.</summary>
		private void SaveTranslations(XmlElement item, string id)
		{
			foreach (XmlNode n in item.ChildNodes)
			{
				XmlElement e = n as XmlElement;
				if (e != null && e.HasAttribute("xml:lang"))
					store.SaveTranslation(id, e.LocalName, e.GetAttribute("xml:lang"), e.GetAttribute("is_null") == "1" ? null : e.InnerText);
			}
		}

		/// <summary>
		/// The stored item as an Item element: its related_id as the related Item, a property that
		/// holds another item's id with that item's type and keyed_name, its values in a language
		/// as i18n elements.
		/// </summary>
		public XmlElement Stored(string type, string id)
		{
			return ItemElement(type, store.Row(type, id), null, true);
		}

		private XmlElement ItemElement(string type, Dictionary<string, string> row, List<string> select, bool expandRelated)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement item = doc.CreateElement("Item");
			doc.AppendChild(item);
			item.SetAttribute("type", type);
			item.SetAttribute("id", row["id"]);
			foreach (KeyValuePair<string, string> col in row)
			{
				if (select != null && col.Key != "id" && !select.Contains(col.Key))
					continue;
				XmlElement prop = (XmlElement)item.AppendChild(doc.CreateElement(col.Key));
				string relatedType = col.Key == "id" || col.Key == "keyed_name" ? null : store.TypeOf(col.Value);
				Dictionary<string, string> related = relatedType == null ? null : store.Row(relatedType, col.Value);
				if (related != null && col.Key == "related_id" && expandRelated)
					prop.AppendChild(doc.ImportNode(ItemElement(relatedType, related, null, false), true));
				else
				{
					prop.InnerText = col.Value;
					if (related != null)
					{
						string keyedName;
						prop.SetAttribute("type", relatedType);
						if (related.TryGetValue("keyed_name", out keyedName))
							prop.SetAttribute("keyed_name", keyedName);
					}
				}
			}
			foreach (Dictionary<string, string> value in store.Translations(row["id"]))
			{
				if (select != null && !select.Contains(value["name"]))
					continue;
				XmlElement prop = (XmlElement)item.AppendChild(doc.CreateElement("i18n", value["name"], I18NNamespace));
				prop.SetAttribute("xml:lang", value["lang"]);
				prop.InnerText = value["value"];
			}
			return item;
		}
	}
}
