// Stand-in item server (not the real server): the HTTP side, run inside the ASP.NET application
// domain, with a current HttpContext for each request.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace ItemServer
{
	public class Host : MarshalByRefObject
	{
		private Actions actions;
		private HttpListener listener;

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public void Start(Hashtable settings)
		{
			actions = new Actions(settings);
			listener = new HttpListener();
			listener.Prefixes.Add((string)settings["url"]);
			listener.Start();
			new Thread(Serve).Start();
		}

		/// <summary>One request at a time, each answered in full before the next.</summary>
		private void Serve()
		{
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				try
				{
					Handle(context);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e);
				}
				finally
				{
					context.Response.Close();
				}
			}
		}

		private void Handle(HttpListenerContext context)
		{
			HttpListenerRequest request = context.Request;
			// Each request gets a fresh HttpContext built on a placeholder page with an empty
			// query, so HttpContext.Current carries none of the client's headers, query string or
			// body, unlike the real server, where it describes the request being served.
			HttpContext.Current = new HttpContext(new SimpleWorkerRequest("default.aspx", "", TextWriter.Null));
			byte[] body;
			using (MemoryStream buffer = new MemoryStream())
			{
				request.InputStream.CopyTo(buffer);
				body = buffer.ToArray();
			}
			string path = request.Url.AbsolutePath.ToLowerInvariant();
			string answer;
			if (path.EndsWith("/server/innovatorserver.aspx"))
				answer = actions.Soap(request.Headers["SOAPAction"], request.Headers["AUTHUSER"], request.Headers["AUTHPASSWORD"],
					request.Headers["DATABASE"], request.Headers["LOCALE"], request.Headers["HTTP_TIMEZONE_NAME"], Encoding.UTF8.GetString(body));
			else if (path.EndsWith("/client/scripts/iomlogin.aspx"))
				answer = actions.IomLogin();
			else if (path.EndsWith("/" + Actions.VaultPath) && request.HttpMethod == "POST")
				answer = actions.VaultUpload(request.ContentType, body);
			else if (path.EndsWith("/" + Actions.VaultPath))
			{
				byte[] file = actions.VaultDownload(request.QueryString["dbName"], request.QueryString["fileId"]);
				if (file == null)
					context.Response.StatusCode = 404;
				else
					context.Response.OutputStream.Write(file, 0, file.Length);
				return;
			}
			else
			{
				context.Response.StatusCode = 404;
				return;
			}
			byte[] bytes = Encoding.UTF8.GetBytes(answer);
			context.Response.ContentType = "text/xml; charset=utf-8";
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
		}
	}
}
