using System;
using System.Text;
using System.Xml;
using System.Collections;
using System.Security.Cryptography;
using System.Globalization;

namespace Aras.IOM
{

	/// <summary>
	/// IOM session.
	/// </summary>
	public class Innovator
	{
        private const string NO_CONNECTION_ERROR = "Failed to login: server connection is not set";
		private	IServerConnection	serverConnection;
        /// <summary>
        /// Cache of I18NSessionContext objects keyed by the server's validate-user XML, so each
        /// distinct login result is parsed only once.
        /// </summary>
        private Hashtable _i18nSessionContexts = new Hashtable();

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="serverConnection">Connection to the Innovator server.</param>
		public Innovator(IServerConnection serverConnection)
		{
			this.serverConnection = serverConnection;
		}

		/// <summary>
		/// This method is used to apply AML to the database and return the results as an item.
		/// </summary>
		/// <param name="AML">AML to apply.</param>
		/// <returns>Item containing the result of the query.</returns>
		public Item applyAML(string AML)
		{
			// Both documents come from newXMLDocument so request and response are built the same
			// way the rest of the API expects.
			XmlDocument aml = newXMLDocument();
			XmlDocument results = newXMLDocument();

			aml.LoadXml(AML);
			// The connection fills this placeholder document with the response, so it must already
			// be loaded before the call.
			results.LoadXml("<Empty />");

			serverConnection.CallAction("ApplyAML", aml, results);

			return _createItemFromDom(results);
		}

        /// <summary>
        /// This method is used to apply SQL to the database and return the results as an item.
        /// </summary>
        /// <param name="SQL">SQL to apply.</param>
        /// <returns>Item containing the result of the query.</returns>
        public Item applySQL(string SQL)
        {
            XmlDocument aml = newXMLDocument();
            XmlDocument results = newXMLDocument();

            aml.LoadXml("<sql />");
            // Setting InnerText escapes the SQL, so characters like < or & reach the server as
            // text instead of breaking the XML.
            aml.DocumentElement.InnerText = SQL;
            results.LoadXml("<Empty />");

            serverConnection.CallAction("ApplySQL", aml, results);

            return _createItemFromDom(results);
        }

		/// <summary>
		/// This method is used to apply a method  to the database and return the results as an item.
		/// </summary>
		/// <param name="methodName">Name of the method being called.</param>
		/// <param name="body">xml snippet to pass in the body tag to the method.</param>
		/// <returns>Item containing the result of the method.</returns>
		public Item applyMethod(string methodName, string body)
		{
            XmlDocument aml = newXMLDocument();
            XmlDocument results = newXMLDocument();

            // The body is concatenated as raw markup, so it must be a well-formed XML fragment or
            // LoadXml throws.
            aml.LoadXml("<Item type='Method'>" + body + "</Item>");
            aml.DocumentElement.SetAttribute("action", methodName);
            results.LoadXml("<Empty />");

			serverConnection.CallAction("ApplyMethod", aml, results);

			return _createItemFromDom(results);
		}

		/// <summary>
		/// Creates a new item without any Item type specified.
		/// </summary>
		/// <returns>A new item without any Item type set.</returns>
		public Item newItem()
		{
			return new Item(serverConnection, null, null, "full");
		}

		/// <summary>
		/// Creates a new item of the specified Item type.
		/// </summary>
		/// <param name="itemTypeName">Name of the item type.</param>
		/// <returns>New item of the specified Item type.</returns>
		public Item newItem(string itemTypeName)
		{
			return new Item(serverConnection, itemTypeName);
		}

		/// <summary>
		/// Creates a new item of the specified Item type and action.
		/// </summary>
		/// <param name="itemTypeName">Name of the item type.</param>
		/// <param name="action">Action that will be performed.</param>
		/// <returns>New item of the specified Item type with the specified action.</returns>
		public Item newItem(string itemTypeName, string action)
		{
			return new Item(serverConnection, itemTypeName, action);
		}

        /// <summary>
        /// Creates a new error
        /// </summary>
        /// <param name="explanation">Explanation of the error.</param>
        /// <returns>A new error</returns>
        public Item newError(string explanation)
        {
            Item o = Item.Create(serverConnection);
            XmlDocument xd = o.dom;

			// The fault code is always "1" here; getItemById and getItemByKeyedName treat code "0"
			// differently, so changing it changes how those callers read this error.
			xd.LoadXml("<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:i18n=\"http://www.aras.com/I18N\"><SOAP-ENV:Body><SOAP-ENV:Fault>\r\n" +
				"        <faultcode>" + "1" + "</faultcode>\r\n" +
				"        <faultactor></faultactor>\r\n" +
				"      </SOAP-ENV:Fault></SOAP-ENV:Body></SOAP-ENV:Envelope>");

			// The path accepts the SOAP envelope namespace or no namespace, so faults still match
			// if a prefix is dropped.
			XmlNode fault = xd.SelectSingleNode(Soap.EnvelopeBodyFaultXPath);

            XmlNode fs = fault.AppendChild(xd.CreateElement("faultstring"));
            fs.InnerText = explanation;

            return o;
        }

        /// <summary>
        /// Creates a new result
        /// </summary>
        /// <returns>A new result</returns>
        public Item newResult(string text)
        {
            Item o = Item.Create(serverConnection);
            o.dom.LoadXml("<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:i18n=\"http://www.aras.com/I18N\"><SOAP-ENV:Body><Result /></SOAP-ENV:Body></SOAP-ENV:Envelope>");
            
            XmlNode r = o.dom.SelectSingleNode("/" + Soap.EnvelopeBodyXPath + "/Result");
            // InnerText escapes the text, so markup in it is stored as literal characters.
            r.InnerText = text;

            return o;
        }

		/// <summary>
		/// This function creates and returns a standard XML DOM. This is the preferred way to
		/// get an XMLDocument, because it creates it in the same way the API expects it to be created.
		/// </summary>
		/// <returns>
		/// New XmlDocument.
		/// </returns>
		public XmlDocument newXMLDocument()
		{
			return InternalUtils.CreateXmlDocument();
		}

        /// <summary>
        /// Given a DOM containing an Item it will create a new Item object and load the DOM.
        /// </summary>
        /// <param name="dom">The XmlDocument containing a fully loaded Item.</param>
        /// <returns>A new item created from the specified DOM.</returns>
		public Item getItemInDom(XmlDocument dom)
		{
			// The search is document-wide, so the first Item at any depth is taken, including one
			// nested inside a result envelope.
			XmlElement node = (XmlElement)dom.SelectSingleNode("//Item");

			if (node == null)
				return null;

			Item item = Item.Create(serverConnection);
			// Loads a serialized copy, so later edits to the returned item do not touch the
			// caller's document.
			item.dom.LoadXml(dom.OuterXml);

			item.node = (XmlElement)item.dom.SelectSingleNode("//Item");

			return item;
		}

		/// <summary>
		/// Gets an item of the specified item type with the specified ID.
		/// </summary>
		/// <param name="itemTypeName">Name of the item type.</param>
		/// <param name="id">ID of the item.</param>
		/// <returns>Retrieved item.</returns>
		public Item getItemById(string itemTypeName, string id)
		{
			if ((itemTypeName == null) || (itemTypeName.Trim().Length == 0))
				throw new ArgumentException("Item type must be specified");

			if ((id == null) || (id.Trim().Length == 0))
				throw new ArgumentException("ID must be specified");

			XmlDocument doc = newXMLDocument();
			XmlDocument ret = newXMLDocument();

			doc.LoadXml("<Item />");
			doc.DocumentElement.SetAttribute("type", itemTypeName);
			doc.DocumentElement.SetAttribute("id", id);
			ret.LoadXml("<Empty />");

			serverConnection.CallAction("GetItem",
				doc,
				ret);

			Item i = _createItemFromDom(ret);

			// Fault code "0" is read as "nothing found" and becomes null; any other fault is
			// returned as an error item.
			if (i.isError() && (i.getErrorCode() == "0"))
				return null;
			else
				return i;
		}

		/// <summary>
		/// Gets an item of the specified item type with the specified keyed name
		/// </summary>
		/// <param name="itemTypeName">Name of the item type.</param>
		/// <param name="keyedName">Keyed Name of the item.</param>
		/// <returns>Retrieved item.</returns>
		public Item getItemByKeyedName(string itemTypeName, string keyedName)
		{
			if ((itemTypeName == null) || (itemTypeName.Trim().Length == 0))
				throw new ArgumentException("Item type must be specified");

			if ((keyedName == null) || (keyedName.Trim().Length == 0))
				throw new ArgumentException("Keyed name must be specified");

			XmlDocument doc = newXMLDocument();
			XmlDocument ret = newXMLDocument();

			doc.LoadXml("<Item type='" + itemTypeName + "'><keyed_name/></Item>");
			// Uses InnerText so the keyed name is escaped.
			doc.DocumentElement.SelectSingleNode("//keyed_name").InnerText = keyedName;
			ret.LoadXml("<Empty />");

			serverConnection.CallAction("GetItem",
				doc,
				ret);

			Item i = _createItemFromDom(ret);

			// Same rule as getItemById: code "0" means no match and returns null.
			if (i.isError() && (i.getErrorCode() == "0"))
				return null;
			else
				return i;
		}

        /// <summary>
        /// Generates a new ID. This does not verify that the ID is unique.
        /// </summary>
        /// <returns>
        /// New generated ID.
        /// </returns>
		public string getNewID()
		{
			// No connection is passed, so the generated ID is not written to the debug log.
			return _generateGUID(null);
		}

        /// <summary>
        /// Gets the next unique number in the sequence. 
        /// </summary>
        /// <param name="sequenceName">Name of the sequence.</param>
        /// <returns>
        /// The next unique number in the sequence.
        /// </returns>
		public string getNextSequence(string sequenceName)
		{
			XmlDocument doc = newXMLDocument();
			XmlDocument ret = newXMLDocument();

			doc.LoadXml("<Item><name/></Item>");
			doc.DocumentElement.SelectSingleNode("//name").InnerText = sequenceName;
			ret.LoadXml("<Empty />");

			serverConnection.CallAction("GetNextSequence",
				doc,
				ret);

			XmlElement node = (XmlElement)ret.SelectSingleNode(Item.XPathResult);

			// Returns null when the response has no Result element, for example when the server
			// answers with a fault.
			if (node == null)
				return null;

			return node.InnerText;
		}

        /// <summary>
        /// Returns the ID of the logged in user.
        /// </summary>
        /// <returns>ID of the logged in user.</returns>
		public string getUserID()
		{
			return serverConnection.GetUserId();
		}

		/// <summary>
		/// Returns a comma separated list of identity IDs of all 
		/// all the aliases of the current user
		/// </summary>
		/// <returns>IDs of the aliases of the current user.</returns>
		[Obsolete("The method will be removed from future release of IOM.", false)]
		public string getUserAliases()
		{
			Item aliasesItem = this.newItem("Alias");
			aliasesItem.setProperty("source_id", this.getUserID());
			Item result = aliasesItem.apply("get");

			// Only identities reached through each Alias's related_id are collected.
			XmlNodeList aliases = result.dom.SelectNodes(Item.XPathResult + "/Item[@type='Alias']/related_id/Item[@type='Identity']");

			StringBuilder output = new StringBuilder();

			for (int i = 0; i < aliases.Count; i++)
			{
				string id = InternalUtils.GetAttribute((XmlElement)aliases[i], "id");

				// One alias without an id makes the whole answer an empty string, discarding ids
				// already gathered.
				if (id == "")
					return "";

				if (output.Length > 0)
					output.Append(",");

				output.Append(id);
			}

			return output.ToString();

		}

		/// <summary>
		/// Gets Workflow Assigned Activities (to the user)
		/// </summary>
		/// <param name="state">
		/// Valid values are: 'Assigned',
		/// 'AssignedAndConsideringAssigned',
		/// 'All'
		/// </param>
		[Obsolete("The method will be removed from future releases of IOM. ", false)]
		public Item getAssignedActivities(string state, string userID)
		{
			XmlDocument doc = newXMLDocument();
			XmlDocument ret = newXMLDocument();

			// The state is inserted as raw markup; userID is not sent.
			doc.LoadXml("<inBasketViewMode>" + state + "</inBasketViewMode>");
			ret.LoadXml("<Empty />");

			serverConnection.CallAction("GetAssignedActivities",
				doc,
				ret);

			return _createItemFromDom(ret);
		}

		/// <summary>
		/// Calculates an MD5 representation of the string specified (32 characters).
		/// </summary>
		/// <param name="val">String to calculate MD5 representation.</param>
		/// <returns>MD5 representation of the string specified (32 characters).</returns>
		[Obsolete("The method will be removed from future releases of IOM. Please use Innovator.ScalcMD5(string) instead", false)]
		public string calcMD5(string val)
		{
			return ScalcMD5(val);
		}

		/// <summary>
		/// Calculates an MD5 representation of the string specified (32 characters).
		/// </summary>
		/// <param name="val">String to calculate MD5 representation.</param>
		/// <returns>MD5 representation of the string specified (32 characters).</returns>
		public static string ScalcMD5(string val)
		{
				System.Security.Cryptography.MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
				//convert the input text to an array of bytes
				System.Text.ASCIIEncoding	enc = new ASCIIEncoding();
				// ASCII encoding turns every non-ASCII character into '?', so strings that differ
				// only in such characters give the same hash.
				byte[] md5Data = enc.GetBytes(val);
			
				//create string for the return value
				string			retString = "";

				//hash the data
				md5Data = md5.ComputeHash(md5Data);

				//convert hashed data to string
				for (short i=0;i<md5Data.GetLength(0);i++)
				{
					string tempString = Convert.ToString(md5Data[i],16).ToLower(CultureInfo.InvariantCulture);
					// Convert.ToString(byte, 16) drops the leading zero, so 0x0A becomes "a";
					// padding keeps each byte two characters and the result 32.
					if (tempString.Length == 1)
						tempString = "0"+tempString;
					retString += tempString;
				}
					
				return retString;
		}

		public I18NSessionContext getI18NSessionContext()
		{
			string validateUserXml = serverConnection.GetValidateUserXmlResult();
			
			// A null result is stored under the empty-string key, since Hashtable rejects null
			// keys.
			if ( validateUserXml == null ) validateUserXml = "";
				
			// Check-then-add on a plain Hashtable; two threads running at once could both reach
			// Add and one would throw on the duplicate key.
			if ( ! _i18nSessionContexts.ContainsKey( validateUserXml ) )
			{
				_i18nSessionContexts.Add( validateUserXml, new I18NSessionContext( validateUserXml ) );
			}
			
			return ( I18NSessionContext)_i18nSessionContexts[ validateUserXml ] ;
		}
	    
		private Item _createItemFromDom(XmlDocument dom)
		{
			// The type and action are empty and the mode is "simple"; the content comes only from
			// the DOM set below.
			Item i = new Item(serverConnection, "", "", "simple");

			// We are only allowing the return Item to contain multiple Items if it is an error.
			if (dom.SelectSingleNode(Item.XPathFault) != null)
				i.dom = dom;
			else
				i.loadAML(dom.OuterXml);

			return i;
		}

		internal static string _generateGUID(IServerConnection sc)
		{
			// Format "N" gives 32 hex digits with no dashes, upper-cased, e.g.
			// "3F2504E04F8911D39A0C0305E82C3301".
			string s = Guid.NewGuid().ToString("N").ToUpper();
			
			if (sc != null)
				sc.DebugLog("NewID", s);

			return s;
		}
	}
}
