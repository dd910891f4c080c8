namespace Aras.IOM
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Collections;
    using System.Xml.Xsl;
    using System.Globalization;
    using Aras.Utils;


    
    /// <summary>
    /// Class ‘Item’ is an Innovator data representation class. It wraps 
    /// XML DOM based or XML node list based Innovator XML data items into the ‘Item’ object;
    /// allows submitting the Item object to Innovator servers for execution;
    /// returns results represented as an instance of the ‘Item’ object. 
    /// This class is instantiated by the host application via method Innovator.newItem().
    /// </summary>
    public class Item
    {
        #region Class members and instance variables
        private const string NOT_AN_ITEM_EXCEPTION = "Not a single item";
        private const string ARG_NOT_AN_ITEM_EXCEPTION = "The argument passed to the method is not a single item";
        private const string WRONG_ITEM_STRUCTURE_EXCEPTION =
			"Wrong internal structure of the {0}; e.g. item's \"dom\" is not set; or item's \"node\" doesn't belong to the item's \"dom\"; or both \"node\" and \"nodeList\" are null; etc.";
        private const string NOT_SHARED_DOM =
			"{0} and {1} must reference the same ArasXmlDocument through their 'dom' property";

        public static readonly string XPathResult = "//Result";
        public static readonly string XPathResultItem = XPathResult + "/Item";
        public static readonly string XPathFault = "/" + Soap.EnvelopeBodyFaultXPath;
        private const string SERVER_RETURNS_FAULT_IN_INTERNAL_QUERY = "Server returns fault in internal query";

        private const int NodeDocMatch = 0x001;
        private const int NodeListDocMatch = 0x002;
        private const int NodeIsItem = 0x004;
        private const int NodeListAreItems = 0x008;
        private const int NodeListAreSiblings = 0x010;
        private const int NodeIsLogical = 0x020;

		//Attribute Names
        private const string CONDITION_ATTR = "condition";
        #endregion


        #region Instance variables
        /// <summary>
        /// The Item’s XmlDocument.
        /// </summary>
        private XmlDocument _dom;
        /// <summary>
        /// The Single Item’s XMLElement.
        /// </summary>
        private XmlElement _node;
        /// <summary>
        /// The Item collection’s XMLNodelist.
        /// </summary>
        private XmlNodeList _nodeList;    
        /// <summary>
        /// reference on parent Innovator
        /// </summary>
        private Innovator parentInnovator;
        protected IServerConnection serverConnection;
        #endregion Instance variables

        #region Constructors

        protected Item(IServerConnection serverConnection) : this(serverConnection, "", "") { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serverConnection">The server connection.</param><param name="itemTypeName">The Item type name.</param>
        internal Item(IServerConnection serverConnection, string itemTypeName) : this(serverConnection, itemTypeName, "", "full") {}
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serverConnection">The server connection.</param><param name="itemTypeName">The Item type name.</param><param name="action">The action to perform on this Item. The action must be expressible in the Innovator AML query language.</param>
        internal Item(IServerConnection serverConnection, string itemTypeName, string action) : this(serverConnection, itemTypeName, action, "full") {}

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serverConnection">The server connection.</param><param name="itemTypeName">The Item type name.</param><param name="action">The action to perform on this Item. The action must be expressible in the Innovator AML query language.</param><param name="mode">Indicates if a new root element “Item” and a new XMLDocument should be created.</param>
        internal Item(IServerConnection serverConnection, string itemTypeName, string action, string mode)
        {
            // "simple" mode, or a null mode, leaves dom, node and nodeList all null. The caller
            // must assign dom and node before using any method that checks structure.
            if (mode == null || mode == "simple")
            {
                this.dom = null;
                this.node = null;
                this.nodeList = null;
                this.serverConnection = serverConnection;
            }
            else
            {
                this.dom = newXMLDocument();
                // A fresh item starts with isNew='1' and isTemp='1'. isNew() reads this attribute.
                this.dom.LoadXml("<Item isNew='1' isTemp='1' />");
                this.node = (XmlElement)this.dom.SelectSingleNode("/Item");
                this.nodeList = null;
                this.serverConnection = serverConnection;

                if (itemTypeName != null && itemTypeName.Trim().Length > 0)
                {
                    this.setType(itemTypeName);
                    if (action != null && action.Trim().Length > 0)
                    {
                        this.setAction(action);

                        // Only "add" and "create" get an id generated up front. Other actions
                        // leave the id unset.
                        if (action == "add" || action == "create")
                            this.setNewID();
                    }
                }
            }
            // Every Item gets its own Innovator over the same connection. getInnovator() returns
            // this instance, and language lookups go through it.
            parentInnovator = new Innovator(serverConnection);
        }
        #endregion

        #region CLR-implemented members

        /// <summary>
        /// Gets the Item’s XMLDocument.
        /// </summary>
        /// <returns>the Item’s XMLDocument.</returns>
        public XmlDocument dom
        {
            get
            {
                return _dom;
            }
            set
            {
                _dom = value;
            }
        }


        /// <summary>
        /// The Single Item’s XMLElement.
        /// </summary>
        /// <returns>returns the Item's XmlElement.</returns>
        public XmlElement node
        {
            get
            {
                return _node;
            }
            set
            {
                _node = value;
            }
        }

        /// <summary>
        /// The Item collection’s XMLNodelist.
        /// </summary>
        /// <returns>returns the Item's XmlNodeList.</returns>
        public XmlNodeList nodeList
        {
            get
            {
                return _nodeList;
            }
            set
            {
                _nodeList = value;
            }
        }
        #endregion

        /// <summary>
        /// Method loads the item from a string in AML format.
        /// </summary>
        /// <param name="AML">A string that contains Innovator AML statement.</param>
        public void loadAML(string AML)
        {
            if (dom == null) dom = new XmlDocument();
            try
            {
                // The resolver is cleared before loading, so the parsed AML cannot pull in
                // external DTDs or entities.
                dom.XmlResolver = null;
                dom.LoadXml(AML);
            }
            catch (XmlException ex)
            {
                // When parsing fails, dom is dropped. The finally block then runs _initNodes on a
                // null dom, which clears node and nodeList, so the item ends up empty rather than
                // half-loaded.
                dom = null;
                throw ex;
            }
            finally
            {
                _initNodes();
            }
        }
        #region Cross-platform methods

        // <summary>
        /// Post the method with no additional parameters.
        /// </summary>
        /// <returns>The result of the method invocation.</returns>
        public Item apply()
        {
            return apply(null, null);
        }
        
        // <summary>
        /// Post the method with no additional parameters.
        /// </summary>
        /// <param name="action">The action to perform.</param>
        /// <returns>The result of the method invocation.</returns>
        public Item apply(string action)
        {
            return apply(action, null);
        }

        // <summary>
        /// Post the method with additional parameters.
        /// </summary>
        /// <param name="argsObject">Additional parameters.</param>
        /// <returns>The result of the method invocation.</returns>
        public Item apply(Hashtable argsObject)
        {
            return apply(null, argsObject);
        }

        // <summary>
        /// Post the method with additional parameters.
        /// </summary>
        /// <param name="action">The action to perform.</param>
        /// <param name="argsObject">Additional parameters.</param>
        /// <returns>The result of the method invocation.</returns>
        public Item apply(string action, Hashtable argsObject)
        {
            // A WorkflowMap under an 'a' root is the only structure that may be applied without a
            // single Item node.
            if (!_checkInternalStructure(NodeIsItem)
                && dom.SelectSingleNode("a/WorkflowMap") == null) //Launch Workflow Map
                throw new Exception(NOT_AN_ITEM_EXCEPTION);
            if (!_checkInternalStructure(NodeDocMatch))
                throw new Exception(String.Format(WRONG_ITEM_STRUCTURE_EXCEPTION, "'this' item"));

            if (action != null && action.Length > 0)
                node.SetAttribute("action", action);

            if (argsObject != null && argsObject.Count > 0)
            {
                // The caller's Hashtable is only read here. Each entry is written as a property by
                // ToString(), so a null value throws.
                Hashtable argumentsObject = Hashtable.Synchronized(argsObject);
				IDictionaryEnumerator dictionaryEnumerator = argumentsObject.GetEnumerator();
                while (dictionaryEnumerator.MoveNext())
                {
                    setProperty(dictionaryEnumerator.Key.ToString(), dictionaryEnumerator.Value.ToString());
                }
            }

            bool forwardFilesToVaultServers = false;
            XmlNodeList filesToMove = null;
            // The vault path is taken only for HTTP connections, and only when some File item
            // being added, updated or created has both an actual_filename and a Located
            // related_id.
            if (serverConnection is HttpServerConnection)
            {
                // descendant-or-self also finds File items nested anywhere inside this item, not
                // just a File at the top.
                filesToMove = node.SelectNodes("descendant-or-self::Item[@type='File' and (@action='add' or @action='update' or @action='create') and actual_filename and Relationships/Item[@type='Located']/related_id]");
                forwardFilesToVaultServers = filesToMove.Count > 0;
            } 

            if (forwardFilesToVaultServers)
            {
                return _applyThroughVaultServer(filesToMove);
            }
            else
            {
                // "simple" mode (mode null) yields an empty shell. Its dom is assigned from the
                // response below.
                Item resultItem = new Item(serverConnection, null, null, null);
                XmlDocument amlDocument = newXMLDocument();

                XmlDocument amlDocLightWeight = newXMLDocument();
                // Only this node's XML is sent, not the whole document, so sibling items in a
                // collection are not submitted.
                amlDocLightWeight.LoadXml(node.OuterXml);
                serverConnection.CallAction("ApplyItem", amlDocLightWeight, amlDocument);

                resultItem.dom = amlDocument;
                // On a SOAP fault, _initNodes is skipped. The result keeps the fault document with
                // node and nodeList null, and isError() reports it.
                if (amlDocument.SelectSingleNode(XPathFault + "/faultcode") == null)
                {
                    resultItem._initNodes();
                }

                return resultItem;
            }
        }

        // <summary>
        /// Post the method with additional parameters.
        /// </summary>
        /// <param name="argsObject">Additional parameters</param>
        /// <param name="action"></param>
        /// <param name="location">Url of Vault</param>
        /// <returns>The result of the method invocation.</returns>
        [Obsolete("The method will be removed from future releases of IOM APIs. Please use Item.apply() | Item.apply(String) | Item.apply(string, Hashtable) instead")]
        public Item apply(string action, Hashtable argsObject, string location)
        {
            return apply(action, argsObject);
        }

        // <summary>
        //  Method applies and XSL stylesheet to the Item. The user can pass either an URL or as a string.
        /// </summary>
        /// <param name="xslStylesheet">A string that contains XSL data.</param>
        /// <param name="type">Type of the first argument</param>
        /// <returns>A string representation of the result of the stylesheet application.</returns>
        public string applyStylesheet(string xslStylesheet, string type)
        {
            XslCompiledTransform t = new XslCompiledTransform();
			// The type comparison is culture-invariant and case-insensitive, so "URL" and " Text "
			// are accepted.
			string lowerCaseType = type.Trim().ToLower(CultureInfo.InvariantCulture);
            if (lowerCaseType == "url")
                t.Load(xslStylesheet);
            else if (lowerCaseType == "text")
                t.Load(new System.Xml.XmlTextReader(new StringReader(xslStylesheet)) { XmlResolver = null });

            using (MemoryStream results = new MemoryStream())
            {
                // The transform reads a serialized copy of the whole document, not just this node,
                // so every item in it is visible to the stylesheet.
                t.Transform(new System.Xml.XmlTextReader(new StringReader(this.dom.OuterXml)) { XmlResolver = null }, null, results);
                // The stream is rewound before reading. Without this, the reader would start at
                // the end and return an empty string.
                results.Position = 0;
                using (System.IO.StreamReader rdr = new System.IO.StreamReader(results, true))
                    return rdr.ReadToEnd();
            }
        }

        // <summary>
        /// Clone this Item.
        /// </summary>
        /// <param name="cloneRelationships">Indicates if relationship Items should be cloned as well.</param>
        /// <returns>The cloned Item.</returns>
        public Item clone(bool cloneRelationships)
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            Item clonedItem = newItem();
            // The clone is built from this node's XML only, in a new document, so it shares no
            // nodes with the original.
            clonedItem.dom.LoadXml(node.OuterXml);
            clonedItem.node = (System.Xml.XmlElement)clonedItem.dom.SelectSingleNode("//Item");
            // The clone gets a fresh id and the "add" action, so applying it creates a new item
            // rather than touching the original.
            clonedItem.setNewID();
            clonedItem.setAction("add");

            if (!cloneRelationships)
            {
                XmlElement relNode = (XmlElement)clonedItem.node.SelectSingleNode("Relationships");
                if (relNode != null)
                    relNode.ParentNode.RemoveChild(relNode);
            }
            else
            {
                // ".//Relationships/Item" also reaches relationships nested under related items.
                // Each one gets a new id and "add", so nothing in the copy keeps an existing id.
                XmlNodeList relationships = clonedItem.node.SelectNodes(".//Relationships/Item");
            
                for (int index=0; index<relationships.Count; index++)
                {
                    ((XmlElement)relationships[index]).SetAttribute("id", getNewID());
                    ((XmlElement)relationships[index]).SetAttribute("action", "add");
                }
            }

            return clonedItem;
        }

        // <summary>
        /// Create an Item representing a relationship with this Item.
        /// </summary>
        /// <param name="type">The type of the related Item.</param>
        /// <param name="action">The action to perform on the related Item.</param>
        /// <returns>The created relationship Item.</returns>
        public Item createRelationship(string type, string action)
        {
            return createInnerItem("Relationships", type, action, false);
        }
        
        // <summary>
        /// Create an Item that is a child of this Item.
        /// </summary>
        /// <param name="propName">The name of the property to place the child under.</param>
        /// <param name="type">The type of the child Item.</param>
        /// <param name="action">The action to perform on the child Item.</param>
        /// <returns>The created child Item.</returns>
        public Item createPropertyItem(string propName, string type, string action)
        {
            return createInnerItem(propName, type, action, true);
        }

        // <summary>
        /// Create an Item that is the related_id item.
        /// </summary>
        /// <param name="type">The type of the related_id Item.</param>
        /// <param name="action">The action to perform on the related_id Item.</param>
        /// <returns>The created related_id Item.</returns>
        public Item createRelatedItem(string type, string action)
        {
            return createInnerItem("related_id", type, action, true);
        }

        // <summary>
        /// Assigns the Item a new ID.
        /// </summary>
        public void setNewID()
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

			string generatedID = getNewID();
            // An id is set only when generation returned one; a null result leaves the current id
            // in place.
            if (generatedID != null)
                setID(generatedID);
        }

        // <summary>
        /// Returns a new GUID.
        /// </summary>
        /// <returns>A new GUID.</returns>
        public string getNewID()
        {
            return Innovator._generateGUID(null);
        }

        
        // <summary>
        /// Method can be used to ask Innovator Server to send an item via an Email. 
        /// This may be useful if Item object is assigned to some Innovator process 
        /// and the current user is interested to get this process in his/her email client 
        /// application.
        /// </summary>
        /// <returns>True if server processed the method successfully; False if server encountered an error and returned fault.</returns>
        public bool email(Item emailItem, Item identityItem)
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            XmlDocument amlDoc = newXMLDocument();
            XmlDocument resultDoc = newXMLDocument();                          
            amlDoc.LoadXml(node.OuterXml);
            resultDoc.LoadXml("<Empty />");

            // The request is a copy of this item with its action changed to EmailItem, so this
            // item's own action attribute is untouched.
            XmlElement applyItemNode = (XmlElement)amlDoc.SelectSingleNode("//Item");
            applyItemNode.SetAttribute("action", "EmailItem");
            // The identity name and the e-mail item travel as specially named child elements of
            // the request item.
            XmlElement identnode = (XmlElement)applyItemNode.AppendChild(amlDoc.CreateElement("___aras_email_identity_name___"));
            identnode.InnerText = identityItem.getProperty("name");
            XmlElement emailItemNode = (XmlElement)applyItemNode.AppendChild(amlDoc.CreateElement("___aras_email_item___"));
            // The e-mail item's node is imported with its full subtree into the request document.
            emailItemNode.AppendChild(amlDoc.ImportNode(emailItem.node, true));

            serverConnection.CallAction("ApplyItem", amlDoc, resultDoc);

            // Only a faultcode counts as failure. Any other response is reported as success.
            if (resultDoc.SelectSingleNode(XPathFault + "/faultcode") != null)
                return false;
            return true;
        }

        // <summary>
        /// Method checks if the Item is new.
        /// </summary>
        /// <returns>True if the Item is new; otherwise false.</returns>
        public bool isNew()
        {
            if (!_checkInternalStructure(NodeIsItem))
                return false;

            if (getAttribute("isNew") == "1")
                return true;
            return false;
        }

        // <summary>
        /// Method checks if the Item is root.
        /// </summary>
        /// <returns>True if the Item is root; otherwise false.</returns>
        public bool isRoot()
        {
            XmlNodeList nodes;
            if (!_checkInternalStructure(NodeIsItem))
                return false;

            // An Item nested inside another Item, in a property or a relationship, is not a root.
            nodes = node.SelectNodes("ancestor::node()[local-name()='Item']");
            if (nodes.Count > 0)
                return false;

            // An item with sibling Items under the same parent is part of a collection, not a
            // root.
            nodes = node.ParentNode.SelectNodes("Item");
            if (nodes.Count > 1)
                return false;

            return true;
        }

        // <summary>
        /// Method checks if the Item is a collection.
        /// </summary>
        /// <returns>True if the Item is a collection; otherwise false.</returns>
        public bool isCollection()
        {
            if (!isError())
            {
                // A collection is any non-error item holding a nodeList with no single node. A
                // nodeList of one still counts as a collection.
                if (nodeList != null && (node == null))
                    return true;
            }

            return false;
        }

        // <summary>
        /// Method checks if the Item is locked.
        /// </summary>
        /// <remarks>Method is cost expensive because it involves server round trip to obtain current lock user ID for this item.</remarks>
        /// <returns>0 - if the Item is not locked; 1 - if the Item is locked by current user; 2 - if the item is locked by another user.</returns>
        [Obsolete("The method will be removed from future releases of IOM APIs. Please use Item.fetchLockStatus() or Item.getLockStatus() instead")]
        public int isLocked()
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            // A new item has never been stored, so no server lookup is done and it reports as
            // unlocked.
            if (this.isNew()) return 0;

            string lockingUserID = "";
            // The server is queried only when the locked_by_id element is absent. hasProperty
            // treats "id" as always present.
            if (!this.hasProperty("locked_by_id"))
            {
                Item getLockedItem = this.newItem(this.getType(), "get");
                getLockedItem.setAttribute("select", "locked_by_id");
                getLockedItem.setID(getID());
                getLockedItem = getLockedItem.apply();
                if (getLockedItem.isError()) throw new Exception(SERVER_RETURNS_FAULT_IN_INTERNAL_QUERY);
                if (!getLockedItem._checkInternalStructure(NodeIsItem))
                    throw new Exception(NOT_AN_ITEM_EXCEPTION);

                lockingUserID = getLockedItem.getProperty("locked_by_id", "");
            }
            else lockingUserID = getProperty("locked_by_id", "");

            // An empty locked_by_id means unlocked. Otherwise the value is compared with the
            // connection's current user id: a match means locked by the current user, anything
            // else means locked by another user.
            if (lockingUserID == "")
                return 0;
            else if (lockingUserID == serverConnection.GetUserId())
                return 1;
            else
                return 2;
        }

        // <summary>
        /// Method checks if the Item is locked.
        /// </summary>
        /// <remarks>Method is more reliable variant of isLocked. It is cost expensive because it involves server round trip to obtain current lock user ID for this item.</remarks>
        /// <returns>
        /// -1 - if lock status checking failed due to server error
        /// 0 - if the Item is not locked
        /// 1 - if the Item is locked by current user
        /// 2 - if the item is locked by another user
        /// </returns>
        public int fetchLockStatus()
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

			string id = this.getID();
            if (id.Length == 0)
                throw new Exception("Item ID is not set");
			string type = this.getType();
            if (type.Length == 0)
                throw new Exception("Item type is not set");

            Item getLockStatusItem = newItem(type, "get");
            getLockStatusItem.setAttribute("select", "locked_by_id");
            getLockStatusItem.setID(id);
			Item queryResultItem = getLockStatusItem.apply();
            // A server fault yields -1 instead of an exception, unlike the obsolete isLocked.
            if (queryResultItem.isError())
                return -1;

			string lockingUserID = queryResultItem.getProperty("locked_by_id", "");
            // The fetched value is cached on this item, so a later getLockStatus() sees it without
            // another round trip.
            setProperty("locked_by_id", lockingUserID);

            if (lockingUserID.Length == 0)
                return 0;
            else if (lockingUserID == serverConnection.GetUserId())
                return 1;
            else
                return 2;
        }

        // <summary>
        /// Method checks if the Item is locked.
        /// </summary>
        /// <remarks>Method uses the locked_by_id property already present in the item; it does not query the server.</remarks>
        /// <returns>
        /// 0 - if the Item is not locked
        /// 1 - if the Item is locked by current user
        /// 2 - if the item is locked by another user
        /// </returns>
        public int getLockStatus()
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            // getLockStatus trusts the local locked_by_id only. An item that never had the
            // property reads as unlocked.
            if (this.isNew()) return 0;

			string lockingUserID = getProperty("locked_by_id", "");

            if (lockingUserID.Length == 0)
                return 0;
            else if (lockingUserID == serverConnection.GetUserId())
                return 1;
            else
                return 2;
        }

        // <summary>
        /// Method checks if the Item is an error.
        /// </summary>
        /// <returns>True if the Item is an error; otherwise false.</returns>
        public bool isError()
        {
			return (dom != null) && (dom.SelectSingleNode(XPathFault) != null);
        }

        // <summary>
        /// Method checks if the Item is empty, i.e. contains no result item(s).
        /// </summary>
        /// <returns>True if the Item has no results; otherwise false.</returns>
        public bool isEmpty()
        {
            if (isError())
            {
                if (getErrorCode() == "0") 
                    return true;
            }

            return false;
        }

        // <summary>
        /// Gets an Item attribute value.
        /// </summary>
        /// <param name="attributeName">The name of the attribute to get.</param>
        /// <returns>The value of the attribute or null.</returns>
        public string getAttribute(string attributeName)
        {
            return getAttribute(attributeName, null);
        }

        // <summary>
        /// Gets an Item attribute value.
        /// </summary>
        /// <param name="attributeName">The name of the attribute to get.</param>
        /// <param name="defaultValue">The value to be returned in the target attribute does not exist</param>
        /// <returns>The value of the attribute or null.</returns>
        public string getAttribute(string attributeName, string defaultValue)
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            // A present but empty attribute returns "", not the default. The default applies only
            // when the attribute is missing.
            if (InternalUtils.HasAttribute(node, attributeName))
                return InternalUtils.GetAttribute(node, attributeName);

            return defaultValue;
        }

        // <summary>
        /// Sets an Item attribute value.
        /// </summary>
        /// <param name="attributeName">The name of the attribute to set.</param>
        /// <param name="attributeValue">The value of the attribute to set.</param>
        public void setAttribute(string attributeName, string attributeValue)
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            node.SetAttribute(attributeName, attributeValue);
        }

        // <summary>
        /// Method removes the attribute from the Item.
        /// </summary>
        /// <param name="attributeName">Name of the attribute to remove.</param>
        public void removeAttribute(string attributeName)
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            if (InternalUtils.HasAttribute(node, attributeName))
                node.RemoveAttribute(attributeName);
        }

        // <summary>
        /// Gets the Item’s action attribute value.
        /// </summary>
        /// <returns>The Item’s action attribute value.</returns>
        public string getAction()
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            string action = getAttribute("action");
            return action != null ? action : "";
        }

        // <summary>
        /// Sets the Item’s action attribute value.
        /// </summary>
        /// <param name="action">Item’s new action attribute value.</param>
        public void setAction(string action)
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            setAttribute("action", action);
        }
       
        // <summary>
        /// Returns the Innovator object instance which was used to create this Item instance (host application uses Innovator.newItem() in order to obtain this Item instance).
        /// </summary>
        /// <returns>The Innovator object instance.</returns>
        public Innovator getInnovator()
        {
            return parentInnovator;
        }

        // <summary>
        /// Gets the Item’s id attribute value.
        /// </summary>
        /// <returns>Value if the Item’s id attribute.</returns>
        public string getID()
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);
            
            string id = getAttribute("id", "");
            if (id.Length == 0)
            {
                // When the id attribute is empty, an id child element is used, but only if its
                // condition is absent or "eq". An id given with any other condition, such as
                // "like", is a search pattern rather than an id, so "" is returned.
                XmlElement idNode = (XmlElement)node.SelectSingleNode("id");
                if (idNode != null)
                {
					string condition = null;
                    if (InternalUtils.HasAttribute(idNode, CONDITION_ATTR))
                        condition = InternalUtils.GetAttribute(idNode, CONDITION_ATTR);
                    if (condition == null || condition == "eq")
                        id = idNode.InnerText.Trim();
                }
            }

            return id;
        }

        // <summary>
        /// Sets the Item’s ID value.
        /// </summary>
        /// <param name="id">The ID value to be set.</param>
        public void setID(string id)
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            // The attribute and any existing id element are both updated, so getID() and the id
            // criterion agree. An id element is never created here.
            this.setAttribute("id", id);           
			XmlNode idNode = node.SelectSingleNode("id");
            if (idNode != null)
                idNode.InnerText = id;
        }

        // <summary>
        /// Gets the Item’s type attribute value.
        /// </summary>
        /// <returns>Value of the Item’s type attribute.</returns>
        [System.CLSCompliant(false)]
        public string getType()
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            string type = getAttribute("type");
            return type != null ? type : "";
        }

        // <summary>
        /// Sets the Item’s type attribute value.
        /// </summary>
        /// <param name="itemTypeName">The Item type attribute value.</param>
        public void setType(string itemTypeName)
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            setAttribute("type", itemTypeName);
        }

        // <summary>
        /// Gets the Item’s property value.
        /// </summary>
        /// <param name="propertyName">The name of the property to get.</param>
        /// <returns>Value of the Item’s property.</returns>
        public string getProperty(string propertyName)
        {
            return getProperty(propertyName, null);
        }

        // <summary>
        /// Gets the Item’s property value.
        /// </summary>
        /// <param name="propertyName">The name of the property to get.</param>
        /// <param name="defaultValue">The value to be returned in case if the target property does not exist</param>
        /// <returns>Value of the Item’s property.</returns>
        public string getProperty(string propertyName, string defaultValue)
        {
            return getProperty(propertyName, defaultValue, null);
        }

        // <summary>
        /// Gets the Item’s property value for specific language
        /// </summary>
        /// <param name="propertyName">The name of the property to get.</param>
        /// <param name="defaultValue">The value to be returned in case if the target property does not exist</param>
        /// <param name="lang">The language of the property or Null</param>
        /// <returns>Value of the Item’s property.</returns>
        public string getProperty(string propertyName, string defaultValue, string lang)
        {
            // Logical nodes (and/or/not) may read, set and remove properties because they hold
            // search criteria in the same shape as an Item.
            if (!(_checkInternalStructure(NodeIsItem) || _checkInternalStructure(NodeIsLogical))) //Allow getting the property of the logical item
                throw new Exception(NOT_AN_ITEM_EXCEPTION);
            

            String propertyValue = null;
            XmlElement propertyElem = (XmlElement)_getPropertyForLanguage(propertyName, lang);
            
			int defaultOrTranslatedValuePresent = 0;
            
			if (propertyElem != null)
            {
                // A property that holds an Item yields that item's id. A nested item with no id
                // therefore counts as missing and returns the default.
                XmlElement subItemNode = (XmlElement)propertyElem.SelectSingleNode("Item");
                if (subItemNode != null)
                {
                    Item subItem = new Item(serverConnection, null, null, null);
                    subItem.dom = dom;
                    subItem.node = subItemNode;
                    
                    propertyValue = subItem.getID();
                    defaultOrTranslatedValuePresent = propertyValue.Length;
                }
                else
                {
                    propertyValue = propertyElem.InnerText;
					// Plain text counts as present unless is_null="1" and the text is empty. An
					// empty element without is_null returns "" rather than the default.
					defaultOrTranslatedValuePresent =
						(propertyElem.HasAttribute("is_null") && propertyElem.GetAttribute("is_null") == "1" &&
						 propertyValue.Length == 0)
							? 0
							: 1;
                }
            }

            if (defaultOrTranslatedValuePresent == 0)
                return defaultValue;

            return propertyValue;
        }


        // <summary>
        /// Sets the Item’s property value.
        /// </summary>
        /// <param name="propertyName">The name of the property to set.</param>
        /// <param name="propertyValue">The value of the property to set.</param>
        public void setProperty(string propertyName, string propertyValue)
        {
            setProperty(propertyName, propertyValue, null);
        }
        // <summary>
        /// Sets the Item’s property value for specific language.
        /// </summary>
        /// <param name="propertyName">The name of the property to set.</param>
        /// <param name="propertyValue">The value of the property to set.</param>
        /// <param name="lang">The language of the property or null</param>
        public void setProperty(string propertyName, string propertyValue, string lang)
        {
            if (!(_checkInternalStructure(NodeIsItem) || _checkInternalStructure(NodeIsLogical))) //Allow setting the property of the logical item
                throw new Exception(NOT_AN_ITEM_EXCEPTION);
            
            XmlElement propertyElem = (XmlElement)_getPropertyForLanguage(propertyName, lang);
            if (propertyElem == null)
            {
                propertyElem = (XmlElement)_createElementForLanguage(propertyName, lang);
            }
            // propertyValue may be null here. The branch below then resets the text to empty and
            // marks the element with is_null="1".
            propertyElem.InnerText = propertyValue;
            if (lang != null)
                propertyElem.SetAttribute("xml:lang", lang);

            if (propertyValue == null) {
                propertyElem.SetAttribute("is_null", "1");
                propertyElem.InnerText = string.Empty;
            } else {
                // is_null is removed only for non-empty values. Setting "" on a property
                // previously set to null keeps is_null="1", so getProperty still returns the
                // default.
                if (propertyValue.Length > 0 && InternalUtils.GetAttribute(propertyElem, "is_null") == "1") propertyElem.RemoveAttribute("is_null");
                propertyElem.InnerText = propertyValue;
            }
        }

        // <summary>
        /// Removes an Item property.
        /// </summary>
        /// <param name="propertyName">The name of the property to remove.</param>
        public void removeProperty(string propertyName)
        {
            removeProperty(propertyName, null);
        }

        // <summary>
        /// Removes an Item property for specific language.
        /// </summary>
        /// <param name="propertyName">The name of the property to remove.</param>
        /// <param name="lang">The language of the property or null</param>
        public void removeProperty(string propertyName, string lang)
        {
            if (!(_checkInternalStructure(NodeIsItem) || _checkInternalStructure(NodeIsLogical))) //Allow removing the property of the logical item
                throw new Exception(NOT_AN_ITEM_EXCEPTION);
            
            XmlElement propertyElem = (XmlElement)_getPropertyForLanguage(propertyName, lang);
            // Only direct children of node are removed, which is where _getPropertyForLanguage
            // searches.
            if (propertyElem != null)
                node.RemoveChild(propertyElem);
        }
        // <summary>
        /// Gets the Item’s property condition value.
        /// </summary>
        /// <param name="propertyName">The name of the property for which condition is needed</param>
        /// <returns>The Item’s property condition value.</returns>
        public string getPropertyCondition(string propertyName)
        {
            return getPropertyCondition(propertyName, null);
        }
        // <summary>
        /// Gets the Item’s property condition value for specific language.
        /// </summary>
        /// <param name="propertyName">The name of the property for which condition is needed</param>
        /// <param name="lang">The language of the property or Null</param>
        /// <returns>The Item’s property condition value.</returns>
        public string getPropertyCondition(string propertyName, string lang)
        {
            if (!(_checkInternalStructure(NodeIsItem) || _checkInternalStructure(NodeIsLogical))) //Allow getting the property of the logical item
                throw new Exception(NOT_AN_ITEM_EXCEPTION);
            return getPropertyAttribute(propertyName, CONDITION_ATTR, null, lang);
        }

        // <summary>
        /// Sets the Item property’s condition value.
        /// </summary>
        /// <param name="propertyName">The name of the property for which condition need t set.</param>
        /// <param name="condition">The new property’s condition.</param>
        public void setPropertyCondition(string propertyName, string condition)
        {
            setPropertyCondition(propertyName, condition, null);
        }
        // <summary>
        /// Sets the Item property’s condition value.
        /// </summary>
        /// <param name="propertyName">The name of the property for which condition is required.</param>
        /// <param name="condition">The new property’s condition.</param>
        ///<param name="lang">The language of the property or null</param>
        public void setPropertyCondition(string propertyName, string condition, string lang)
        {
            setPropertyAttribute(propertyName, CONDITION_ATTR, condition, lang);
        }

        // <summary>
        /// Gets the value of the property attribute.
        /// </summary>
        /// <param name="propertyName">The name of the property for which a certain attribute is needed.</param>
        /// <param name="attributeName">The name of the property attribute.</param>
        /// <returns>The attribute value.</returns>
        public string getPropertyAttribute(string propertyName, string attributeName)
        {
            return getPropertyAttribute(propertyName, attributeName, null);
        }

        // <summary>
        /// Gets the value of the property attribute.
        /// </summary>
        /// <param name="propertyName">The name of the property for which a certain attribute is needed.</param>
        /// <param name="attributeName">The name of the property attribute.</param>
        /// <param name="defaultValue">The value to be returned in the target attribute does not exist</param>
        /// <returns>The attribute value</returns>
        public string getPropertyAttribute(string propertyName, string attributeName, string defaultValue)
        {
            return getPropertyAttribute(propertyName, attributeName, defaultValue, null);
        }

        // <summary>
        /// Gets the value of the property attribute.
        /// </summary>
        /// <param name="propertyName">The name of the property for which a certain attribute is needed.</param>
        /// <param name="attributeName">The name of the property attribute.</param>
        /// <param name="defaultValue">The value to be returned in the target attribute does not exist</param>
        /// <param name="lang">The language of the property or Null</param>
        /// <returns>The attribute value</returns>
        public string getPropertyAttribute(string propertyName, string attributeName, string defaultValue, string lang)
        {
            if (!(_checkInternalStructure(NodeIsItem) || _checkInternalStructure(NodeIsLogical))) //Allow getting the property of the logical item
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            XmlElement propertyElem = (XmlElement)_getPropertyForLanguage(propertyName, lang);
            if (propertyElem == null)
                return defaultValue;
            if (InternalUtils.HasAttribute(propertyElem, attributeName))
                return InternalUtils.GetAttribute(propertyElem, attributeName);
            
            return defaultValue;
        }

        // <summary>
        /// Sets the value of the property attribute.
        /// </summary>
        /// <param name="propertyName">The name of the property for which an attribute.</param>
        /// <param name="attributeName">The name of the property attribute which value is to be changed</param>
        /// <param name="attributeValue">The new value of the attribute</param>
        public void setPropertyAttribute(string propertyName, string attributeName, string attributeValue)
        {
            setPropertyAttribute(propertyName, attributeName, attributeValue, null);
        }

        // <summary>
        /// Sets the value of the property attribute.
        /// </summary>
        /// <param name="propertyName">The name of the property for which an attribute.</param>
        /// <param name="attributeName">The name of the property attribute which value is to be changed</param>
        /// <param name="attributeValue">The new value of the attribute</param>
        /// <param name="lang">The language of the property or Null</param>
        public void setPropertyAttribute(string propertyName, string attributeName, string attributeValue, string lang)
        {
            if (!(_checkInternalStructure(NodeIsItem) || _checkInternalStructure(NodeIsLogical))) //Allow setting the property of the logical item
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            XmlElement propertyElem = (XmlElement)_getPropertyForLanguage(propertyName, lang);
            if (propertyElem == null)
            {
                propertyElem = (XmlElement)_createElementForLanguage(propertyName, lang);
            }
            // The property element is created when missing, so setting only a condition still
            // yields an empty criterion element.
            propertyElem.SetAttribute(attributeName, attributeValue);
            if (lang != null)
                propertyElem.SetAttribute("xml:lang", lang);
        }

        // <summary>
        /// Removes the property attribute from the Item XmlElement.
        /// </summary>
        /// <param name="propertyName">Name of the item’s property element</param>
        /// <param name="attributeName">Attribute name to remove</param>
        public void removePropertyAttribute(string propertyName, string attributeName)
        {
            removePropertyAttribute(propertyName, attributeName, null);
        }
        //Version for languages
        // <summary>
        /// Removes the property attribute from the Item XmlElement.
        /// </summary>
        /// <param name="propertyName">Name of the item’s property element</param>
        /// <param name="attributeName">Attribute name to remove</param>
        /// <param name="lang">The language of the property or Null</param>
        public void removePropertyAttribute(string propertyName, string attributeName, string lang)
        {
            if (!(_checkInternalStructure(NodeIsItem) || _checkInternalStructure(NodeIsLogical))) //Allow getting the property of the logical item
                throw new Exception(NOT_AN_ITEM_EXCEPTION);
            
            XmlElement propertyElem = (XmlElement)_getPropertyForLanguage(propertyName, lang);
            if (propertyElem != null)
                propertyElem.RemoveAttribute(attributeName);
        }

        // <summary>
        /// Gets an Item object representing the value of the property.
        /// </summary>
        /// <param name="propertyName">The name of the property to get.</param>
        /// <returns>The Item representation of the value of the property.</returns>
        public Item getPropertyItem(string propertyName)
        {
            if (!(_checkInternalStructure(NodeIsItem) || _checkInternalStructure(NodeIsLogical))) //Allow setting the property of the logical item
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            // "id" returns this item itself rather than a child element.
            if (propertyName == "id")
                return this;

            XmlElement propertyElem = (XmlElement)node.SelectSingleNode(propertyName);
            if (propertyElem != null)
            {
                XmlElement subItemNode = (XmlElement)propertyElem.SelectSingleNode("Item");

                if (subItemNode != null)
                {
                    Item ritem = new Item(serverConnection, null, null, null);
                    ritem.dom = dom;
                    ritem.node = subItemNode;
                    return ritem;
                }

                // With no nested Item, a property that has a type attribute is treated as a
                // reference. A standalone item of that type is built, using the element text as
                // its id. Without a type, null is returned.
                string type = InternalUtils.GetAttribute(propertyElem, "type");

                if (type.Length == 0)
                    return null;

                //A single data point is present with only the value present
                //Create an AML document for an item of the given type and append
                //a node with the value
                Item referencedItem = new Item(serverConnection, null, null, null);
                referencedItem.dom = new XmlDocument();
                // The result lives in its own document, so changes to it do not reach this item.
                referencedItem.dom.LoadXml(String.Format("<Item type='{0}' id='{1}'><id>{1}</id></Item>", type, propertyElem.InnerText));
                referencedItem.node = (System.Xml.XmlElement)referencedItem.dom.SelectSingleNode("Item");
                return referencedItem;
            }
            
            return null;
        }

        // <summary>
        /// Sets the Item’s property value to be the specified Item.
        // <param name="propertyName">The name of the property to set.</param>
        /// <param name="item">The new value of the property.</param>
        /// <returns>Value of the item’s property.</returns>
        public Item setPropertyItem(string propertyName, Item item)
        {
            // Logical parents are accepted here because the check flag is true.
            this._appendOrReplaceItemNode(propertyName, item, true);
            return item;
        }

        /// <summary>
        /// Populates the item’s properties with default values from the item type’s definition.
        /// </summary>
        /// <param name="overwrite_current">Indicates whether properties with existing values will be set to the default value anyway.</param>
        /// <returns>Item object with default property values.</returns>
        public Item fetchDefaultPropertyValues(bool overwrite_current)
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            if (this.getType().Length == 0)
                throw new Exception("Type of the item is undefined");

            Item queryItem = new Item(serverConnection, null, null, "full");
            string amlquery = 
				  "<Item type='ItemType' action='get' select='id'>"
				+ " <name>" + this.getType() + "</name>"
				+ " <Relationships>" 
				+ "  <Item type='Property' action='get' select='name,default_value' />"
				+ " </Relationships>"
				+ "</Item>"
			;
            queryItem.loadAML(amlquery);
			Item getitem = queryItem.apply();
            // A query fault is returned as-is, and this item is left unchanged.
            if (getitem.isError())
                return getitem;

			XmlNodeList queryResult = getitem.dom.SelectNodes
				("//Item[@type='ItemType']/Relationships/Item[@type='Property']");

            foreach (XmlNode n in queryResult)
            {
				// The query selects name and default_value for each Property, so name is expected
				// to be present.
				string name = n.SelectSingleNode("name").InnerText;

				XmlNode def = n.SelectSingleNode("default_value");
				string value = def == null ? "" : def.InnerText;

                // Only non-empty defaults are applied. Without overwrite, a property is filled
                // only when getProperty finds it missing, so an empty element without is_null is
                // left alone.
                if (value.Length > 0 && (overwrite_current || (!overwrite_current && getProperty(name, null) == null)))
                {
                    this.setProperty(name, value);
                }
            }

            return this;
        }

        /// <summary>
        /// Method sets the physical file to the 'File' Item class Item. This method should be called uniquely for each file item
        /// to set filename and path to these files. Method sets the code of the vault corresponding to the current user.
        /// </summary>
        /// <param name="filePath">Physical file path on local machine</param>
        public void attachPhysicalFile(string filePath)
        {
            attachPhysicalFile(filePath, getDefaultVaultServerId());
        }

		/// <summary>
		/// Method retrieves current user's default vault Id.
		/// </summary>
		/// <returns>Current user's default vault Id.</returns>
		private string getDefaultVaultServerId()
		{
			string uid = serverConnection.GetUserId();
			// The current user's default_vault is read from the server. A query fault becomes an
			// exception carrying the fault detail.
			Item queryUserItem = new Item(serverConnection, "User", "get");
			queryUserItem.setID(uid);
			queryUserItem.setAttribute("select", "default_vault");
			Item queryResultItem = queryUserItem.apply();
			if (queryResultItem.isError()) throw new Exception(queryResultItem.getErrorDetail());
			return queryResultItem.getProperty("default_vault");
		}

		/// <summary>
        /// Method sets the physical file to the 'File' Item class Item. This method should be called uniquely for each file item
        /// to set filename and path to these files.
        /// </summary>
        /// <param name="filePath">Physical file path on local machine</param>
        /// <param name="vaultServerId">ID of the vault to which the file will be physically moved.</param>
        public void attachPhysicalFile(string filePath, string vaultServerId)
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);
            if (this.getType() != "File")
                throw new Exception("The item is not of type 'File'");
            if (this.getID().Length == 0)
                throw new Exception("Item ID is not set");

            if (vaultServerId == null || vaultServerId.Trim().Length == 0)
                throw new Exception("Specified vault ID is not valid");

			// A missing file, or one the caller cannot see, is rejected before the item is
			// touched.
			if (!File.Exists(filePath))
				throw new ArgumentException("Either file path is invalid or the caller doesn't have required permissions to access the file.");

			FileInfo fi = new FileInfo(filePath);

			// actual_filename holds the full path and checkedout_path its directory. apply()
			// detects vault uploads by actual_filename.
			setProperty("actual_filename", fi.FullName);
			setProperty("checkedout_path", fi.DirectoryName);

			XmlElement currentFileElement = node;
			XmlNode relsNode = currentFileElement.SelectSingleNode("Relationships");
			if (relsNode == null) relsNode = currentFileElement.AppendChild(dom.CreateElement("Relationships"));
			XmlElement locatedRelElement = (XmlElement)relsNode.SelectSingleNode("Item[@type='Located']");
			if (locatedRelElement == null)
			{
				locatedRelElement = (XmlElement)relsNode.AppendChild(dom.CreateElement("Item"));
				locatedRelElement.SetAttribute("type", "Located");
			}

			// An explicit action on the Located relationship is kept. Otherwise it follows the
			// file: "add" for a new file, "merge" for any other action.
			string locatedRelAction = InternalUtils.GetAttribute(locatedRelElement, "action");
			if (locatedRelAction.Length == 0)
			{
				if (InternalUtils.GetAttribute(currentFileElement, "action") == "add")
					locatedRelElement.SetAttribute("action", "add");
				else
					locatedRelElement.SetAttribute("action", "merge");
			}

			// Without an id or a where clause, the Located relationship gets where="1=1" so that
			// it can match an existing relationship.
			if (InternalUtils.GetAttribute(locatedRelElement, "id").Length == 0
				&& InternalUtils.GetAttribute(locatedRelElement, "where").Length == 0)
				locatedRelElement.SetAttribute("where", "1=1");
					
			// Every call appends another related_id element to the Located relationship.
			XmlNode vaultIdNode = locatedRelElement.AppendChild(dom.CreateElement("related_id"));
			vaultIdNode.InnerText = vaultServerId;
        }



        // <summary>
        /// This method checks out a physical file to the specified local directory. It must be called for Item objects of the “File” type.
        /// </summary>
        /// <param name="dir">The physical path to check out the file to..</param>
        /// <returns>
        /// <para></para>
        /// </returns>
        public Item checkout(string dir)
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);
            if (getType() != "File")
                throw new Exception("The item is not of type 'File'");
            if (getID().Length == 0)
                throw new Exception("Item ID is not set");
            // A new item has no stored file to check out.
            if (isNew())
                throw new Exception("The file was never stored on server ('isNew=1')");

			string fileName = getProperty("filename", "");

            // When the file name is missing locally, it is fetched from the server and cached on
            // this item. A query fault is returned to the caller.
            if (fileName.Trim().Length == 0)
            {
                Item queryFileItem = newItem("File", "get");
                queryFileItem.setID(getID());
                queryFileItem.setAttribute("select", "filename");
				Item queryResultItem = queryFileItem.apply();
                if (queryResultItem.isError())
                    return queryResultItem;
                
                fileName = queryResultItem.getProperty("filename");
                setProperty("filename", fileName);
            }

			string fileURL = _getFileURL();
            if (fileURL == null)
            {
				return getInnovator().newError("Failed to get URL of the physical file on server");
            }
           
            return _downloadFile(fileURL, dir, fileName);
        }

        // <summary>
        /// Get relationships of this item that are already present in the item.
        /// </summary>
        /// <returns>The Item relationships.</returns>
        public Item getRelationships()
        {
            return getRelationships(null);
        }
        // <summary>
        /// Get relationships of this item with specified types that are already present in the item.
        /// </summary>
        /// <param name="itemTypeName">The name of the item type for returned relationships.</param>
        /// <returns>The Item relationships.</returns>
        public Item getRelationships(string itemTypeName)
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            XmlNodeList filtered = null;
            if (itemTypeName == null) filtered = node.SelectNodes("Relationships/Item");
            else filtered = node.SelectNodes("Relationships/Item[@type='" + itemTypeName + "']");

            Item result = new Item(serverConnection, null, null, null);
            result.dom = dom;
            result.node = null;
            result.nodeList = filtered;
            return result;
        }

        // <summary>
        /// Method gets a set of relationship items according to the specified search
        /// criteria. If the relationships have already been loaded (a search has been performed), the method **will NOT** perform a query and will return the ‘cached’ relationships. Please see implementation’s source code for details. Method returns a logical relationship item which may represent a single relationship item or a collection of relationship items and can be used by caller to resolve the search.
        /// The developer can specify properties to be returned, what attribute to order the search results by if it applied. The developer can also specify a particular relationship type to search on.
        /// </summary>
        /// <param name="itemTypeName">The name of the Item’s type to search.</param>
        /// <param name="selectAttr">The Item’s attribute value to filter by.</param>
        /// <returns>The Item relationships.</returns>
        [Obsolete("The method will be removed from future releases of IOM. Please use fetchRelationship(...) methods instead.")]
        public Item getRelationships(string itemTypeName, string selectAttr)
        {
            return getRelationships(itemTypeName, selectAttr, "");
        }

        // <summary>
        /// Method gets a set of relationship items according to the specified search
        /// criteria. If the relationships have already been loaded (a search has been performed), the method **will NOT** perform a query and will return the ‘cached’ relationships. Please see implementation’s source code for details. Method returns a logical relationship item which may represent a single relationship item or a collection of relationship items and can be used by caller to resolve the search.
        /// The developer can specify properties to be returned, what attribute to order the search results by if it applied. The developer can also specify a particular relationship type to search on.
        /// </summary>
        /// <param name="itemTypeName">The name of the Item’s type to search.</param>
        /// <param name="orderByAttr">The Item’s attribute value to order the result by.</param>
        /// <returns>The Item relationships.</returns>
        [Obsolete("The method will be removed from future releases of IOM. Please use fetchRelationship(...) methods instead.")]
        public Item getRelationships(string itemTypeName, string selectAttr, string orderByAttr)
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            XmlNodeList nodes;
            // Only the empty string means "all types". A null type name builds a predicate
            // comparing @type with an empty value.
            if (itemTypeName == "")
                nodes = node.SelectNodes("Relationships/Item");
            else
                nodes = node.SelectNodes("Relationships/Item[@type='" + itemTypeName + "']");

            // The server is queried only when no matching relationships are present locally, so
            // relationships already loaded are returned without a refresh.
            if (nodes.Count == 0)
            {
                Item relationsItem = newItem();
                relationsItem.dom.LoadXml("<Item type='" + itemTypeName + "' action='get'><source_id>" + getID() + "</source_id></Item>");
                relationsItem.node = (System.Xml.XmlElement)relationsItem.dom.SelectSingleNode("//Item");

                if (selectAttr != null && selectAttr.Length > 0)
                    relationsItem.setAttribute("select", selectAttr);

                if (orderByAttr != null && orderByAttr.Length > 0)
                    relationsItem.setAttribute("order_by", orderByAttr);

                relationsItem = relationsItem.apply();

                if (relationsItem.isError())
                {
                    // Error code "0" marks an empty result rather than a real fault. In that case
                    // the empty local selection is returned.
                    if (relationsItem.getErrorCode() != "0") // a real fault is returned to the caller
                        return relationsItem;

                    Item nullresult = new Item(serverConnection, null, null, null);
                    nullresult.dom = dom;
                    nullresult.node = null;
                    nullresult.nodeList = nodes;
                    return nullresult;  // server found no relationships; returns the empty local nodeList
                }

                // The fetched relationships are imported under this item, and the list below is
                // selected again so that it includes them.
                for (int i=0; i < relationsItem.getItemCount(); i++)
                {
                    addRelationship(relationsItem.getItemByIndex(i));
                }
            }

            if (itemTypeName == "")
                nodes = node.SelectNodes("Relationships/Item");
            else
                nodes = node.SelectNodes("Relationships/Item[@type='" + itemTypeName + "']");

            Item result = new Item(serverConnection, null, null, null);
            result.dom = dom;
            result.node = null;
            result.nodeList = nodes;
            return result;
        }

		// <summary>
		/// Method fetches a set of relationship items according to the specified search
		/// criteria. If the relationships have already been loaded (a search has been performed), the method **will** perform a new query and will return the new ‘cached’ relationships.
		/// The developer can specify properties to be returned, what attribute to order the search results by if it applied. The developer can also specify a particular relationship type to search on.
		/// </summary>
		/// <param name="relationshipTypeName">The name of the relationship type to be fetched.</param>
		/// <returns>If fetch operation fails, an item representing error will be returned, otherwise - item with relationship type's name containing fetched relationships.</returns>
        public Item fetchRelationships(string relationshipTypeName)
        {
            return fetchRelationships(relationshipTypeName, null, null);
        }

		// <summary>
		/// Method fetches a set of relationship items according to the specified search
		/// criteria. If the relationships have already been loaded (a search has been performed), the method **will** perform a new query and will return the new ‘cached’ relationships.
		/// The developer can specify properties to be returned, what attribute to order the search results by if it applied. The developer can also specify a particular relationship type to search on.
		/// </summary>
		/// <param name="relationshipTypeName">The name of the relationship type to be fetched.</param>
		/// <param name="selectList">List of properties (i.e. Item's elements names) to fetch for each relationship, separated by comma.</param>
		/// <returns>If fetch operation fails, an item representing error will be returned, otherwise - item with relationship type's name containing fetched relationships</returns>
        public Item fetchRelationships(string relationshipTypeName, string selectList)
        {
            return fetchRelationships(relationshipTypeName, selectList, null);
        }
        
		// <summary>
		/// Method fetches a set of relationship items according to the specified search
		/// criteria. If the relationships have already been loaded (a search has been performed), the method **will** perform a new query and will return the new ‘cached’ relationships.
		/// The developer can specify properties to be returned, what attribute to order the search results by if it applied. The developer can also specify a particular relationship type to search on.
		/// </summary>
		/// <param name="relationshipTypeName">The name of the relationship type to be fetched.</param>
		/// <param name="selectList">List of properties (i.e. Item's elements names) to fetch for each relationship, separated by comma.</param>
		/// <param name="orderBy">List of properties (i.e. Item's elements names) to order the result by, separated by comma.</param>
		/// <returns>If fetch operation fails, an item representing error will be returned, otherwise - item with relationship type's name containing fetched relationships</returns>
        public Item fetchRelationships(string relationshipTypeName, string selectList, string orderBy)
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);
			
            string id = getID();
            if (id.Length == 0)
                throw new Exception("ID is not set");
            
			if (relationshipTypeName == null || relationshipTypeName.Trim().Length == 0)
                throw new ArgumentException("Relationship type is not specified");

            string amlquery = String.Format(
				"<Item type='{0}' action='get'><source_id>{1}</source_id></Item>",
				relationshipTypeName, id);
            Item relationsItem = newItem();
            relationsItem.loadAML(amlquery);
			
			if (selectList != null && selectList.Trim().Length > 0) relationsItem.setAttribute("select", selectList);
			if (orderBy != null && orderBy.Trim().Length > 0) relationsItem.setAttribute("order_by", orderBy);
			
            Item queryResultItem = relationsItem.apply();
            // An error with code "0" means no relationships were found, and local relationships
            // are left as they are.
            if (queryResultItem.isError())
            {
                //a fault other than an empty result is returned to the caller
                if (queryResultItem.getErrorCode() != "0")
                    return queryResultItem;
            }
            else
            {
                // On success, the existing local relationships of this type are removed before the
                // fetched ones are added, so repeated fetches do not duplicate them.
                XmlNodeList nodes = node.SelectNodes(string.Format("Relationships/Item[@type='{0}']",relationshipTypeName));
                if (nodes != null)
                {
                    //Remove the matching relationship for a single item or all the items in the collection (if nodeList !=null)
                    //that are of type relationshipTypeName from DB OM. We'll add them back in the action below.
                    foreach (XmlNode n in nodes)
                    {
                        // For a single item the node is detached directly. For a collection,
                        // removeItem also keeps nodeList in step.
                        if (nodeList == null) n.ParentNode.RemoveChild(n);
                        else
                        {
                            Item matchedItem = new Item(serverConnection, null, null, null);
                            matchedItem.dom = dom;
                            matchedItem.node = (XmlElement)n;
                            removeItem(matchedItem);
                        }
                    }
                }

                // A single result item and a collection are added differently because
                // getItemByIndex on a non-collection accepts only index 0.
                if (!queryResultItem.isCollection())
                {
                    addRelationship(queryResultItem);
                }
                else
                {
                    for (int index = 0; index < queryResultItem.getItemCount(); index++)
                    {
                        addRelationship(queryResultItem.getItemByIndex(index));
                    }
                }
            }

            return this;
        }

        // <summary>
        /// Add a relationship from the argument to this item.
        /// </summary>
        /// <param name="item">The relationship to add.</param>
        public void addRelationship(Item item)
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);
            if (!item._checkInternalStructure(NodeIsItem))
                throw new ArgumentException(ARG_NOT_AN_ITEM_EXCEPTION);
            
            XmlElement relationships = (XmlElement)node.SelectSingleNode("Relationships");
            if (relationships == null)
                relationships = (XmlElement)node.AppendChild(dom.CreateElement("Relationships"));

            // As with property items, the added relationship is a copy imported into this
            // document, and the argument is re-pointed at that copy and at this dom.
            item.node = (XmlElement)relationships.AppendChild(dom.ImportNode(item.node, true));
            item.dom = dom;
        }
        // <summary>
        /// Remove a child relationship from this item.
        /// </summary>
        /// <param name="item">The relationship item to remove.</param>
        public void removeRelationship(Item item)
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);
            if (!item._checkInternalStructure(NodeIsItem))
                throw new ArgumentException(ARG_NOT_AN_ITEM_EXCEPTION);
            // Removal works by detaching item.node from its parent, so both items must share one
            // document.
            if (dom != item.dom)
                throw new ArgumentException(String.Format(NOT_SHARED_DOM, "'this' item", "item passed to the method"));
            
            XmlElement parent = (XmlElement)item.node.ParentNode;
            if (parent.LocalName != "Relationships")
                throw new ArgumentException("The item pased to the method is not a relationship item.");

            // For a single item the node is simply detached. For a collection, removeItem also
            // rebuilds this nodeList.
            if (nodeList == null)
                parent.RemoveChild(item.node);
            else
                removeItem(item);
        }

        /// <summary>
        /// Get the physical ID of the item identified by the related_id, even if the related item does not exist.
        /// </summary>
        /// <returns>The physical ItemID of the item identified by the related_id.</returns>
        public string getRelatedItemID()
        {
            string relPhysicalID = "";
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            XmlElement relDestIDNode = (XmlElement)node.SelectSingleNode("related_id");
            if (relDestIDNode != null)
            {
                XmlElement relDestItem = (XmlElement)relDestIDNode.SelectSingleNode("Item");

                // An inline related item gives its id attribute, or its id element text when the
                // attribute is empty. Otherwise the related_id text itself is the id.
                if (relDestItem != null)
                {
                    relPhysicalID = InternalUtils.GetAttribute(relDestItem, "id");

                    if (relPhysicalID.Length == 0)
                    {
                        relDestItem = (XmlElement)relDestItem.SelectSingleNode("id");
                        if (relDestItem != null)
                            relPhysicalID = relDestItem.InnerText;
                    }
                    return relPhysicalID;
                }
                else
                {
                    relPhysicalID = relDestIDNode.InnerText;
                }               
            }

            return relPhysicalID;
        }

        /// <summary>
        /// Get the Item identified by the related_id node value.
        /// </summary>
        /// <returns>The Item object that represents the value of the related_id node (or null if there is no item representation).</returns>
        public Item getRelatedItem()
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            XmlElement relDestIDNode = (XmlElement)node.SelectSingleNode("related_id");
            if (relDestIDNode != null)
            {
                XmlElement relDestItem = (XmlElement)relDestIDNode.SelectSingleNode("Item");

                if (relDestItem != null)
                {
                    Item result = new Item(serverConnection, null, null, null);
                    result.dom = dom;
                    result.node = relDestItem;
                    return result;
                }

                string type = InternalUtils.GetAttribute(relDestIDNode, "type");

                if (type.Length == 0)
                    return null;

                //A single data point is present with only the value present
                //Create an AML document for an item of the given type and append
                //a node with the value
                Item referencedItem = new Item(serverConnection, null, null, null);
                referencedItem.dom = new XmlDocument();
                referencedItem.dom.LoadXml(String.Format("<Item type='{0}' id='{1}'><id>{1}</id></Item>", type, relDestIDNode.InnerText));
                referencedItem.node = (XmlElement)referencedItem.dom.SelectSingleNode("Item");
                return referencedItem;
            }

            return null;
        }

        // <summary>
        /// Sets the related_id Item of this Item.
        /// </summary>
        /// <param name="item">The Item to be set as related_id</param>
        public void setRelatedItem(Item ritem)
        {
            this._appendOrReplaceItemNode("related_id", ritem, false);
        }

        // <summary>
        /// Get the source Item of this Item.
        /// </summary>
        /// <returns>The source Item.</returns>
        public Item getParentItem()
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            // ancestor::Item is the nearest enclosing Item, the source item for a relationship.
            XmlNode parent = node.SelectSingleNode("ancestor::Item");
            if (parent == null)
                return null;

            Item result = new Item(serverConnection, null, null, null);
            result.dom = dom;
            result.node = (XmlElement)parent;
            return result;
        }

        // <summary>
        /// Get the number of Items in this Item.
        /// </summary>
        /// <returns>-1 - if Item is empty; 0 - if the Item or AML contains no contents;  1 - if the Item is an item; 0 … n - if the Item contains a collection of Items.</returns>
        public int getItemCount()
        {
            // -1 means there is no document or no single node. A collection reports its size, an
            // error with code "0" reports 0, any other fault reports -1, and a single item reports
            // 1.
            if ((dom == null))
                return -1;
            
            if ((nodeList != null))
                return nodeList.Count;
            
            if (isError())
            {
                if (getErrorCode() == "0")
                    return 0;
                else
                    return -1;
            }
            else 
                return node == null ? -1 : 1;            
        }

        // <summary>
        /// Returns a single Item from a collection by the index.
        /// </summary>
        /// <param name="index">The index of the Item to return (starts at 0).</param>
        /// <returns>The zero-based index of the item.</returns>
        public Item getItemByIndex(int index)
        {
            // A non-collection acts as a one-item list, so only index 0 is valid.
            if ((nodeList == null))
            {
                if (index != 0)
                    throw new Exception("Item is not a collection");
                return this;
            }

            if ((index > (nodeList.Count - 1)) || (index < 0))
                throw new System.IndexOutOfRangeException();
            
            Item result = new Item(serverConnection, null, null, null);
            result.dom = dom;
            result.node = (XmlElement)nodeList[index];

            return result;
        }

        // <summary>
        /// Selects a set of Items using an XPath expression.
        /// </summary>
        /// <param name="xpath">The XPath expression to select items.</param>
        /// <returns>A collection of Items. You can get an Item from the collection by calling the getItemByIndex(index).</returns>
        public Item getItemsByXPath(string xpath)
        {
            if (dom == null)
                throw new Exception(String.Format(WRONG_ITEM_STRUCTURE_EXCEPTION, "'this' item"));

            XmlNodeList allXpathNodes;
            // The XPath is evaluated relative to the single node when there is one, otherwise
            // against the whole document.
            if (node != null)
                allXpathNodes = node.SelectNodes(xpath);
            else
                allXpathNodes = dom.SelectNodes(xpath);

            Item result = new Item(serverConnection, null, null, null);
            result.dom = dom;

            bool internalStructureOkToProceed = true;
            // Exactly one match gives a single item, and any other count gives a collection. Zero
            // matches give an empty collection, which is not rejected.
            if (allXpathNodes.Count == 1)
            {
                result.node = (XmlElement)allXpathNodes[0];
                if (!result._checkInternalStructure(NodeIsItem))
                    internalStructureOkToProceed = false;
            }
            else
            {
                // result.node stays null for a collection.
                result.nodeList = allXpathNodes;
                if (result.nodeList.Count > 0 && !result._checkInternalStructure(NodeListAreItems))
                    internalStructureOkToProceed = false;
            }

            if (!internalStructureOkToProceed)
            {
                throw new ArgumentException(String.Format("Specified XPath '{0}' doesn't resolve to &lt;Item&gt; nodes", xpath));
            }

            return result;
        }

        // <summary>
        /// Appends the Item to the end of the collection.
        /// </summary>
        /// <param name="item">The Item to append.</param>
        public void appendItem(Item item)
        {
            ArrayList xmlNodes;

            //Insert a single new item into this collection given the following conditions
            //      if this.node != null then this.node must have  > 0 siblings or this.parent = 1 AND item.node != null
            //      if this.nodeList != null and this.nodeList has 1 collection item AND item.nodeList != null
            if (this.node != null)
            {
                // Both flags are combined here, so the node must belong to this document and must
                // be an Item element.
                if (!this._checkInternalStructure(NodeDocMatch | NodeIsItem))
                    throw new Exception(String.Format(WRONG_ITEM_STRUCTURE_EXCEPTION, "'this' item"));

                if (item.node != null)
                {
                    if (!item._checkInternalStructure(NodeIsItem))
                        throw new ArgumentException(ARG_NOT_AN_ITEM_EXCEPTION);
                    // This turns the single item into a collection before appending, so 'this'
                    // ends up with node == null and a nodeList.
                    xmlNodes = _moveNodeToList();
                    xmlNodes.Add(this._appendItemNode(item.node));
                }
                else if (item.nodeList != null)
                {
                    if (!item._checkInternalStructure(NodeListAreItems))
                        throw new ArgumentException("Not all elements of the passed item's nodeList are &lt;Item&gt; nodes");
                    xmlNodes = _moveNodeToList();

                    foreach (XmlNode xitem in item.nodeList)
                        xmlNodes.Add(this._appendItemNode(xitem));
                }
                else
                    throw new ArgumentException(String.Format(WRONG_ITEM_STRUCTURE_EXCEPTION, "passed item"));
            }
            else if (this.nodeList != null)
            {
                if (!this._checkInternalStructure(NodeListDocMatch | NodeListAreItems))
                    throw new Exception(String.Format(WRONG_ITEM_STRUCTURE_EXCEPTION, "'this' item"));
                // Appending needs one common parent for every member; otherwise there is no single
                // place to add the new node.
                if (!this._checkInternalStructure(NodeListAreSiblings))
                    throw new Exception("Not all nodes of 'this.nodeList' are siblings");
                xmlNodes = new ArrayList();
                _fillNodeListArray(xmlNodes);

                if (item.node != null)
                {
                    //Single item
                    if (!item._checkInternalStructure(NodeIsItem))
                        throw new ArgumentException(ARG_NOT_AN_ITEM_EXCEPTION);
                    xmlNodes.Add(this._appendItemNode(item.node));
                }
                else if (item.nodeList != null)
                {
                    //Collection
                    if (!item._checkInternalStructure(NodeListAreItems))
                        throw new ArgumentException("Not all elements of the passed item's nodeList are &lt;Item&gt; nodes");

                    foreach (XmlNode xitem in item.nodeList)
                        xmlNodes.Add(this._appendItemNode(xitem));
                }
                else
                    throw new ArgumentException(String.Format(WRONG_ITEM_STRUCTURE_EXCEPTION, "passed item"));
            }
            else
            {
                throw new Exception(String.Format(WRONG_ITEM_STRUCTURE_EXCEPTION, "'this' item"));
            }

            //Build an xpath string "node() | node() | ... | node()" 
            //and reselect the nodeList from the document (Item's container)
            //because, now, we can get different items then when we used 
            //      this.nodeList
            //to build the xpath string on
            string xpathBigNodeList = string.Empty;
            foreach(XmlNode xitem in xmlNodes)
            {
                if (xpathBigNodeList.Length > 0)
                    xpathBigNodeList += "|";
                xpathBigNodeList += _buildItemXPath(xitem);
            }
            // Reselecting through the union yields an ordinary XmlNodeList over the current nodes,
            // original members and appended copies alike. The union returns them in document
            // order.
            nodeList = dom.SelectNodes(xpathBigNodeList);
        }

        // <summary>
        /// Remove the specified item from the collection.
        /// </summary>
        /// <param name="item">The item to remove from the nodeList</param>
        public void removeItem(Item item)
        {
            if (!_checkInternalStructure(NodeListDocMatch | NodeListAreItems))
                throw new Exception("Not a collection of items");
            if (dom != item.dom)
                throw new ArgumentException(String.Format(NOT_SHARED_DOM, "'this' item", "item passed to the method"));

            // Nodes to delete are keyed by GetHashCode so that the same node reached through
            // several collection members is recorded only once.
            Hashtable hashOfItemsToDelete = new Hashtable ();
            //build a list of items to delete on this.nodeList
            if (item._checkInternalStructure(NodeIsItem))
            {
                // descendant-or-self includes the item itself and every nested Item, so nested
                // items leave the collection along with their container.
                XmlNodeList nestedItems = item.node.SelectNodes(".//descendant-or-self::Item");
                foreach (XmlNode hashItem in nestedItems)
                {
                    hashOfItemsToDelete.Add(hashItem.GetHashCode(), hashItem);
                }
            }
            else if (item._checkInternalStructure(NodeListAreItems))
            {
                foreach (XmlElement memberNode in item.nodeList)
                {
                    XmlNodeList nestedItems = memberNode.SelectNodes(".//descendant-or-self::Item");
                    foreach (XmlElement hashItem in nestedItems)
                    {
                        // Collections can overlap or nest; without this check Hashtable.Add would
                        // throw on a duplicate key.
                        if (!hashOfItemsToDelete.Contains(hashItem.GetHashCode())) //Keep hash key unique
                            hashOfItemsToDelete.Add(hashItem.GetHashCode(), hashItem);
                    }
                }
            }
            else
            {
				throw new ArgumentException(String.Format(WRONG_ITEM_STRUCTURE_EXCEPTION, "item passed to the method"));
            }

            foreach (DictionaryEntry itemInHash in hashOfItemsToDelete)
            {
                // If the single node is among the deleted ones, it is cleared so that 'this' does
                // not keep pointing at a detached element.
                if (node != null)
                {
                    if ((XmlNode)itemInHash.Value == node)
                    {
                        node = null;
                        break;
                    }
                }
            }

            //Build an xpath string "node() | node() | ... | node()" 
            //and reselect the remaining nodeList(s) from the document (Item's container)
            string xpathBigNodeList = string.Empty;
            // The paths for the survivors are computed while the deleted nodes are still in the
            // document. Removing the nodes first would shift the element positions those paths
            // encode.
            foreach (XmlNode memberNode in nodeList)
            {
                //keep only nodes that are not going to be deleted
                if (hashOfItemsToDelete[memberNode.GetHashCode()] == null)
                {
                    if (xpathBigNodeList.Length > 0)
                        xpathBigNodeList += "|";
                    xpathBigNodeList += _buildItemXPath(memberNode);
                }
            }
            if (xpathBigNodeList.Length > 0)
            {
                XmlNodeList remainingNodes = dom.SelectNodes(xpathBigNodeList);
                // A single survivor turns the collection back into a single item: node is set and
                // nodeList is cleared.
                if (remainingNodes.Count == 1)
                {
                    node = (XmlElement)remainingNodes[0];
                    nodeList = null;
                }
                else
                {
                    nodeList = remainingNodes;
                }
            }
            else
            {
                // When nothing survives, nodeList is cleared. The document keeps its remaining
                // content.
                nodeList = null;
            }

            // Physical removal comes last, after the collection has been reselected.
            foreach (DictionaryEntry itemInHashToRemove in hashOfItemsToDelete)
            {
                XmlNode nodeToRemove = (XmlNode)itemInHashToRemove.Value;
                nodeToRemove.ParentNode.RemoveChild(nodeToRemove);
            }
            
            return;
        }
        #endregion

        #region Append Logical Item methods

        // <summary>
        /// Checks whether the item is a logical AML item or not.
        /// </summary>
        /// <returns>True if the item is a valid logical AML item</returns>
        public bool isLogical()
        {
            return _checkInternalStructure(NodeIsLogical);

        }

        // <summary>
        /// Adds an ‘and’ Item to this Item.
        /// </summary>
        /// <returns>An 'and' item.</returns>
        public Item newAND()
        {
            if (!(_checkInternalStructure(NodeIsItem) || _checkInternalStructure(NodeIsLogical))) //Only allow and within and, or and smart.
                throw new Exception(NOT_AN_ITEM_EXCEPTION);
            Item result = new Item(serverConnection, null, null, null);
            result.dom = dom;
            // The logical node is created as a child of this node, so and/or/not can nest inside
            // one another.
            result.node = (XmlElement)node.AppendChild(dom.CreateElement("and"));
            return result;
        }

        // <summary>
        /// Adds an ‘or’ Item to this Item.
        /// </summary>
        /// <returns>An 'or' item.</returns>
        public Item newOR()
        {
            if (!(_checkInternalStructure(NodeIsItem) || _checkInternalStructure(NodeIsLogical))) //Only allow and within and, or and smart.
                throw new Exception(NOT_AN_ITEM_EXCEPTION);
            Item result = new Item(serverConnection, null, null, null);
            result.dom = dom;
            result.node = (XmlElement)node.AppendChild(dom.CreateElement("or"));
            return result;
        }

        // <summary>
        /// Adds a ‘not’ Item to this Item.
        /// </summary>
        /// <returns>A ‘not’ Item.</returns>
        public Item newNOT()
        {
            if (!(_checkInternalStructure(NodeIsItem) || _checkInternalStructure(NodeIsLogical))) //Only allow and within and, or and smart.
                throw new Exception(NOT_AN_ITEM_EXCEPTION);
            Item result = new Item(serverConnection, null, null, null);
            result.dom = dom;
            result.node = (XmlElement)node.AppendChild(dom.CreateElement("not"));
            return result;
        }

        // <summary>
        /// Gets a collection of the AML logical items passed to this item.
        /// </summary>
        /// <returns>Item with a collection of ‘and’, ‘or’ or ‘not’ Items.</returns>
        [Obsolete("The method will be removed from future releases of IOM APIs.")]
        public Item getLogicalItems()
        {
            if (!(_checkInternalStructure(NodeIsItem) || _checkInternalStructure(NodeIsLogical))) //Allow getting the property of the logical item
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            Item result = new Item(serverConnection, null, null, null);
            result.dom = dom;
            result.node = null;
            result.nodeList = node.SelectNodes("*[local-name()='and' or local-name()='or' or local-name()='not']");
            return result;
        }

        // <summary>
        /// Removes a logical item from the collection.
        /// </summary>
        /// <param name="item">The logical item to remove.</param>
        public void removeLogical(Item logicalItem)
        {
            if (!(_checkInternalStructure(NodeIsItem) || _checkInternalStructure(NodeIsLogical))) //Allow getting the property of the logical item
                throw new Exception(NOT_AN_ITEM_EXCEPTION);
            if (!logicalItem._checkInternalStructure(NodeIsLogical))
                throw new ArgumentException("Passed item is not a logical item");

            // RemoveChild throws if the logical node is not a direct child of this node.
            node.RemoveChild(logicalItem.node);
        }
        #endregion

        #region Misc methods

        // <summary>
        /// Instantiates a new Item object.
        /// </summary>
        /// <returns>The new Item object.</returns>
        public Item newItem()
        {
            return new Item(serverConnection, null, null, "full");
        }

        // <summary>
        /// Instantiates a new Item object.
        /// </summary>
        /// <param name="itemTypeName">The Item Type Name.</param>
        /// <returns>The new Item object.</returns>
        public Item newItem(string itemTypeName)
        {
            return new Item(serverConnection, itemTypeName, null, "full");
        }

        // <summary>
        /// Instantiates a new Item object.
        /// </summary>
        /// <param name="itemTypeName">The Item Type Name.</param>
        /// <param name="action">The action to perform on this item.</param>
        /// <returns>The new Item object.</returns>
        public Item newItem(string itemTypeName, string action)
        {
            return new Item(serverConnection, itemTypeName, action, "full");
        }

        // <summary>
        /// Instantiates a new Item object.
        /// </summary>
        /// <param name="itemTypeName">The Item Type Name.</param>
        /// <param name="action">The action to perform on this item.</param>
        /// <param name="mode">Indicates if a new root element “Item” and a new XMLDocument should be created.</param>
        /// <returns>The new Item object.</returns>
        [Obsolete("The method will be removed from future releases of IOM APIs. Please use other overloads of the 'Item.newItem'")]
        public Item newItem(string itemTypeName, string action, string mode)
        {
            return new Item(serverConnection, itemTypeName, action, mode);
        }
        
        // <summary>
        /// Instantiates a new Innovator object of the same session.
        /// </summary>
        /// <returns>New Innovator reference.</returns>
        [Obsolete("The method will be removed from future releases of IOM. Please use getInnovator() method instead.")]
        public Innovator newInnovator()
        {
            return new Innovator(serverConnection);
        }

        // <summary>
        /// Instantiates a new Xml document object.
        /// </summary>
        /// <returns>New XmlDocument reference.</returns>
        public XmlDocument newXMLDocument()
        {
            XmlDocument xmlDoc = new XmlDocument();
            // Whitespace is preserved so that property text such as InnerText round-trips
            // unchanged through requests and results.
            xmlDoc.PreserveWhitespace = true;
            xmlDoc.XmlResolver = null;
            return xmlDoc;
        }

        // <summary>
        /// Gets the detail description of SOAP fault, if any.
        /// </summary>
        /// <returns>A string with detail about SOAP fault.</returns>
        public string getErrorDetail()
        {
            string detailValue = string.Empty;
            if (dom != null)
            {
                XmlNode f = dom.SelectSingleNode(XPathFault);
                if (f != null)
                {
                    XmlNode detailElement = f.SelectSingleNode("detail");
                    if (detailElement != null)
                        detailValue = detailElement.InnerText;
                }   
            }

            return detailValue;
        }

        // <summary>
        /// Sets the ErrorDetail property of SOAP Fault represented by the Item object.
        /// </summary>
        /// <param name="detail"> string with error details</param>
        public void setErrorDetail(string detail)
        {
            if (dom != null)
            {
                XmlNode f = dom.SelectSingleNode(XPathFault);
                if (f != null)
                {
                    // The detail element is created under the fault when missing. Without a fault,
                    // nothing is written.
                    XmlNode detailElement = f.SelectSingleNode("detail");
                    if (detailElement == null)
                    {
                        detailElement = f.AppendChild(dom.CreateElement("detail"));
                    }
                    detailElement.InnerText = detail;
                }
            }
        }

        // <summary>
        /// Gets the description of SOAP fault, if any.
        /// </summary>
        /// <returns>A description of the error returned by the server.</returns>
        public string getErrorString()
        {
            string errorMessage = string.Empty;
            if (dom != null)
            {
                XmlNode f = dom.SelectSingleNode(XPathFault);
                if (f != null)
                {
                    XmlNode faultstring = f.SelectSingleNode("faultstring");
                    if (faultstring != null)
                        errorMessage = faultstring.InnerText;
                }   
            }

            return errorMessage;
        }

        // <summary>
        /// Sets the error description in the Item object if the Item is an exception.
        /// </summary>
        /// <param name="errorMessage">The new error message to be set.</param>
        public void setErrorString(string errorMessage)
        {
            if (dom != null)
            {
                XmlNode f = dom.SelectSingleNode(XPathFault);
                if (f != null)
                {
                    XmlNode faultstring = f.SelectSingleNode("faultstring");
                    if (faultstring == null)
                    {
                        // faultstring is created when missing. Items that are not faults are left
                        // unchanged.
                        faultstring = f.AppendChild(dom.CreateElement("faultstring"));
                    }
                    faultstring.InnerText = errorMessage;
                }
            }
        }

        // <summary>
        /// Gets the server error code with which the error is associated.
        /// </summary>
        /// <returns>The fault code form SOAP header.</returns>
        [Obsolete("The method will be removed from future releases of IOM. Please use getErrorCode() instead.")]
        public string getErrorWho()
        {
            return getErrorCode();
        }

        // <summary>
        /// Gets the server error code with which the error is associated.
        /// </summary>
        /// <returns>The fault code form SOAP header.</returns>
        public string getErrorCode()
        {
            string errorCode = string.Empty;
            if (dom != null)
            {
                XmlNode f = dom.SelectSingleNode(XPathFault);
                if (f != null)
                {
                    XmlNode faultcode = f.SelectSingleNode("faultcode");
                    if (faultcode != null)
                        errorCode = faultcode.InnerText;
                }   
            }

            return errorCode;
        }

        // <summary>
        /// Gets the file name. Applicable if the item is a ‘File’ item.
        /// </summary>
        /// <returns>Item’s file name if the item is of 'File' type.</returns>
        [Obsolete("The method will be removed from future releases of IOM APIs.")]
        public string getFileName()
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);
            if (getType() != "File")
                throw new Exception("The item is not of type 'File'");
            
            return getProperty("filename", "");
        }

        // <summary>
        /// Sets the item error code.
        /// </summary>
        /// <param name="who">The new error code.</param>
        [Obsolete("The method will be removed from future releases of IOM. Please use setErrorCode(code) instead.")]
        public void setErrorWho(string who)
        {
            setErrorCode(who);
        }
        // <summary>
        /// Sets the item error code.
        /// </summary>
        /// <param name="errcode">The new error code.</param>
        public void setErrorCode(string errcode)
        {
            if (dom != null)
            {
                XmlNode f = dom.SelectSingleNode(XPathFault);
                if (f != null)
                {
                    XmlNode faultcode = f.SelectSingleNode("faultcode");
                    if (faultcode == null)
                    {
                        // faultcode is created when missing. Items that are not faults are left
                        // unchanged.
                        faultcode = f.AppendChild(dom.CreateElement("faultcode"));
                    }
                    faultcode.InnerText = errcode;
                }
            }
        }

        // <summary>
        /// Sets the file name and file path. Applicable if the item is a ‘File’ item.
        /// </summary>
        /// <param name="filePath">The file system path.</param>
        [Obsolete("The method will be removed from future releases of IOM. Please use attachPhysicalFile(filePath, vaultServerId) instead.")]
        public void setFileName(string filePath)
        {
            attachPhysicalFile(filePath);
            // The file name is set after attachPhysicalFile, so the checks and the default-vault
            // lookup happen first.
            setProperty("filename", Path.GetFileName(filePath));
        }



        // <summary>
        /// Gets the description of the source of a SOAP fault detail.
        /// </summary>
        /// <returns> Error source string</returns>
        public string getErrorSource()
        {
            string errorSource = string.Empty;
            if (dom != null)
            {
                XmlNode f = dom.SelectSingleNode(XPathFault);
                if (f != null)
                {
                    XmlNode faultactor = f.SelectSingleNode("faultactor");
                    if (faultactor != null)
                        errorSource = faultactor.InnerText;
                }   
            }

            return errorSource;
        }

        // <summary>
        /// Sets the item error source.
        /// </summary>
        /// <param name="source">The new error source.</param>
        public void setErrorSource(string source)
        {
            if (dom != null)
            {
                XmlNode f = dom.SelectSingleNode(XPathFault);
                if (f != null)
                {
                    XmlNode faultactor = f.SelectSingleNode("faultactor");
                    if (faultactor == null)
                    {
                        faultactor = f.AppendChild(dom.CreateElement("faultactor"));
                    }
                    faultactor.InnerText = source;
                }
            }
        }

		// <summary>
        /// Returns the text of the 'Result' element of the query result stored in the item, or an empty string if there is none.
        /// </summary>
        /// <returns>The text of the 'Result' element, or an empty string.</returns>
        public string getResult()
        {
            string ret = string.Empty;
            if (dom != null)
            {
                XmlElement singleRes = (XmlElement)dom.SelectSingleNode(XPathResult);
                if (singleRes != null) ret = singleRes.InnerText;
            }

            return ret;
        }

        #endregion

        #region Versioning Methods

        // <summary>
        /// Method locks the Item using AML ‘lock’ action.
        /// </summary>
        /// <returns>The AML ‘Item’ object that represents the ‘locked’ Item.</returns>
        public Item lockItem()
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            string id = getID();
            if (id.Length == 0)
                throw new Exception("Item ID is not set");
            
            string typeName = getType();
            if (typeName.Length == 0)
                throw new Exception("Item type is not set");
            
			Item inputItem = newItem(typeName, "lock");
			inputItem.setID(id);
			Item queryResultItem = inputItem.apply();
            // On success, the lock holder returned by the server is cached locally, so
            // getLockStatus() reflects the lock.
            if (!queryResultItem.isError())
                setProperty("locked_by_id", queryResultItem.getProperty("locked_by_id", ""));

            return queryResultItem;
        }

        // <summary>
        /// Method unlocks the Item using AML ‘unlock’ action.
        /// </summary>
        /// <returns>The AML ‘Item’ object that represents the ‘unlocked’ Item. The Item has been unlocked if the result returned has no fault.</returns>
        public Item unlockItem()
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

			string id = getID();
            if (id.Length == 0)
                throw new Exception("Item ID is not set");
            
			string typeName = getType();
            if (typeName.Length == 0)
                throw new Exception("Item type is not set");
            
			Item inputItem = newItem(typeName, "unlock");
			inputItem.setID(id);
			Item queryResultItem = inputItem.apply();
            // On success, the cached locked_by_id element is removed entirely, so getLockStatus()
            // reads the item as unlocked.
            if (!queryResultItem.isError())
                removeProperty("locked_by_id");

            return queryResultItem;
        }

        // <summary>
        /// Promote the Item to a new state.
        /// </summary>
        /// <param name="state">The new state for the Item.</param>
        /// <param name="comments">Comment describing the promotion.</param>
        /// <returns>The AML ‘Item’ object that represents the promoted Item.</returns>
        public Item promote(string state, string comments)
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);
            if ((state == null) || (state.Trim().Length == 0))
                throw new ArgumentException("'state' is either 'null' or an empty string");

            Item promoteItem = newItem();
            // A copy is promoted, so this item keeps its own state and action.
            promoteItem.loadAML(node.OuterXml);
            promoteItem.setProperty("state", state);

            if (comments != null && comments.Trim().Length > 0)
                promoteItem.setProperty("comments", comments);

            Item result = promoteItem.apply("promoteItem");
            return result;
        }

        #endregion

        #region Methods for Work with Workflows

        // <summary>
        /// Instantiates a Workflow on this item.
        /// </summary>
        /// <param name="workflowMapID">The id of the Workflow Map.</param>
        /// <returns>The Workflow Process item (Item class).</returns>
        public Item instantiateWorkflow(string workflowMapID)
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);
            if (isNew())
                throw new Exception("The item is a new item");
            if (getID().Length == 0)
                throw new Exception("Either item 'id' or 'typeId' is not set");
            if ((workflowMapID == null) || (workflowMapID.Trim().Length == 0))
                throw new ArgumentException("WorkflowMap ID is either 'null' or empty string");

			Item startWFItem = newItem(getType());
			startWFItem.setAction("instantiateWorkflow");
			startWFItem.setID(getID());
            startWFItem.setProperty("WorkflowMap", workflowMapID);
            // Two steps: the workflow is instantiated first, then a Workflow relationship links
            // this item to the returned process. The process item is returned only when both
            // succeed.
            Item result = startWFItem.apply("instantiateWorkflow");

            if (result.isError()) return result;
            else
            {
                 Item innerItem = result;
                 startWFItem = newItem("Workflow", "add");
                 startWFItem.setProperty("locked_by_id", serverConnection.GetUserId());
                 startWFItem.setProperty("source_id", getID());
                 startWFItem.setProperty("related_id", innerItem.getID());
                 // source_type is taken from this item's typeId attribute. An item without that
                 // attribute sends null.
                 startWFItem.setProperty("source_type", getAttribute("typeId"));
                 result = startWFItem.apply();
                 return result.isError() ? result : innerItem;
            }
        }

        // <summary>
        /// Used internally to start an Innovator Workflow. It must be called for Item objects of the “Workflow Process” type.
        /// </summary>
        [Obsolete("The method will be removed from future releases of IOM.")]
        public void startWorkflow()
        {
            if (getType() == "Workflow Process")
                apply("startWorkflow", null);
            else
                throw new Exception("Item must be of type 'Workflow Process'");
        }

        // <summary>
        /// Provides string representation of the Item
        /// </summary>
        /// <returns>String with Item definition in XML format.</returns>
        public override string ToString()
        {
            // The whole document is returned, not just this node, so an item inside a larger
            // result prints everything.
            return this.dom.OuterXml;
        }
        
        // <summary>
        /// Used internally to cancel an Innovator Workflow. It must be called for Item objects of the “Workflow Process” type.
        /// </summary>
        [Obsolete("The method will be removed from future releases of IOM.")]
        public void cancelWorkflow()
        {
            if (getType() == "Workflow Process")
                apply("CancelWorkflow", null);
            else
                throw new Exception("Item must be of type 'Workflow Process'");
        }

        // <summary>
        /// Used internally to close an Innovator Workflow. It must be called for Item objects of the “Workflow Process” type.
        /// </summary>
        [Obsolete("The method will be removed from future releases of IOM.")]
        public void closeWorkflow()
        {
            if (getType() == "Workflow Process") //Used internally to close an Innovator Workflow
                apply("closeWorkflow", null);
            else
                throw new Exception("Item must be of type 'Workflow Process'");
        }

        #endregion

        #region Private static helper methods

        private void _initNodes()
        {
            if (dom == null)
            {
                node = null;
                nodeList = null;
                return;
            }
            // An item can sit at the document root, under an AML wrapper, or inside a SOAP Result.
            // Whichever matches decides the shape of this item.
            XmlNodeList foundNodes = dom.SelectNodes("Item|AML/Item|//Result/Item");
            // With no match, both node and nodeList stay null. With more than one match, the item
            // becomes a collection with node == null. With exactly one match, node is set and
            // nodeList is null.
            if (foundNodes.Count == 0)
            {
                node = null;
                nodeList = null;
                return;
            }
            else if (foundNodes.Count > 1)
            {
                node = null;
                nodeList = foundNodes;
                return;
            }
            else
            {
                node = (XmlElement)foundNodes[0];
                nodeList = null;
                return;
            }
        }

        /// <summary>
        /// The mode is a bitwise OR of the flags. Every requested check must pass, and a null dom
        /// fails all of them.
        /// </summary>
        private bool _checkInternalStructure(int mode)
        {
            bool result = true;

            if (dom == null)
                return false;

            if (result && ((mode & NodeDocMatch) != 0)) // 0x0001 - check node owner doc                                                                                        
            {
                if (node == null || !_isFromThisDoc(node))
                    result = false;
            }

            if (result && ((mode & NodeListDocMatch) != 0)) // 0x0002 - check nodeList nodes owner doc                                                                                        
            {
                // An empty nodeList fails NodeListDocMatch, NodeListAreItems and
                // NodeListAreSiblings alike. An empty collection is therefore never treated as a
                // valid collection.
                if (nodeList == null || nodeList.Count == 0)
                    result = false;
                else
                {
                    foreach (XmlNode inode in nodeList)
                    {
                        if (!_isFromThisDoc(inode))
                        {
                            result = false;
                            break;
                        }
                    }
                }
            }

            if (result && ((mode & NodeIsItem) != 0)) // 0x0004 - check node is Item                                                                                        
            {
                if (node == null || node.LocalName != "Item")
                    result = false;
            }

            if (result && ((mode & NodeListAreItems) != 0)) // 0x0008 - check nodeList nodes are Items                                                                                        
            {
                if (nodeList == null || nodeList.Count == 0)
                    result = false;
                else
                {
                    foreach (XmlNode inode in nodeList)
                    {
                        if (inode.LocalName != "Item")
                        {
                            result = false;
                            break;
                        }
                    }
                }
            }

            if (result && ((mode & NodeListAreSiblings) != 0)) // 0x0010 - check nodeList nodes are siblings
            {
                if (nodeList == null || nodeList.Count == 0)
                    result = false;
                else
                {
                    // A single-member list counts as siblings trivially.
                    if (nodeList.Count > 1)
                    {
                        XmlNode parent = nodeList[0].ParentNode;
                        for (int i = 1; i < nodeList.Count; i++)
                        {
                            if (nodeList[i].ParentNode != parent)
                            {
                                result = false;
                                break;
                            }
                        }
                    }
                }
            }

            if (result && ((mode & NodeIsLogical) != 0)) // 0x0020 - check node is logical Item
            {
                if (node == null)
                    result = false;
                else
                {
                    // The comparison is case-insensitive, so "AND", "Or" and "not" all count as
                    // logical nodes.
                    string local_name = node.LocalName.ToLower(CultureInfo.InvariantCulture);
                    if (local_name != "and" && local_name != "or" && local_name != "not")
                        result = false;
                }
            }


            return result;
		}

		private bool _isFromThisDoc(XmlNode node)
		{
			bool result;
			XmlNode node1;

            // The node must belong to this item's document and must also still be attached: its
            // chain of parents has to reach a Document node. A node removed from the tree fails
            // here even though OwnerDocument matches.
            if (node.OwnerDocument != dom)
                return false;

			result= false;

            for (node1 = node; node1.ParentNode != null; node1 = node1.ParentNode)
            {
                if (InternalUtils.GetNodeType(node1.ParentNode) == XmlNodeType.Document)
                {
                    result = true;
                    break;
                }
            }

			return result;
		}

        private void _appendOrReplaceItemNode(string pname, Item ritem, bool check_for_logical)
        {
            // Logical parents (and/or/not) are allowed only when the caller asks for it.
            // setPropertyItem allows them; setRelatedItem does not.
            if (!_checkInternalStructure(NodeIsItem) && !(check_for_logical && _checkInternalStructure(NodeIsLogical)))
                // Allow setting the property of the logical item
                throw new Exception(NOT_AN_ITEM_EXCEPTION);
            if (!this._checkInternalStructure(NodeDocMatch))
                throw new Exception(String.Format(WRONG_ITEM_STRUCTURE_EXCEPTION, "'this' item"));
            if (!ritem._checkInternalStructure(NodeIsItem))
                throw new ArgumentException(ARG_NOT_AN_ITEM_EXCEPTION);

            XmlElement propertyElem = (XmlElement)node.SelectSingleNode(pname);
            if (propertyElem == null)
                propertyElem = (XmlElement)node.AppendChild(dom.CreateElement(pname));
            XmlElement subItemNode = (XmlElement)propertyElem.SelectSingleNode("Item");
            if (subItemNode != null)
            {
                // The argument's node is imported into this document. The argument Item is then
                // re-pointed at the imported copy, so later edits through it affect this item's
                // tree.
                ritem.node = (XmlElement)dom.ImportNode(ritem.node, true);
                propertyElem.ReplaceChild(ritem.node, subItemNode);
            }
            else
                ritem.node = (XmlElement)propertyElem.AppendChild(dom.ImportNode(ritem.node, true));
            // The argument now shares this item's document. Its previous document is no longer
            // referenced through it.
            ritem.dom = dom;
        }

        internal static Item Create(IServerConnection serverConnection)
        {
            return new Item(serverConnection);
        }
        #endregion

        #region Private helper methods
        private Item createInnerItem(string nodeName, string type, string action, bool doChildReplace)
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);
            if (!_checkInternalStructure(NodeDocMatch))
                throw new Exception(String.Format(WRONG_ITEM_STRUCTURE_EXCEPTION, "'this' item"));

            XmlElement innerNode = (XmlElement)node.SelectSingleNode(nodeName);
            if (innerNode == null)
                innerNode = (XmlElement)node.AppendChild(dom.CreateElement(nodeName));

            XmlElement childItem = null;
            // Property and related_id slots hold at most one Item, so any existing child is
            // replaced. Relationships pass false and accumulate children.
            if (doChildReplace)
            {
                childItem = (XmlElement)innerNode.SelectSingleNode("Item");
                if (childItem != null)
                    childItem = (XmlElement)innerNode.RemoveChild(childItem);
            }
            childItem = (XmlElement)innerNode.AppendChild(dom.CreateElement("Item"));
            // The new child is marked new and temporary, the same way the constructor marks a
            // fresh root item.
            childItem.SetAttribute("isNew", "1");
            childItem.SetAttribute("isTemp", "1");
            childItem.SetAttribute("type", type);
            childItem.SetAttribute("action", action);

            Item result = new Item(serverConnection, null, null, null);
            result.dom = dom;
            result.node = childItem;

            return result;
        }

        private bool hasProperty(string propertyName)
        {
            if (!_checkInternalStructure(NodeIsItem))
                throw new Exception(NOT_AN_ITEM_EXCEPTION);

            if (propertyName == "id")
                return true;

            XmlElement propertyElem = (XmlElement)node.SelectSingleNode(propertyName);
            if (propertyElem != null)
                return true;

            return false;
        }

        private ArrayList _moveNodeToList()
        {
            System.Collections.ArrayList xmlNodes = new ArrayList();
            XmlNode parentNode = node.ParentNode;

            // The document-level case needs the AML wrapper. The other cases already have a parent
            // element to share.
            if (InternalUtils.GetNodeType(parentNode) == XmlNodeType.Document)
            {
                //Single item has no siblings; create a collection out of the 
                //document itself '/AML/Item'
                if (nodeList != null && (nodeList.Count > 1 || (nodeList.Count == 1 && nodeList[0] != node)))
					throw new Exception("'this.node' is not sibling to items in 'this.nodeList'");

                // Wrapping the whole document in an AML root gives a root-level item a parent
                // element, so it can get siblings. Positional XPaths built afterwards must reflect
                // this new level, so this has to happen before any path is built.
                dom.LoadXml(String.Format("<AML>{0}</AML>", dom.OuterXml));
                // After the wrap the original item is the only /AML/Item. This collection becomes
                // the list that later appended items join.
                nodeList = dom.SelectNodes("/AML/Item");
                node = null;

                this._fillNodeListArray(xmlNodes);
            }
            else
            {
                if (nodeList != null)
                {
                    foreach (XmlNode inode in nodeList)
                    {
                        if (inode.LocalName != "Item")
                            throw new Exception(String.Format("The following element of 'this.nodeList' is not an 'Item': {0}", inode.OuterXml));
                        if (inode.ParentNode != parentNode)
                            throw new Exception("'this.node' is not sibling to items in 'this.nodeList'");
                    }
                    this._fillNodeListArray(xmlNodes);
                    node = null;
                }
                else
                {
                    //Single item does not hold a reference to a collection; create
                    //the nodeList out of the Item's own path
                    nodeList = dom.SelectNodes(_buildItemXPath(node));
                    node = null;
                    _fillNodeListArray(xmlNodes);
                }
            }

            return xmlNodes;
        }

        private void _fillNodeListArray(ArrayList array)
        {
            if (node != null)
                array.Add(node);
            if (nodeList != null)
                foreach (XmlNode inode in nodeList)
                    array.Add(inode);

        }

        //Appends the XmlNode to the end of the collection
        private XmlNode _appendItemNode (XmlNode inode)
        {
            // New members always go under the parent of the first collection member. This relies
            // on the sibling checks done before this is called.
            XmlNode parentNode = nodeList[0].ParentNode;
            return parentNode.AppendChild(dom.ImportNode(inode, true));
        }

        //Builds an Xpath from the specified node back up to the document root,
        //using element positions, e.g. '/*[1]/*[3]/*[2]'.
        private static string _buildItemXPath(XmlNode inode)
        {
            string xpathSibling = string.Empty;
            for (; !(InternalUtils.GetNodeType(inode) == XmlNodeType.Document); inode = inode.ParentNode)
            {
                xpathSibling = String.Format("/*[{0}]{1}", _findXmlElementPosition(inode), xpathSibling);
            }

            return xpathSibling;
        }
        
        private static int _findXmlElementPosition(XmlNode child)
        {
            // The counter starts at 0 and is incremented before the comparison, so the first
            // element reports 1, matching XPath's one-based positions.
            int position = 0; //Xpath's position according to http://www.w3.org/TR/xpath for first node is 1

			XmlNodeList myChildren = child.ParentNode.SelectNodes("./*");
            foreach (XmlNode checkChild in myChildren)
            {
                // Only elements count toward the position, because the paths use '*', which
                // matches elements only.
                if (InternalUtils.GetNodeType(checkChild) != XmlNodeType.Element)
                    continue;
                position++;

                if (checkChild == child)
                    break;
            }

            return position;
        }


		private Item _downloadFile(string fileURL, string dir, string fileName)
		{
			Uri uri = new Uri(fileURL);

			string targetPath = Path.Combine(dir, fileName);
			// The combined path must stay under dir. A file name with ".." or a rooted name would
			// resolve elsewhere, and the download is refused with an error item.
			if (!_isPathInsideDirectory(dir, targetPath))
				return getInnovator().newError(string.Format("File name '{0}' does not resolve to a location inside the target directory", fileName));
			FileDownload.DownloadFile(uri, targetPath);

			// After a download, checkedout_path holds the full target path, not the directory that
			// attachPhysicalFile stores.
			setProperty("checkedout_path", targetPath);

			return this;
		}

		private static bool _isPathInsideDirectory(string dir, string targetPath)
		{
			// A null or empty dir means the current directory.
			string basePath = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir);
			// A trailing separator is added so that a sibling whose name begins with the base does
			// not pass. With base "C:\a\b\", "C:\a\bc\f" fails while "C:\a\b\f" passes.
			if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
				basePath += Path.DirectorySeparatorChar;
			string fullTarget = Path.GetFullPath(targetPath);
			// The comparison ignores case.
			return fullTarget.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		private string _getFileURL()
		{
			// When the Located relationship is absent, it is fetched once with fetchRelationships.
			// A fault, or still no Located item, yields null, and checkout turns that into an
			// error item.
			XmlNode locatedRelNode = node.SelectSingleNode("Relationships/Item[@type='Located']");
			if (locatedRelNode == null)
			{
				if (this.fetchRelationships("Located").isError()) return null;
				locatedRelNode = node.SelectSingleNode("Relationships/Item[@type='Located']");
				if (locatedRelNode == null) return null;
			}

			// A vault expanded inline under related_id is used directly. Otherwise the vault is
			// queried by the id text for its vault_url.
			XmlNode vaultRelatedItemNode = locatedRelNode.SelectSingleNode("related_id/Item[@type='Vault']");
			if (vaultRelatedItemNode == null)
			{
				string vaultID = locatedRelNode.SelectSingleNode("related_id").InnerText;
				Item queryVaultItem = this.newItem();
				queryVaultItem.loadAML(string.Format("<Item type='Vault' id='{0}' action='get' select='vault_url' />", vaultID));
				Item queryResultItem = queryVaultItem.apply();
				if (queryResultItem.isError()) return null;
				vaultRelatedItemNode = queryResultItem.node;
			}

			string vault_url = vaultRelatedItemNode.SelectSingleNode("vault_url").InnerText;
			// An empty vault_url yields null.
			if (vault_url == null || vault_url.Trim().Length == 0)
				return null;

			vault_url = _transformVaultURL(vault_url);
			if (vault_url == null)
				return null;

			// The parameters are passed through Uri so that they come out escaped in Query. Only
			// that query string, which begins with '?', is appended to the untouched vault_url.
			Uri fileUri = new Uri(string.Format("{0}?dbName={1}&fileId={2}&fileName={3}", vault_url, serverConnection.GetDatabaseName(), this.getID(), this.getProperty("filename")));
			return string.Format("{0}{1}", vault_url, fileUri.Query);
		}

		private string _transformVaultURL(string vault_url)
		{
			string result = vault_url;
			// Only URLs containing "$[" are sent to the server for transformation. Others are
			// returned unchanged.
			if (vault_url.IndexOf("$[") != -1)
			{
				XmlDocument contentDoc = new XmlDocument();
				contentDoc.LoadXml("<url>" + vault_url + "</url>");
				XmlDocument resultDoc = new XmlDocument();
				resultDoc.LoadXml("<Empty />");
				this.serverConnection.CallAction("TransformVaultServerURL", contentDoc, resultDoc);
				// On a fault null is returned, for the caller's null check.
				if (resultDoc.SelectSingleNode(XPathFault) == null)
					result = resultDoc.SelectSingleNode(XPathResult).InnerText;
				else
					result = null;
			}

			return result;
		}

		private Item _applyThroughVaultServer(XmlNodeList files)
		{
			HttpServerConnection connection = (HttpServerConnection)this.serverConnection;

			Hashtable filesHashTable = new Hashtable();
			Hashtable headersHashTable = new Hashtable(5);
			headersHashTable.Add("SOAPACTION", "ApplyItem");
			headersHashTable.Add("DATABASE", this.serverConnection.GetDatabaseName());
			headersHashTable.Add("AUTHUSER", connection.http_username);
			headersHashTable.Add("AUTHPASSWORD", connection.http_password);

			string vaultId = null;

			// Only the File items that apply() selected are processed. The checks here repeat its
			// conditions on each file.
			foreach (XmlElement file in files)
			{
				XmlNode actualFilenameNode = file.SelectSingleNode("actual_filename");
				XmlNode locatedRelatedIDNode = file.SelectSingleNode("Relationships/Item[@type='Located']/related_id");
				if (actualFilenameNode != null && locatedRelatedIDNode != null)
				{
					string vaultIdOfFile = string.Empty;

					XmlElement vaultNode = (XmlElement)locatedRelatedIDNode.SelectSingleNode("Item[@type='Vault']");
					// An inline Vault item without an id is resolved only when its action is
					// "get". Otherwise its id stays empty, and the check below throws.
					if (vaultNode != null)
					{
						Item vaultItem = this.newItem();
						vaultItem.loadAML(vaultNode.OuterXml);
						vaultIdOfFile = vaultItem.getID();
						if (vaultIdOfFile.Trim().Length == 0)
						{
							if (vaultItem.getAction() == "get")
							{
								vaultItem = vaultItem.apply();
								if (!vaultItem.isError())
									vaultIdOfFile = vaultItem.getID();
							}
						}
					}
					else vaultIdOfFile = locatedRelatedIDNode.InnerText;

					if (vaultIdOfFile.Trim().Length == 0)
						throw new Exception(String.Format("Vault ID is not specified in the following AML fragment: '{0}'", file.OuterXml));
				
					// All files in one request must name the same vault, because the whole request
					// is uploaded to a single vault URL.
					if (vaultId == null)
						vaultId = vaultIdOfFile;
					else if (vaultId != vaultIdOfFile)
						throw new Exception("Only one Vault Server may be specified in 'Located' for all Files are submitted in the same transaction.");

					string filePath = actualFilenameNode.InnerText;

					XmlNode fileCRCNode = file.SelectSingleNode("checksum");
					if (fileCRCNode == null)
						fileCRCNode = file.AppendChild(dom.CreateElement("checksum"));
					// The checksum and size are computed from the local file and written into the
					// AML, creating the elements when missing, before the request XML is
					// serialized below.
					fileCRCNode.InnerText = EasyFileInfo.GetFileChecksum(filePath);

					XmlNode fileSizeNode = file.SelectSingleNode("file_size");
					if (fileSizeNode == null)
						fileSizeNode = file.AppendChild(dom.CreateElement("file_size"));
					fileSizeNode.InnerText = EasyFileInfo.GetFileSize(filePath).ToString();

					string fileID = InternalUtils.GetAttribute(file, "id").Trim();
					if (fileID.Length == 0)
					{
						XmlNode idElem = file.SelectSingleNode("id");
						if (idElem != null)
							fileID = idElem.InnerText.Trim();
					}

					// A file without an id may only be added or created, in which case an id is
					// generated and stamped on the element, so the upload table and the AML share
					// the same key.
					if (fileID.Length == 0)
					{
						string action = InternalUtils.GetAttribute(file, "action").Trim();
						if (action.ToLower() != "add" && action.ToLower() != "create")
							throw new Exception(String.Format("File ID is not set in the following AML fragment: '{0}'", file.OuterXml));

						fileID = getNewID();
						file.SetAttribute("id", fileID);
					}

					// The table maps file id to local path. A duplicate file id makes
					// Hashtable.Add throw.
					filesHashTable.Add(fileID, filePath);
				}
			}

			// The SOAP envelope is assembled by hand and sent as the XMLdata header, together with
			// the files. It is serialized after the checksum, size and id edits above, so it
			// includes them.
			string xml = String.Format("{0}<ApplyItem>{1}</ApplyItem>{2}",
				Soap.EnvelopeBodyStart,
				node.OuterXml,
				Soap.EnvelopeBodyEnd);
			
			headersHashTable.Add("XMLdata", xml);
			
			string vaultURL = null;

			Item vaultQueryItem = this.newItem();
			// vaultId is null when no file passed the checks.
			vaultQueryItem.loadAML(string.Format("<Item type='Vault' id='{0}' action='get' select='vault_url' />", vaultId));
			Item queryResultItem = vaultQueryItem.apply();
			if (queryResultItem.isError())
				return queryResultItem;
			
			vaultURL = this._transformVaultURL(queryResultItem.getProperty("vault_url"));
			if (vaultURL == null)
				return this.getInnovator().newError(string.Format("Failed to obtain vault URL for vault with ID='{0}'", vaultId));
			
			FileUpload fileTransfer = new FileUpload(new Uri(vaultURL));
			string result = fileTransfer.UploadFiles(filesHashTable, headersHashTable);

			Item resultItem = this.newItem();
			// The raw upload response is parsed as AML. loadAML throws if it is not well-formed
			// XML.
			resultItem.loadAML(result);

			return resultItem;
		}


        private XmlNode _getPropertyForLanguage(string pname, string lang)
        {
            string str;
            I18NSessionContext sessionContext = this.parentInnovator.getI18NSessionContext();
            if (sessionContext == null)
            {
                // Without an i18n session context, the language argument is ignored and the plain
                // property element is matched.
                str = string.Format("./{0}", pname);
            }
            else
            {
                string default_lang_code = sessionContext.GetLanguageCode();
                if (lang == null)
                {
                    str = string.Format("./{0}", pname);
                }
                else if (default_lang_code == lang)
                {
                    // For the session's own language, either a namespaced i18n element tagged with
                    // that language or a plain element of the same name carrying xml:lang
                    // qualifies.
                    str = string.Format("./*[local-name()='{0}' and (namespace-uri()='{1}' or name()='{0}') and @xml:lang='{2}']", pname, InternalUtils.I18n_NS, default_lang_code);
                }
                else
                {
                    // Any other language must be a namespaced i18n element carrying that xml:lang.
                    str = string.Format("./*[local-name()='{0}' and namespace-uri()='{1}' and @xml:lang='{2}']", pname, InternalUtils.I18n_NS, lang);
                }
            }

            return node.SelectSingleNode(str, new XmlNamespaceManager(dom.NameTable));
        }

        private XmlNode _createElementForLanguage(string pname, string lang)
        {
            XmlNode createdElement;
            // Only a language other than the session's gets an i18n-namespaced element. The
            // session language, or a null language, gets a plain element, which keeps create and
            // lookup consistent.
            if(lang!=null && parentInnovator.getI18NSessionContext()!=null && lang!=parentInnovator.getI18NSessionContext().GetLanguageCode())
            {
                createdElement = dom.CreateElement("i18n", pname, InternalUtils.I18n_NS);
            }
            else
            {
                createdElement = dom.CreateElement(pname);
            }
            return node.AppendChild(createdElement);
        }
        #endregion

    }
}
