/*
 * Talks to the server by POSTing XML documents over HTTP, one request per CallAction, with one
 * cookie container shared by every request so the session carries across calls. The constructor
 * completes the URL, takes locale and time zone from the machine and prepares the password. Login
 * then sends ValidateUser, whose reply also refreshes the locale and time zone headers, and
 * confirms the session by reading the user's default_vault before marking the connection logged
 * in. Failures after the request stream is opened are written into the output document as a SOAP
 * fault instead of being thrown. Debug logging and caching calls are rejected, and operating
 * parameters come back as the supplied default.
 */
using System;
using System.IO;
using System.Xml;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Globalization;
using Aras.I18NUtils;

namespace Aras.IOM {
	public class HttpServerConnection : IServerConnection {

		/// <summary>
		/// Reused by every request, so any cookies the server sets are sent back on later calls;
		/// without it each call would arrive without them.
		/// </summary>
		private CookieContainer session_cookies = new CookieContainer();

		/// <summary>
		/// Internal rather than private so WinAuthHttpServerConnection can derive the site root
		/// from the URL and fill in the user name and password before calling the base Login.
		/// </summary>
		internal string innovator_server_url;
		internal string http_username;
		internal string http_password;
		private string http_database;
		/// <summary>
		/// Sent as the LOCALE and HTTP_TIMEZONE_NAME headers; first taken from the machine
		/// settings, then replaced by the values found in the ValidateUser reply.
		/// </summary>
		private string http_locale;
		private string http_timeZone;

		/// <summary>
		/// Template for errors raised on the client side: seterror loads it and replaces only the
		/// detail text, so the fault code and fault string stay fixed.
		/// </summary>
		private static string fault_prototype = "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:i18n=\"http://www.vendor.example/I18N\">" +
			"<SOAP-ENV:Body><SOAP-ENV:Fault>\r\n" +
			"      <faultcode>999</faultcode>\r\n" +
			"      <faultstring>HTTP Error</faultstring>\r\n" +
			"      <faultactor>HttpServerConnection</faultactor>\r\n" +
			"      <detail>unknown error</detail>\r\n" +
			"      </SOAP-ENV:Fault></SOAP-ENV:Body></SOAP-ENV:Envelope>";

		public System.Collections.Hashtable internalcache = new System.Collections.Hashtable();

		internal HttpServerConnection(string innovatorServerUrl, string database, string userName, string password) {
			bool urlchecked = innovatorServerUrl.EndsWith("Server/InnovatorServer.aspx");
			if(!urlchecked) {
				innovatorServerUrl += (!innovatorServerUrl.EndsWith("/") ? "/" : "") +
									 "Server/InnovatorServer.aspx";
			}
			innovator_server_url = innovatorServerUrl;
			http_database = database;
			http_username = userName;
			http_locale = getParam("locale");
			http_timeZone = getParam("time_zone");

			// check if password is an ID; if it is send it as is, if NOT hash it.
			if(_id_regex.IsMatch(password))
				http_password = password;
			else
				http_password = Innovator.ScalcMD5(password);
		}

		public void CallAction(string actionName, XmlDocument inDOM, XmlDocument outDOM) {

			// Always targets the configured endpoint, sends the auth headers and does not attach
			// Windows credentials.
			CallActionImpl(actionName, inDOM, outDOM, innovator_server_url, true, false);

		}

		/// <summary>
		/// Sends the document element of inDOM behind a UTF-8 XML prologue and loads the reply into
		/// outDOM. On each handled failure outDOM is overwritten with a fault whose detail holds
		/// the exception type and message.
		/// </summary>
		protected void CallActionImpl(string actionName, XmlDocument inDOM, XmlDocument outDOM, string url, bool doSetHeaders, bool doSetCredentials) {

			HttpWebRequest request = (HttpWebRequest) WebRequest.Create(url);

			UTF8Encoding encoding = new UTF8Encoding();

			string xml_prologue = "<?xml version='1.0' encoding='utf-8' ?>";

			// ContentLength must be the encoded byte count, not the string length, because
			// non-ASCII characters take several bytes in UTF-8.
			byte[] data = encoding.GetBytes(xml_prologue + inDOM.DocumentElement.OuterXml);

			request.CookieContainer = session_cookies;

			request.Method = "POST";
			request.ContentLength = data.Length;
			request.ContentType = "text/xml";

			// Skipped for the Windows login page call, which relies only on the integrated
			// credentials set below.
			if (doSetHeaders)
			{
				request.Headers.Add( "SOAPAction", actionName);
				request.Headers.Add( "AUTHUSER", http_username);
                request.Headers.Add("AUTHPASSWORD", http_password);
				request.Headers.Add( "DATABASE", http_database);
				request.Headers.Add( "LOCALE", http_locale);
				request.Headers.Add( "HTTP_TIMEZONE_NAME", http_timeZone );
			}
				
			if (doSetCredentials)
			{
				request.Credentials = CredentialCache.DefaultCredentials;
			}

			StreamReader responseReader = null;
			string response_content = "";
					
			// Opened outside the try, so a failure to connect here propagates to the caller
			// instead of becoming a fault in outDOM.
			Stream requestStream = request.GetRequestStream();
			
			try 
			{
				requestStream.Write(data, 0, data.Length);
			}
			catch (Exception e)
			{
				seterror(outDOM, e);
				return;
			}
			finally 
			{
				requestStream.Close();
			}

			HttpWebResponse response;

			try 
			{
				// GetResponse throws a WebException for error status codes as well as network
				// failures, so an HTTP error status also ends up as a fault whose detail carries
				// the message.
				response = (HttpWebResponse) request.GetResponse();
			}
			catch (Exception e)
			{
				seterror(outDOM, e);
				return;
			}
			
			if (request.HaveResponse) 
			{
				Stream responseStream = response.GetResponseStream ();

				try 
				{
					responseReader = new StreamReader(responseStream, encoding);
					response_content = responseReader.ReadToEnd();
				}
				catch (Exception e)
				{
					seterror(outDOM, e);
					return;
				}
				finally 
				{
					// Closed in the finally so the response is released even when reading fails.
					if (responseReader != null) responseReader.Close ();
					responseStream.Close ();
					response.Close ();
				}
			} 
			else 
			{
				seterror(outDOM, "no response from Innovator server " + innovator_server_url);
				return;
			}

			try 
			{
				// A reply body that is not XML fails here and is replaced by a fault.
				outDOM.LoadXml(response_content);
			}
			catch (Exception e)
			{
				seterror(outDOM, e);
				return;
			}

			// Compared in lowercase under the invariant culture, so the ValidateUser name used by
			// Login matches.
			if(actionName != null && "validateuser" == actionName.ToLower(CultureInfo.InvariantCulture))
			{
				// Wierd ... The IOM User login needs to send the Client Time Zone
				// but the validateuser action does not return the local settings of the user.
				// Therefore, we might as well pull them out of validateuser and use them ...
				_validateUserXmlResult = response_content;
				// Replacing the locale and time zone here changes the headers sent on every later
				// call from this connection.
				I18NSessionContext ctx = new I18NSessionContext(_validateUserXmlResult);
				
				http_locale = ctx.GetLocale();
				http_timeZone = ctx.GetTimeZone();
			}
		}

		public void DebugLog(string reason, object msg) {
			throw new NotSupportedException("Debug logging is not supported by HttpServerConnection.");
		}

		public bool DebugLogP() {
			throw new NotSupportedException("Debug logging is not supported by HttpServerConnection.");
		}

		public string GetUserId() {
			// isLoggedIn is set only by a successful Login and cleared by Logout.
			if (!isLoggedIn)
				throw new Exception("Not logged in");
			XmlDocument inDom = InternalUtils.CreateXmlDocument();
			XmlDocument outDom = InternalUtils.CreateXmlDocument();
			inDom.LoadXml("<Empty />");
			outDom.LoadXml("<Empty />");
			CallAction("GetCurrentUserID", inDom, outDom);
			// A fault reply has no result node and leads to the exception below; otherwise only
			// its text is returned.
			XmlElement node = (XmlElement)outDom.SelectSingleNode(Item.XPathResult);
			if (node != null)
				return node.InnerText;
			else
				throw new Exception("Cannot obtain user id");
		}

		public string GetDatabaseName() {
			return http_database;
		}

		public object GetOperatingParameter(string name, object defaultvalue) {
			return defaultvalue;
		}

		public object GetSrvContext() {
			return null;
		}

		public object GetFromCache(string key)
		{
			throw new NotSupportedException("Caching is not supported by HttpServerConnection.");
		}

		public void InsertIntoCache(string key, object value, string path)
		{
			throw new NotSupportedException("Caching is not supported by HttpServerConnection.");
		}

		private string _validateUserXmlResult = null;

		public string GetValidateUserXmlResult() {
			return _validateUserXmlResult;
		}

		/// <summary>
		/// The constructor sends a password of exactly 32 hex digits, in either case, unchanged;
		/// anything else, including 31 hex digits, is passed through ScalcMD5 first.
		/// </summary>
		private static Regex _id_regex = new Regex("^[0-9A-F]{32}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		private bool isLoggedIn = false;

		public virtual Item Login() {
			XmlDocument inDom = InternalUtils.CreateXmlDocument();
			XmlDocument outDom = InternalUtils.CreateXmlDocument();

			inDom.LoadXml("<Item/>");
			outDom.LoadXml("<Empty/>");
			
			CallAction("ValidateUser", inDom, outDom);
			
			// A successful ValidateUser reply carries the user id in Result/id; its absence means
			// the login failed.
			XmlElement identityNode = (XmlElement)outDom.SelectSingleNode("//Result/id");

			Innovator inn;
			if (identityNode == null) {
				string errormsg = null;

				// The fault text, when present, becomes the message of an error Item that is
				// returned, not thrown.
				XmlNode faultnode = outDom.SelectSingleNode(Item.XPathFault);
				if (faultnode != null)
					errormsg = faultnode.InnerText;
				else
					errormsg = "Failed to login";

				inn = new Innovator(this);
				return inn.newError(errormsg);
			}

			string identityStr = identityNode.InnerText;

			// to make sure that login succeeded, to establish default_vault
			inn = new Innovator(this);
			// A second request for the user's default_vault confirms that the headers now
			// authenticate; an error here is returned and leaves isLoggedIn false.
			Item item = inn.newItem("User", "get");
			item.setID(identityStr);
			item.setAttribute("select", "default_vault");
			Item result = item.apply();

			if (result.isError())
				return result;

			isLoggedIn = true;
			return result;
		}

		public void Logout() {
			Logout(false);
		}

		public void Logout(bool unlockOnLogout) {
			XmlDocument inDom = new XmlDocument();
			XmlDocument outDom = new XmlDocument();
			// The server flag is inverted: Logout() sends skip_unlock='1', Logout(true) sends
			// skip_unlock='0'.
			int skip_unlock = unlockOnLogout ? 0 : 1;
			inDom.LoadXml(string.Format("<logoff skip_unlock='{0}'/>", skip_unlock));
			outDom.LoadXml("<Empty/>");
			CallAction("Logoff", inDom, outDom);
			// Cleared whatever the server answered.
			isLoggedIn = false;
		}

		private static void seterror(XmlDocument outDOM, Exception ex) {
			seterror(outDOM, ex.GetType().FullName + ": " + ex.Message);
		}

		private static void seterror(XmlDocument outDOM, string message) {
			outDOM.LoadXml(fault_prototype);
			// The prototype always contains a detail element, so this lookup finds it.
			XmlElement detail = (XmlElement)outDOM.SelectSingleNode("//detail");
			detail.InnerText = message;
		}

		/// <summary>
		/// Example: culture en-US with UI culture de-DE gives "en-US,de-DE"; when both are en-US
		/// only "en-US" is sent. Any name other than locale or time_zone yields an empty string.
		/// </summary>
		private static string getParam(string pname) {
			string param = "";
			if("locale" == pname)
			{
				// By default, the parameter includes the current Locale and current UI Language using the Locale--UICulture format.
				// For CSharp Innovator.net, the culture and ui culture are preset to the machine settings, unless 
				// the Windows App runs under different culture context.
				string cc = I18NSystemInfo.CurrentCulture.Name;
				string cuc = I18NSystemInfo.CurrentUICulture.Name;
				param = cc;
				if(cc != cuc)
				{
					param += "," + cuc;
				}
			}
			else if("time_zone" == pname)
			{
				// The Client App can specify the time zone. If it is missing server cannot
				// determine that. This is a normal situation for Windows applications because
				// they always have only one client. Therefore, when the server does not find
				// proper header parameter, it creates the parameter using the Client settings.
				param = I18NSystemInfo.CurrentTimeZoneName;
			}

			return param;
		}


	}
}
