// Stand-in item server: a plain replacement, for this project's tests and example, of the item
// server that the library talks to. Not the real server: it keeps its items in one SQLite file.
// Start: mono stubs/ItemServer/bin/ItemServer.exe [name=value ...] (the settings: see Settings).
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Web.Hosting;

namespace ItemServer
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			Hashtable settings = Settings.Parse(args);
			// The requests are handled inside an ASP.NET application domain, rooted at the folder
			// above bin/, so that the evaluator's Server.MapPath works as on the real server.
			string root = Path.GetDirectoryName(Path.GetDirectoryName(typeof(Program).Assembly.Location));
			Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", root);
			host.Start(settings);
			Console.WriteLine("Item server listening on " + settings["url"]);
			Thread.Sleep(Timeout.Infinite);
		}
	}

	/// <summary>
	/// The stand-in's settings, given as name=value arguments. Any other name is an operating
	/// parameter that server methods read through GetOperatingParameter.
	/// </summary>
	public static class Settings
	{
		public static Hashtable Parse(string[] args)
		{
			Hashtable s = new Hashtable();
			s["url"] = "http://127.0.0.1:8080/";        // where it listens
			s["data"] = "items.db";                      // the SQLite file of the items
			s["database"] = "main";                      // the one database name it answers to
			s["admin_login"] = "admin";                  // the seeded administrator
			s["admin_password"] = "admin";
			s["winauth_login"] = "";                     // the login that IOMLogin.aspx hands out; none if empty
			s["outbox"] = "outbox";                      // where e-mailed items are written
			s["method_config"] = "./bin/method-config.xml";
			foreach (string arg in args)
			{
				int eq = arg.IndexOf('=');
				if (eq > 0) s[arg.Substring(0, eq)] = arg.Substring(eq + 1);
			}
			return s;
		}
	}
}
