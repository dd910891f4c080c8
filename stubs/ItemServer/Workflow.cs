// Stand-in item server (not the real server): workflows, assigned activities, and e-mail written
// to an outbox folder, as there is no mail server here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace ItemServer
{
	public partial class Actions
	{
		private string ApplyWorkflowOrEmail(string action, XmlElement item, Session s)
		{
			switch (action.ToLowerInvariant())
			{
				case "instantiateworkflow":
					Dictionary<string, string> map = store.Row("Workflow Map", Property(item, "WorkflowMap") ?? "");
					if (map == null)
						throw new Fault("1", "No Workflow Map with id '" + Property(item, "WorkflowMap") + "'");
					// This stub creates only a Workflow Process with the map's name and state
					// Active, whereas Aras Innovator's InstantiateWorkflow also copies the map's
					// activities and paths into the process.
					XmlElement process = Element("<Item type='Workflow Process' action='add'><name/><state>Active</state></Item>");
					process.SelectSingleNode("name").InnerText = map.ContainsKey("name") ? map["name"] : "";
					return Add(process, null, s).OuterXml;
				case "startworkflow":
					return SetProperty(item, "state", "Active").OuterXml;
				case "cancelworkflow":
					return SetProperty(item, "state", "Cancelled").OuterXml;
				case "closeworkflow":
					return SetProperty(item, "state", "Closed").OuterXml;
				case "emailitem":
					return Email(item);
				default:
					throw new Fault("1", "Unknown action: " + action);
			}
		}

		/// <summary>
		/// The Activities that an Activity Assignment gives to an Identity of the user, reached
		/// through the user's Aliases; 'All' or only the Active ones.
		/// </summary>
		private string AssignedActivities(string mode, Session s)
		{
			StringBuilder sb = new StringBuilder();
			List<string> identities = new List<string>();
			if (store.Columns("Alias").Contains("related_id"))
				foreach (Dictionary<string, string> alias in store.Query("SELECT related_id FROM \"Alias\" WHERE source_id = @p0", new object[] { s.UserId }))
					identities.Add(alias["related_id"]);
			if (store.Columns("Activity Assignment").Contains("related_id"))
				foreach (Dictionary<string, string> assignment in store.Query("SELECT source_id, related_id FROM \"Activity Assignment\"", null))
				{
					Dictionary<string, string> activity = identities.Contains(assignment["related_id"]) ? store.Row("Activity", assignment["source_id"]) : null;
					if (activity == null) continue;
					string state;
					if (mode == "All" || (activity.TryGetValue("state", out state) && state == "Active"))
						sb.Append(Stored("Activity", activity["id"]).OuterXml);
				}
			if (sb.Length == 0)
				throw new Fault("0", "No activities are assigned to the user.");
			return sb.ToString();
		}

		/// <summary>Writes the message to the outbox: a file a message.</summary>
		private string Email(XmlElement item)
		{
			string identityName = Property(item, "___aras_email_identity_name___") ?? "";
			if (!store.Columns("Identity").Contains("name") || store.Query("SELECT id FROM \"Identity\" WHERE name = @p0", new object[] { identityName }).Count == 0)
				throw new Fault("1", "No Identity named '" + identityName + "'");
			XmlElement message = (XmlElement)item.SelectSingleNode("___aras_email_item___/Item");
			string outbox = Path.GetFullPath(Setting("outbox"));
			Directory.CreateDirectory(outbox);
			string file = Path.Combine(outbox, Guid.NewGuid().ToString("N") + ".txt");
			File.WriteAllText(file, "To: " + identityName + "\nSubject: " + (message == null ? "" : Property(message, "subject")) +
				"\nItem: " + item.GetAttribute("type") + " " + IdOf(item) + "\n\n" + (message == null ? "" : Property(message, "body")) + "\n");
			return "<Message>" + System.Security.SecurityElement.Escape(file) + "</Message>";
		}
	}
}
