// Stand-in item server (not the real server): ApplyMethod, compiled and run through the library's
// own Evaluator, and the server-side connection that the evaluator and the method code use.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Caching;
using System.Xml;
using Aras.IOM;
using Aras.IOME;

namespace ItemServer
{
	public partial class Actions
	{
		/// <summary>Runs the Method item named by the request Item's action; answers its outDom.</summary>
		private string ApplyMethod(XmlDocument inDom, Session s)
		{
			string name = inDom.DocumentElement.GetAttribute("action");
			List<Dictionary<string, string>> methods = store.Columns("Method").Contains("name")
				? store.Query("SELECT * FROM \"Method\" WHERE name = @p0", new object[] { name }) : new List<Dictionary<string, string>>();
			if (methods.Count == 0)
				throw new Fault("1", "No Method named '" + name + "'");
			Dictionary<string, string> method = methods[0];
			string code, type;
			method.TryGetValue("method_code", out code);
			method.TryGetValue("method_type", out type);
			Evaluator evaluator = new Evaluator(new ServerConnection(this, s));
			if (!evaluator.MethodTypeSupported(type ?? ""))
				throw new Fault("1", "Method type not supported: " + type);
			string checksum = Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(code ?? "")));
			XmlDocument outDom = new XmlDocument();
			outDom.LoadXml("<Result/>");
			try
			{
				evaluator.DoEval(method["id"], code ?? "", DateTime.UtcNow, type, checksum, inDom, outDom);
			}
			catch (TargetInvocationException e)
			{
				throw new Fault("1", e.InnerException.Message);
			}
			catch (ApplicationException e)
			{
				throw new Fault("1", e.Message);
			}
			XmlNode body = outDom.SelectSingleNode("/*[local-name()='Envelope']/*[local-name()='Body']");
			return body != null ? body.InnerXml : Result(outDom.DocumentElement.LocalName == "Result" ? outDom.DocumentElement.InnerXml : outDom.DocumentElement.OuterXml);
		}
	}

	/// <summary>The server side's connection: actions run in this server as the calling user.</summary>
	public class ServerConnection : IServerConnection
	{
		private readonly Actions actions;
		private readonly Session session;

		public ServerConnection(Actions actions, Session session)
		{
			this.actions = actions;
			this.session = session;
		}

		public void CallAction(string actionName, XmlDocument inDOM, XmlDocument outDOM)
		{
			outDOM.LoadXml(Actions.Guarded(() => actions.Dispatch(actionName, inDOM, session)));
		}

		public void DebugLog(string reason, object msg)
		{
			Console.Error.WriteLine(reason + ": " + msg);
		}

		public bool DebugLogP()
		{
			// Debug logging is always reported as on, and each message goes to standard error,
			// whereas the real server reports it on only when its configuration enables debug
			// logging.
			return true;
		}

		public string GetUserId()
		{
			return session.UserId;
		}

		public string GetDatabaseName()
		{
			return actions.Setting("database");
		}

		public object GetFromCache(string key)
		{
			return HttpRuntime.Cache[key];
		}

		public void InsertIntoCache(string key, object value, string path)
		{
			HttpRuntime.Cache.Insert(key, value, new CacheDependency(path));
		}

		public object GetOperatingParameter(string name, object defaultvalue)
		{
			return actions.Setting(name) ?? defaultvalue;
		}

		public object GetSrvContext()
		{
			// Gives the placeholder context that Host sets for each request, not one that
			// describes the SOAP call being served.
			return HttpContext.Current;
		}

		public string GetValidateUserXmlResult()
		{
			return Actions.Envelope(actions.ValidateUserResult(session));
		}
	}
}
