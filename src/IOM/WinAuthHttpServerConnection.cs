using Aras.IOM;
using System;
using System.Xml;
using System.Globalization;

namespace Aras.IOM
{
	public class WinAuthHttpServerConnection : HttpServerConnection
	{
		/// <summary>
		/// The empty credentials are placeholders; Login replaces both before it calls base.Login.
		/// </summary>
		internal WinAuthHttpServerConnection(string innovatorServerUrl, string database) : base(innovatorServerUrl, database, "", "")
		{
			// since we do not need the username and password fo this one we can for now set it to empty
		}

		public override Item Login()
		{
			XmlDocument inDom = InternalUtils.CreateXmlDocument();
			XmlDocument outDom = InternalUtils.CreateXmlDocument();

			inDom.LoadXml("<Item/>");
			outDom.LoadXml("<Empty/>");

			// invoke the IOMLogin.aspx and get the username/password from there
			int serverUrlPos = innovator_server_url.ToLower(CultureInfo.InvariantCulture).IndexOf("/server/innovatorserver.aspx");

			string iomURL = string.Format("{0}/Client/scripts/IOMLogin.aspx", innovator_server_url.Substring(0, serverUrlPos));
			// Sent without SOAP headers but with the Windows default credentials.
			CallActionImpl("", inDom, outDom, iomURL, false, true);

			XmlElement iomResultNode = (XmlElement)outDom.SelectSingleNode("//Result");

			if (iomResultNode == null)
			{
				string msg = "Failed to connect to IOMLogin.aspx. Either IOMLogin.aspx is not setup to use integrated Windows authentication or the authentication failed.";
				return new Innovator(this).newError(msg);
			}

			http_username = iomResultNode.SelectSingleNode("user").InnerText;
			string password = iomResultNode.SelectSingleNode("password").InnerText;

			// check if there was an error generating the password for the user
			if (password.Trim().Length == 0)
			{
				// When no password is produced, the user node carries the error text, so it is
				// used as the message.
				string Error = string.Format("Failed to authenticate with Innovator server '{0}'. Original error: {1}"
												, innovator_server_url, http_username);

				return new Innovator(this).newError(Error);
			}
			

			string hashStatus = iomResultNode.SelectSingleNode("hash").InnerText;
			
			//check if the hast status returned is true
			if(hashStatus.Trim().ToLower(CultureInfo.InvariantCulture) != "false")
				password = Innovator.ScalcMD5(password);

				// setting the password to the http server connection
			http_password = password;

			// Runs ValidateUser with the credentials obtained above.
			return base.Login();
		}
	}
}
