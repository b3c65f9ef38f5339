/*
 * Keeps one XML device-information document in memory in two forms: an XmlDocument and a
 * serialized string. It offers lookup, merge, export and placeholder expansion over that document.
 * The XPath helpers read single values from the document. UpdateWith streams an update fragment
 * and merges the changed or new values and attributes of its SS_Client subsystem into the
 * document, logging and mailing each change through an external logger and a COM mail object. The
 * export methods flatten the string form, either by hand or with an embedded XSLT stylesheet, and
 * write the flat or raw form to disk, while the expand methods replace %xpath% placeholders in a
 * command line with node text.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;

using IntermecNotifications;
using IntermecNetworkInfoServer;


namespace SmartSystemXmlTool
{
    /// <summary>
    /// Each instance holds its own document in doc and sourceXml; the only state shared between
    /// instances is the static event log.
    /// </summary>
    public class Parser
    {
        /// <summary>
        /// The resolver is null, so loading never fetches external DTDs or entities. The
        /// Parser(XmlDocument) constructor replaces this instance with the caller's document, which
        /// keeps whatever resolver the caller set.
        /// </summary>
        private XmlDocument doc = new XmlDocument { XmlResolver = null };
        /// <summary>
        /// Shared by every instance and created lazily on the first writeEntryToLog call.
        /// </summary>
        private static EventLog eventLog;
        /// <summary>
        /// Holds the result of the most recent lookup. The find methods, getReason, XmlSetQuery and
        /// expand all overwrite it, so its value between calls carries no meaning.
        /// </summary>
        private XmlNode node;

        /// <summary>
        /// Serialized copy of doc, read by the streaming methods AddRawXpathAsAttribute,
        /// GetSimpleXml and GetSimpleTransform. The loaders and UpdateWith refresh it;
        /// AddRawXpathAsAttribute does not, so the attributes it adds exist only in doc.
        /// </summary>
        private string sourceXml;

        /// <summary>
        /// Set by the two expandOver methods before expand runs. OutCmdLine then holds expand's
        /// result until GetExpandedString reads it, and it is null before the first expansion.
        /// </summary>
        private string InCmdLine;
        private string OutCmdLine;

        #region QuerySet logic
        /// <summary>
        /// The values are fixed at 0 and 1, so casting a result to int gives 0 for success.
        /// </summary>
        public enum StatusValue:int { Success = 0, Failure = 1 };

        /// <summary>
        /// One XPath query and its outcome, filled by XmlSetQuery. val stays null and status stays
        /// Failure until a match is found. On a later miss, val keeps whatever it held before.
        /// </summary>
        public class dataTuple
        {
            public dataTuple(string inXpath)
            {
                xpath = inXpath;
            }
            public string xpath;
            public string val = null;
            public StatusValue status = StatusValue.Failure;
        }

        /// <summary>
        /// Batch of queries for XmlSetQuery. List must hold only dataTuple objects, because
        /// XmlSetQuery casts each entry back to dataTuple.
        /// </summary>
        public class XmlQuerySet
        {
            public ArrayList List = new ArrayList();
            /// <summary>
            /// Starts as Failure and only carries meaning after XmlSetQuery has run over the set.
            /// </summary>
            public StatusValue QueryStatus = StatusValue.Failure;

            /// <summary>
            /// Restores the state of a new set, so one set can be reused for a fresh batch.
            /// </summary>
            public void clear()
            {
                List.Clear();
                QueryStatus = StatusValue.Failure;
            }

            /// <summary>
            /// Appends a new tuple in the Failure state. Duplicate paths are allowed and are
            /// queried separately.
            /// </summary>
            public void add(string xpath)
            {
                List.Add(new dataTuple(xpath));
            }

            public StatusValue getOverallStatus()
            {
                return QueryStatus;
            }

            public int getCount()
            {
                return List.Count;
            }
        }
        #endregion

        #region Constructors, converters, etc.
        /// <summary>
        /// Parses the string at once, so malformed XML throws from the constructor.
        /// </summary>
        public Parser(string inXml)
        {
            sourceXml = inXml;
            doc.LoadXml(sourceXml);
        }

        /// <summary>
        /// Leaves doc empty and sourceXml null. LoadFile or LoadXML must run before any lookup or
        /// export, because the streaming methods read sourceXml.
        /// </summary>
        public Parser()
        {
        }

        /// <summary>
        /// Keeps a reference to the caller's document, so later merges and attribute additions
        /// change the caller's object as well. sourceXml becomes the indented serialization of that
        /// document.
        /// </summary>
        public Parser(XmlDocument inDoc)
        {
            doc = inDoc;
            sourceXml = GetXmlString();
        }

        public void LoadFile(string file)
        {
            // The string copy is rebuilt by re-serializing doc, so it is indented rather than
            // matching the file text.
            doc.Load(file);
            sourceXml = GetXmlString();
        }

        public void LoadXML(string xmlString)
        {
            doc.LoadXml(xmlString);
            // Unlike LoadFile, this stores the caller's text unchanged, so sourceXml keeps the
            // original formatting.
            sourceXml = xmlString;
        }

        /// <summary>
        /// Writes doc with indentation into a string. This is the text that the constructors,
        /// LoadFile and UpdateWith store in sourceXml.
        /// </summary>
        public string GetXmlString()
        {
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            XmlTextWriter writer = new XmlTextWriter(sw);
            writer.Formatting = Formatting.Indented;
            doc.WriteTo(writer);
            return sb.ToString();
        }
        #endregion

        #region XPath Helper functions
        /// <summary>
        /// Returns the text of the Reason field in the first Ready-to-Work group found at any
        /// depth, or "" when there is none. Any exception is logged as a warning instead of being
        /// thrown.
        /// </summary>
        public string getReason()
        {
            string retVal = "";
            try
            {
                // The descendant axis searches the whole tree, so the first matching group in
                // document order is used.
                node = doc.SelectSingleNode("/descendant::Group[@Name='Ready-to-Work']/Field[@Name='Reason']");
                if (node != null)
                {
                    retVal = node.InnerText;
                }
            }
            catch (Exception Ex)
            {
                writeEntryToLog("Exception in Parser::getReason()\n" + Ex,EventLogEntryType.Warning);
            }
            return retVal;
        }

        public string find(string xPath)
        {
            return findString(xPath);
        }

        /// <summary>
        /// Returns the InnerText of the first node that matches xPath, or null when nothing
        /// matches. A malformed expression throws XPathException to the caller.
        /// </summary>
        public string findString(string xPath)
        {
            node = doc.SelectSingleNode(xPath);
            if (node == null)
            {
                return null;
            }
            else
            {
                return node.InnerText;
            }
        }

        /// <summary>
        /// Returns the text of the first matching node parsed as an integer. A missing node and
        /// text that Int32.Parse rejects (for example "12a" or an empty field) both give -1, the
        /// same as a stored -1.
        /// </summary>
        public int findInt(string xPath)
        {
            node = doc.SelectSingleNode(xPath);
            if (node == null)
            {
                return -1;
            }
            else
            {
                try
                {
                    return Int32.Parse(node.InnerText);
                }
                catch
                {
                    return -1;
                }
                
            }
        }

        /// <summary>
        /// Returns the matching node itself, or null when none matches. The node stays attached to
        /// doc, so edits made through it change the document.
        /// </summary>
        public XmlNode findNode(string xPath)
        {
            node = doc.SelectSingleNode(xPath);
            if (node == null)
            {
                return null;
            }
            else
            {
                return node;
            }
        }

        /// <summary>
        /// Runs the queries in list order against doc and marks each tuple and the set as a whole.
        /// Exceptions from a malformed path are not caught. Example: with two paths where only the
        /// first exists, the tuples read Success and Failure and the method returns Failure.
        /// </summary>
        public StatusValue XmlSetQuery(XmlQuerySet items)
        {
            // The status starts at Success and flips to Failure on the first miss; later hits
            // never set it back, and an empty set reports Success.
            items.QueryStatus = StatusValue.Success;
            for (int i = 0; i < items.getCount(); i++)
            {
                dataTuple temp = (dataTuple)items.List[i];
                node = doc.SelectSingleNode(temp.xpath);
                if (node == null)
                {
                    temp.status = StatusValue.Failure;
                    items.QueryStatus = StatusValue.Failure;
                }
                else
                {
                    // The raw InnerText is stored, whitespace included, concatenating the text of
                    // all descendants of the node.
                    temp.val = node.InnerText;
                    temp.status = StatusValue.Success;
                }
            }
            return items.getOverallStatus();
        }

        /// <summary>
        /// The iri overloads use the same mapping as rtwStateStringFor, except that "1" means Off,
        /// as in the stylesheet's IRI template.
        /// </summary>
        public string iriStateStringFor(int number)
        {
            // Formats the number in decimal and delegates to the string overload.
            return iriStateStringFor(number.ToString());
        }

        public string iriStateStringFor(string number)
        {
            if (number == "1")
                return "Off";
            return rtwStateStringFor(number);
        }

        public string rtwStateStringFor(int number)
        {
            return rtwStateStringFor(number.ToString()); 
        }

        /// <summary>
        /// Maps a state code to a label. "0" and "5" give Offline, "1" gives Connected, "2" Blink,
        /// "3" On and "4" Busy. Any other value, including null and "", falls to On. The
        /// stylesheet's Ready-to-Work State template holds the same table, so the two must change
        /// together.
        /// </summary>
        public string rtwStateStringFor(string number)
        {
            switch (number)
            {
                case "5":
                    return "Offline";
                case "0":
                    return "Offline";
                case "1":
                    return "Connected";
                case "2":
                    return "Blink";
                case "3":
                    return "On";
                case "4":
                    return "Busy";
                default:
                    return "On";
            }

        }
        #endregion

        #region Update functions

        /// <summary>
        /// Merges an update fragment into doc. It keeps two parallel stacks while walking the
        /// SS_Client subsystem: targetTagStack holds XPath steps used to find the matching node in
        /// doc, and localTagStack holds readable names for the log and mail text. Changed or added
        /// attributes and text are written into doc, and each change is logged and mailed. Elements
        /// absent from doc are created under their deepest existing ancestor, and sourceXml is
        /// refreshed at the end.
        /// </summary>
        public void UpdateWith(string xmlUpdates)
        {
            // Figure out what our queue name is, we'll need it later
            string sQueueName, sCoreName;
            // Both fields must exist somewhere in doc. If either is absent, the InnerText access
            // throws NullReferenceException before anything is merged.
            sQueueName = doc.SelectSingleNode("/descendant::Field[@Name='IqQueueName']").InnerText;
            sCoreName = doc.SelectSingleNode("/descendant::Field[@Name='IqCoreName']").InnerText;
            XmlElement xltemp;
            ArrayList localTagStack = new ArrayList();
            ArrayList targetTagStack = new ArrayList();

            String lastEntityType = String.Empty;
            XmlNode t_node = null;
            ArrayList attnames = new ArrayList();
            // These two lists are cleared only when the next start element with attributes
            // arrives. The text branch below therefore still sees the pairs of the latest element
            // that had attributes.
            ArrayList attvals = new ArrayList();

            // Set up our reader so we can find only what we need
            NameTable nt = new NameTable();
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(nt);
            // The context gives the fragment a default namespace. All matching below uses
            // reader.Name, the qualified name, so the matching does not depend on that namespace.
            nsmgr.AddNamespace(string.Empty, "urn:samples");
            XmlParserContext context = new XmlParserContext(null, nsmgr, null, XmlSpace.None);
            // Parses xmlUpdates as element content, so the text may hold several top-level
            // elements.
            XmlTextReader reader = new XmlTextReader(xmlUpdates, System.Xml.XmlNodeType.Element, context);
            reader.XmlResolver = null;
            
            // Look only for the SS_Client subsystem
            bool done = false;
            // If the fragment ends before an SS_Client subsystem appears, the method returns with
            // doc and sourceXml untouched.
            while (!done)
                if (reader.Read())
                {
                    // IsStartElement first skips whitespace and comments to the next content node,
                    // and MoveToNextAttribute then tests only the first attribute, whatever its
                    // name, case-insensitively.
                    if (reader.IsStartElement("Subsystem"))
                        if (reader.MoveToNextAttribute())
                            if (reader.Value.ToUpper() == "SS_CLIENT")
                                done = true;
                }
                else
                    return;

            // Once we have it, start processing updates.
            done = false;
            // These seed entries stand for the update's DevInfo and SS_Client levels. The query
            // builders below start at index 2, so index 0 is never used and index 1 only when
            // nothing deeper is on the stack. The mail text starts at index 1, so Notify never
            // appears.
            targetTagStack.Add("DevInfo[@Action='Notify']");
            targetTagStack.Add("Subsystem[@Name='SS_Client']");
            localTagStack.Add("Notify");
            localTagStack.Add("SS_Client");

            // Read() runs before done is checked, so one more node is consumed after the SS_Client
            // subsystem's end tag. The reader is not reused after that.
            while (reader.Read() && !done)
            {
                // Empty elements such as <Field Name="X"/> fail this test and have an empty Value.
                // They are skipped entirely: nothing is pushed for them, and no end tag pops.
                if (reader.IsStartElement() && !(reader.IsEmptyElement))
                {
                    // Start handling it all
                    lastEntityType = reader.Name;
                    #region Found a node to fiddle with
                    // If the node has attributes, find them and save them off
                    if (reader.HasAttributes)
                    {
                        #region Found a node with attributes attached
                        // Read in all the attribute/value pairs for this tag
                        attnames.Clear();
                        attvals.Clear();
                        string sName = String.Empty;
                        string sInstance = String.Empty;
                        // Collects every attribute pair in document order. Name and Instance are
                        // also kept separately to build the XPath step and the readable label.
                        while (reader.MoveToNextAttribute())
                        {
                            if (reader.Name == "Name")
                                sName = reader.Value;
                            if (reader.Name == "Instance")
                                sInstance = reader.Value;
                            attnames.Add(reader.Name);
                            attvals.Add(reader.Value);
                        }
                        // Moves from the last attribute back to the element, so later reads of the
                        // reader refer to the element again.
                        reader.MoveToElement();
                        // Construct an XML path to this tag based on it's name and Instance attributes
                        string sPath = String.Empty;
                        // Builds a step that matches on Name and, when present, on Instance.
                        // Example: <Group Name="Item" Instance="Scanner 1"> gives
                        // Group[@Name='Item' and @Instance='Scanner 1']. An element without a Name
                        // pushes no step.
                        if (sName != String.Empty)
                        {
                            sPath = lastEntityType + "[@Name='" + sName + "'";
                            if (sInstance != String.Empty)
                                sPath = sPath + " and @Instance='" + sInstance + "'";
                            sPath = sPath + "]";
                        }
                        if (sPath != String.Empty)
                            targetTagStack.Add(sPath);
                        // The readable label prefers Instance, then Name, then the tag name, so
                        // the example above is shown as Scanner 1.
                        if (sInstance != String.Empty)
                            localTagStack.Add(sInstance);
                        else if (sName != String.Empty)
                            localTagStack.Add(sName);
                        else
                            localTagStack.Add(lastEntityType);

                        // Find the existing node in the source XML
                        StringBuilder qtemp = new StringBuilder("/descendant::");
                        // Add all steps before the last step
                        for (int i = 2; i < targetTagStack.Count - 1; i++)
                        {
                            qtemp.Append(targetTagStack[i] + "/");
                        }
                        // And finally, the last step in our XPath
                        qtemp.Append(targetTagStack[targetTagStack.Count - 1]);

                        // The query is /descendant:: followed by the steps from index 2 on, joined
                        // with "/". Example: the steps Group[@Name='IRI'] and Field[@Name='State']
                        // give /descendant::Group[@Name='IRI']/Field[@Name='State'], which finds
                        // the first such chain anywhere in doc.
                        t_node = doc.SelectSingleNode(qtemp.ToString());
                        // If there's an existing node to work with, go ahead and make changes to it
                        if (t_node != null)
                        {
                            #region Found a node with and attribute that needs altered or added
                            // Each attribute of the update is checked against the attribute of the
                            // same name on the existing node. Equal values are left alone, a
                            // changed value is overwritten, and a new name is appended, each with
                            // one log event and one mail.
                            for (int i = 0; i < attnames.Count; i++)
                            {
                                string temp = String.Empty;
                                XmlAttribute attTemp = t_node.Attributes[(string)attnames[i]];
                                if (attTemp != null)
                                {
                                    temp = attTemp.Value;
                                    // The comparison is exact ordinal string equality, so case and
                                    // spacing differences count as a change.
                                    if (temp != (string)attvals[i])
                                    {
                                        #region We need to alter an existing attribute
                                        // The log inserts are, in order: core name, queue name,
                                        // element type, the node's trimmed text, attribute name,
                                        // old value and new value.
                                        string[] posibleLogInserts = { sCoreName, sQueueName, lastEntityType, t_node.InnerText.Trim(), attnames[i].ToString(), temp, (string)attvals[i] };
                                        // LogEvent catches nothing, so a logger failure propagates
                                        // out of UpdateWith, and the changes already made to doc
                                        // stay in place.
                                        LogEvent(3, 200006, "Parser::UpdateWith", 414, 0, posibleLogInserts, null);

                                        System.Text.StringBuilder sMsg = new System.Text.StringBuilder();
                                        // Builds an indented path from localTagStack index 1 on,
                                        // four spaces per level. Example: [Notify, SS_Client, IRI,
                                        // State] gives SS_Client, IRI and State on separate lines,
                                        // indented by 4, 8 and 12 spaces.
                                        for (int index = 1; index < localTagStack.Count; index++)
                                        {
                                            for (int indent = 0; indent < index; indent++)
                                                sMsg.Append("    ");

                                            sMsg.Append(localTagStack[index]);
                                            sMsg.Append("\n");
                                        }

                                        // The subject and body name the core and queue read at the
                                        // start, then show the indented path between dashed rules.
                                        string sSubject = "Intermec SmartSystems property attribute change on:" + sCoreName + ":" + sQueueName;
                                        string sBody = "An attribute of a property changed on : " + sCoreName + ":" + sQueueName + "\n\n" +
                                                 "The value of the attribute " + attnames[i] + " of the property:\n" +
                                                 "----------------------------------------\n" + sMsg +
                                                 "----------------------------------------\n" + "...was set to " + temp + " and is now set to " + attvals[i] + "\n";

                                        // SendEmail logs and swallows its own failures, so a mail
                                        // error never stops the merge.
                                        SendEmail(sSubject, sBody, 0, sQueueName, sCoreName);

                                        // Check this value into the local XML                                        
                                        t_node.Attributes[(string)attnames[i]].Value = (string)attvals[i];
                                        #endregion
                                    }
                                }
                                else
                                {
                                    #region We need to append a new attribute to an existing node
                                    // Same inserts as the change case, minus the old value, since
                                    // there is none.
                                    string[] posibleLogInserts = { sCoreName, sQueueName, lastEntityType, t_node.InnerText.Trim(), attnames[i].ToString(), (string)attvals[i] };

                                    LogEvent(3, 200005, "Parser::UpdateWith", 462, 0, posibleLogInserts, null);

                                    System.Text.StringBuilder sMsg = new System.Text.StringBuilder();
                                    for (int index = 1; index < localTagStack.Count; index++)
                                    {
                                        for (int indent = 0; indent < index; indent++)
                                            sMsg.Append("    ");

                                        sMsg.Append(localTagStack[index]);
                                        sMsg.Append("\n");
                                    }

                                    string sSubject = "Intermec SmartSystems property attribute addition on:" + sCoreName + ":" + sQueueName;
                                    string sBody = "An attribute/value pair was added to a property on: " + sCoreName + ":" + sQueueName +
                                                        "\n\nThe attribute " + attnames[i] + "=" + attvals[i] + " was added to the property:\n"+
                                                        "----------------------------------------------------\n" + sMsg +
                                                        "----------------------------------------------------\n";

                                    SendEmail(sSubject, sBody, 0, sQueueName, sCoreName);

                                    // The attribute is created through doc so that it belongs to
                                    // this document before it is appended.
                                    XmlAttribute xa = doc.CreateAttribute((string)attnames[i]);
                                    xa.Value = (string)attvals[i];
                                    t_node.Attributes.Append(xa);
                                    #endregion
                                }
                            }
                            #endregion
                        }
                        else // The element we need to change doesn't yet exists in the source XML
                        {
                            #region We need to build a new element to insert into the original XML

                            // qtemp at this point just holds the XPath to this node from the root of it's store
                            string findXml = qtemp.ToString();
                            // Cuts one trailing step at a time until a prefix matches a node in
                            // doc, then appends the new element there. Example:
                            // /descendant::Group[@Name='A']/Group[@Name='B'] with no B under A is
                            // cut to /descendant::Group[@Name='A']. If A exists, the new element
                            // becomes A's last child.
                            int idx = 0;
                            bool found = false;
                            // We need to slice down the XPath portion by step discarding steps until we find the lowest level step that has a corresponding section of the original XML
                            while (!found)
                            {
                                // Find the last step in the XPath
                                idx = findXml.LastIndexOf("/");
                                // Slice it off
                                findXml = findXml.Substring(0, idx);
                                // Cutting the last step of "/descendant::X" leaves an empty
                                // string, which is not a valid query. In that case the search
                                // ends at the SS_Client subsystem; if the document has none, the
                                // element is not added.
                                if (findXml.Length < 2)
                                {
                                    findXml = "/descendant::Subsystem[@Name='SS_Client']"; // Point this to the SS_Client subsystem to start.
                                    found = true;
                                }
                                // Find the horizontal level that matches
                                t_node = doc.SelectSingleNode(findXml);
                                // Only the current element is created. Intermediate levels that
                                // are also absent are not rebuilt, so the element sits directly
                                // under the first ancestor that exists.
                                if(t_node != null)                            
                                {
                                    found = true;
                                    // Add an element one level in from this element
                                    xltemp = doc.CreateElement(lastEntityType);
                                    // The reader sits on the element itself, whose Value is empty,
                                    // so the new element starts with empty text in either case.
                                    // The attributes added are this element's own pairs.
                                    if (lastEntityType != "Group") // Groups don't have a InnerText
                                        xltemp.InnerText = reader.Value.Trim();
                                    // Add all attributes to this node.
                                    for (int i = 0; i < attnames.Count; i++)
                                    {
                                        xltemp.SetAttribute((string)attnames[i], (string)attvals[i]);
                                    }
                                    // Finally append the formatted node to the existing XML at that XPath level
                                    t_node.AppendChild(xltemp);
                                }
                            }
                            #endregion
                        }
                        #endregion
                        #endregion
                    }
                    else
                    {
                        #region Found empty node, add it to target stack                    
                        // Need to complete the XPath to this node in the Target Tag Stack in case an element needs added to it later.
                        targetTagStack.Add(reader.Name);
                        localTagStack.Add(reader.Name);
                        #endregion
                    }
                }
                else if (reader.NodeType == System.Xml.XmlNodeType.EndElement)
                {
                    // Track our position as we back out of a given tag set
                    if (reader.Name == "Subsystem")
                    {
                        // Any end tag named Subsystem ends the walk, including one that closes a
                        // Subsystem element nested inside SS_Client.
                        done = true;
                    }
                    else
                    {
                        // Each other end tag pops one level from both stacks, undoing the push
                        // made for its start tag.
                        targetTagStack.RemoveAt(targetTagStack.Count - 1);
                        if(localTagStack.Count >0)
                            localTagStack.RemoveAt(localTagStack.Count - 1);
                    }
                }
                else if (reader.Value != "")
                {
                    #region We have a raw element (not empty, not a start element)
                    // Value is not empty, Check to see if we have a source XML
                    StringBuilder temp = new StringBuilder("/descendant::");
                    // Add all steps before the last step
                    for (int i = 2; i < targetTagStack.Count - 1; i++)
                    {
                        temp.Append(targetTagStack[i] + "/");
                    }
                    // And finally, the last step in our XPath
                    temp.Append(targetTagStack[targetTagStack.Count - 1]);
                    // Text content is matched against the node at the current path, which is built
                    // the same way as in the attribute branch. Only trimmed text is compared, so
                    // differences in leading or trailing whitespace cause no update.
                    t_node = doc.SelectSingleNode(temp.ToString());
                    if (t_node != null) // We found a place to store this result
                    {
                        #region We found a place to store this result
                        if (reader.Value.Trim() != (t_node.InnerText.Trim()))
                        {
                            // For a State field directly under Ready-to-Work, the log and mail
                            // show words from rtwStateStringFor, while the stored value stays the
                            // raw code. Example: old 1 and new 3 read "was set to Connected and is
                            // now set to On".
                            bool performStateTranslation = false;
                            // Any time we replace something, we should log that we replaced something
                            StringBuilder tSpace = new StringBuilder();
                            for (int i = 1; i < localTagStack.Count; i++)
                            {
                                for (int j = 0; j < i; j++)
                                    tSpace.Append("    ");
                                tSpace.Append(localTagStack[i]);
                                tSpace.Append("\n");
                                // The test looks at every level, not only the last, so any State
                                // step right below Ready-to-Work on the path turns translation on.
                                if ((i > 1) && ((((string)localTagStack[i-1]).Equals("Ready-to-Work")) && (((string)localTagStack[i]).Equals("State"))))
                                    performStateTranslation = true;
                            }
                            // The inserts are core name, queue name, element type, old text and
                            // new text; slots 3 and 4 are filled below.
                            string[] posibleLogInserts = { sCoreName, sQueueName, lastEntityType, "", "" };
                            if(performStateTranslation)
                            {
                                posibleLogInserts[3] = rtwStateStringFor(t_node.InnerText.Trim());
                                posibleLogInserts[4] = rtwStateStringFor(reader.Value.Trim());
                            }
                            else
                            {
                                posibleLogInserts[3] = t_node.InnerText.Trim();
                                posibleLogInserts[4] = reader.Value.Trim();
                            }
                            // The event is logged before the mail and before doc changes, so a
                            // logger failure leaves this value unchanged in doc.
                            LogEvent(3, 200004, "Parser::UpdateWith", 626, 0, posibleLogInserts, null);

                            string sSubj = "Intermec SmartSystems property value change on:" + sCoreName + ":" + sQueueName;
                            string sBody = "The value of a property changed on: " + sCoreName + ":" + sQueueName + "\n\n" +
                                                "The property:\n" +
                                                "------------------------------------\n" + tSpace + 
                                                "------------------------------------\n";
                            if (performStateTranslation)
                            {
                                sBody += "...was set to " + rtwStateStringFor(t_node.InnerText.Trim()) + " and is now set to " + rtwStateStringFor(reader.Value.Trim()) + "\n";
                            }
                            else
                            {
                                sBody += "...was set to " + t_node.InnerText.Trim() + " and is now set to " + reader.Value.Trim() + "\n";
                            }

                            SendEmail(sSubj, sBody, 0, sQueueName, sCoreName);

                            // The value is written last, after the log and mail have read the old
                            // value from t_node.
                            t_node.InnerText = reader.Value.Trim();
                        }
                        #endregion
                    }                    
                    else
                    {
                        #region We didn't find a place to store this result
                        // The current path matched nothing in doc, so the value is reported as an
                        // added property and then grafted under the deepest existing ancestor.
                        bool performStateTranslation = false;
                        // If we're working on a value that doesn't exist in the destination XML, let the User know
                        StringBuilder tSpace = new StringBuilder();
                        for (int i = 1; i < localTagStack.Count; i++)
                        {
                            for (int j = 0; j < i; j++)
                                tSpace.Append("    ");
                            tSpace.Append(localTagStack[i]);
                            tSpace.Append("\n");
                            if ((i > 1) && ((((string)localTagStack[i-1]).Equals("Ready-to-Work")) && (((string)localTagStack[i]).Equals("State"))))
                                performStateTranslation = true;
                        }
                        // Only the new value is inserted, because there is no old one.
                        string[] posibleLogInserts = { sCoreName, sQueueName, lastEntityType, "" };
                        if(performStateTranslation)
                        {
                            posibleLogInserts[3] = rtwStateStringFor(reader.Value.Trim());
                        }
                        else
                        {
                            posibleLogInserts[3] = reader.Value.Trim();
                        }
                        LogEvent(3, 200003, "Parser::UpdateWith", 672, 0, posibleLogInserts, null);

                        string sSubj = "Intermec SmartSystems property addition on:" + sCoreName + ":" + sQueueName;
                        string sBody = "A property was added to : " + sCoreName + ":" + sQueueName + "\n\n" +
                                            "The new property:\n" +
                                            "--------------------------\n"+ tSpace +
                                            "--------------------------\n";
                        if(performStateTranslation)
                        {
                            sBody += "...has the value :" + rtwStateStringFor(reader.Value.Trim()) + "\n";
                        }
                        else
                        {
                            sBody += "...has the value :" + reader.Value.Trim() + "\n";
                        }


                        // The mail is sent only when the indented path holds something besides
                        // whitespace.
                        if(tSpace.ToString().Trim() != String.Empty)
                        {
                            SendEmail(sSubj, sBody, 0, sQueueName, sCoreName);
                        }

                        // Here we need to find the highest level in the new stuff that goes into the original XML                        
                        string tempXpath = temp.ToString();
                        // Same step cutting as in the attribute branch, except that reaching an
                        // empty path sets error and drops the value instead of falling back to
                        // SS_Client. Example: /descendant::Field[@Name='X'] is cut to an empty
                        // string at once, so nothing is added.
                        int idx = 0;
                        bool found = false;
                        bool error = false;
                        // We need to slice down the XPath portion by step discarding steps until we find the lowest level step that has a corresponding section of the original XML
                        while (!found && !error)
                        {
                            // Find the last step in the XPath
                            idx = tempXpath.LastIndexOf("/");
                            // Slice it off
                            tempXpath = tempXpath.Substring(0, idx);
                            // Make sure we didn't hit bottom
                            if (tempXpath.Length == 0)
                            {
                                error = true;
                                continue;
                            }
                            // Find the horizontal level that matches
                            t_node = doc.SelectSingleNode(tempXpath);
                            // As in the attribute branch, only this one element is created,
                            // directly under the deepest ancestor that exists.
                            if (t_node != null)
                            {
                                found = true;
                                // Add an element one level in from this element
                                xltemp = doc.CreateElement(lastEntityType);
                                // Unlike the attribute branch, the element gets the text. Its
                                // attributes come from the latest start element that had
                                // attributes.
                                xltemp.InnerText = reader.Value.Trim();
                                // Add all attributes to this node.
                                for (int i = 0; i < attnames.Count; i++)
                                {
                                    xltemp.SetAttribute((string)attnames[i], (string)attvals[i]);
                                }
                                // Finally append the formatted node to the existing XML at that XPath level
                                t_node.AppendChild(xltemp);
                            }
                        }
                        #endregion
                    }
                    #endregion
                }
            }
            reader.Close();
            // Refreshing sourceXml keeps GetSimpleXml, GetSimpleTransform and
            // AddRawXpathAsAttribute, which all read the string, in step with the merged doc.
            sourceXml = GetXmlString();
        }
        #endregion
        #region Output functions
        public void AddRawXpathAsAttribute()
        {
            bool done = false;

            string sElementName = String.Empty;

            ArrayList targetTagStack = new ArrayList();
            // The walk reads sourceXml while the attributes go into doc, so the additions never
            // disturb the text being read.
            StringReader toFix = new StringReader(sourceXml);
            XmlTextReader reader = new XmlTextReader(toFix);
            reader.XmlResolver = null;
            while (reader.Read() && !done)
            {
                if (reader.IsStartElement())
                {
                    String temp = String.Empty;
                    sElementName = reader.Name;
                    #region Found a node to fiddle with
                    // If the node has attributes, find them and save them off
                    if (reader.HasAttributes)
                    {
                        #region Found a node with attributes attached
                        // Read in all the attribute/value pairs for this tag
                        string sName = String.Empty;
                        string  sInstance = String.Empty;
                        while (reader.MoveToNextAttribute())
                        {
                            if (reader.Name == "Name")
                                sName = reader.Value;
                            if (reader.Name == "Instance")
                                sInstance = reader.Value;
                        }
                        // Construct an XML path to this tag based on it's name and Instance attributes
                        if (sName != String.Empty)
                        {
                            temp = sElementName + "[@Name='" + sName + "'";
                            if (sInstance != String.Empty)
                                temp = temp + " and @Instance='" + sInstance + "'";
                            temp = temp + "]";
                        }
                        if (temp == String.Empty)
                            temp = sElementName;
                        Console.WriteLine("Adding: " + temp);
                        targetTagStack.Add(temp);
                        #endregion
                    }
                    else
                    {
                        #region Found empty node, add it to target stack                    
                        // Need to complete the XPath to this node in the Target Tag Stack in case an element needs added to it later.
                        targetTagStack.Add(reader.Name);
                        #endregion
                    }

                    XmlNode t_node = null;
                    // qtemp at this point just holds the XPath to this node from the root of it's store
                    StringBuilder qtemp = new StringBuilder("//");

                    // We need to find the target node, so we can add the new XmlNode at its horizontal level
                    // Add all steps before the last step
                    int i;
                    // Unlike UpdateWith, every level from index 0 is used, the root's step
                    // included, and the path starts with "//".
                    for (i = 0; i < targetTagStack.Count - 1; i++)
                    {
                        qtemp.Append(targetTagStack[i] + "/");
                    }
                    // And finally, the last step in our XPath
                    qtemp.Append(targetTagStack[targetTagStack.Count - 1]);

                    t_node = doc.SelectSingleNode(qtemp.ToString());
                    if (t_node != null)
                    {
                        // The attribute is created through doc so it can be appended to doc's
                        // nodes. Its value is the exact query that found the node.
                        XmlAttribute XA = doc.CreateAttribute("xpath");
                        XA.Value = qtemp.ToString();
                        t_node.Attributes.Append(XA);
                    }
                    else
                    {
                        Console.WriteLine("Couldn't find node in raw xml\n FlatName=" + qtemp.ToString() + "\n");
                    }
                    // An empty element has no end tag, so its level is popped here.
                    reader.MoveToElement();
                    if (reader.IsEmptyElement)
                        targetTagStack.RemoveAt(targetTagStack.Count - 1);
                #endregion
                }
                else if (reader.NodeType == System.Xml.XmlNodeType.EndElement)
                {
                    // Track our position as we back out of a given tag set
                    if (reader.Name == "SS_Client")
                    {
                        // Only an end tag literally named SS_Client stops the walk early;
                        // otherwise the walk runs to the end of the text.
                        done = true;
                    }
                    else
                    {
                        // Pops the level pushed for the matching start tag.
                        targetTagStack.RemoveAt(targetTagStack.Count - 1);
                    }
                }
            }
        }

        /// <summary>
        /// Streams sourceXml and writes a flattened copy of its SS_Client subsystem wrapped in
        /// DeviceInfo and SS_Client. An element with attributes becomes one named after its Name
        /// value with spaces turned into underscores; an element without attributes keeps its tag,
        /// and text is copied. Example: &lt;Field Name="Change Reason"&gt;x&lt;/Field&gt; is
        /// written as &lt;Change_Reason&gt;x&lt;/Change_Reason&gt;. Unlike GetSimpleTransform, no
        /// state codes are translated.
        /// </summary>
        public string GetSimpleXml()
        {
            ArrayList localTagStack = new ArrayList();

            // Set up our reader so we can find only what we need
            NameTable nt = new NameTable();
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(nt);
            nsmgr.AddNamespace(string.Empty, "urn:samples");
            XmlParserContext context = new XmlParserContext(null, nsmgr, null, XmlSpace.None);
            XmlTextReader reader = new XmlTextReader(sourceXml, System.Xml.XmlNodeType.Element, context);
            reader.XmlResolver = null;

            // Look only for the SS_Client subsystem
            bool done = false;
            // The match is case-sensitive and uses the first attribute's value, unlike UpdateWith.
            // If no SS_Client subsystem exists, the reader is left at the end and only the empty
            // wrappers are returned.
            while (!done && reader.Read())
            {
                if (reader.IsStartElement("Subsystem"))
                    if (reader.MoveToNextAttribute())
                    {
                        if (reader.Value == "SS_Client")
                            done = true;
                    }
            }
            localTagStack.Add("DevInfo");
            localTagStack.Add("SS_Client");

            StringWriter swo = new StringWriter();
            XmlTextWriter xmlw = new XmlTextWriter(swo);
            xmlw.Formatting = Formatting.Indented;
            xmlw.WriteStartElement("DeviceInfo");
            // Gives the element name SS_Client; the replacement matters because XML names cannot
            // contain spaces.
            StringBuilder tWrite = new StringBuilder("SS Client");
            tWrite.Replace(' ','_');
            xmlw.WriteStartElement(tWrite.ToString());

            tWrite = null;

            // Once we have it, start processing updates.
            done = false;
            while (reader.Read() && !done)
            {
                if (reader.IsStartElement())
                {
                    if (reader.HasAttributes)
                    {
#region Handle reader node has attributes
                        // Each attribute named Name opens one output element; the values of all
                        // other attributes are dropped.
                        while (reader.MoveToNextAttribute())
                        {
                            if (reader.Name == "Name")
                            {
                                localTagStack.Add(reader.Value);
                                tWrite = new StringBuilder(reader.Value);
                                tWrite.Replace(' ', '_');
                                xmlw.WriteStartElement(tWrite.ToString());
                                tWrite = null;
                            }
                        }
#endregion
                    }
                    else
                    {
#region Handle reader node does not have attributes
                        localTagStack.Add(reader.Name);
                        xmlw.WriteStartElement(reader.Name);
#endregion
                    }
                    // An empty element has no end tag, so it is closed here as its end tag would.
                    reader.MoveToElement();
                    if (reader.IsEmptyElement)
                    {
                        localTagStack.RemoveAt(localTagStack.Count - 1);
                        xmlw.WriteEndElement();
                    }
                }
                else if (reader.NodeType == System.Xml.XmlNodeType.EndElement)
                {
                    // Track our position as we back out of a given tag set
                    if (reader.Name == "Subsystem")
                    {
                        done = true;
                    }
                    else
                    {
                        localTagStack.RemoveAt(localTagStack.Count - 1);
                    }
                    // The subsystem's end tag closes the SS_Client wrapper opened above. DeviceInfo
                    // is closed when the writer is closed.
                    xmlw.WriteEndElement();
                }
                else if (reader.Value != "")
                {
                    // The writer escapes characters such as < and & as it writes the text.
                    xmlw.WriteString(reader.Value);
                }
            }
            xmlw.Flush();
            xmlw.Close();
            return swo.ToString();
        }

        /// <summary>
        /// Runs the embedded XSLT 1.0 stylesheet over sourceXml and returns the indented result.
        /// Each Subsystem becomes an element named after its Name, with its other groups first and
        /// its Subsystems group inside a Subsystems element. Groups and fields become elements
        /// named after Name, or after Instance for Item, Group and Subsystems groups, with spaces
        /// changed to underscores. IRI groups are renamed Ready-to-Work, their change-reason field
        /// becomes Reason, and State fields are turned into words.
        /// </summary>
        public string GetSimpleTransform()
        {
            #region Transform
            String transform = "<xsl:stylesheet xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\" version=\"1.0\">\r\n" +
                "                <xsl:output method=\"xml\" omit-xml-declaration=\"no\" indent=\"yes\" encoding=\"utf-8\"/>\r\n" +
                "                <xsl:strip-space elements=\"*\"/>\r\n" +
                "                <xsl:template match=\"Subsystem\">\r\n" +
                    "\t\t\t\t\t<xsl:variable name=\"SubSysSection\" select=\"./Group[@Name='Subsystems']\"/>\r\n" +
                    "\t\t\t\t\t<xsl:element name=\"{translate(./@Name,' ','_')}\">\r\n" +
                    "\t\t\t\t\t\t<xsl:apply-templates select=\"Group[@Name!='Subsystems']\" />\r\n" +
                    "\t\t\t\t\t\t<xsl:element name=\"Subsystems\">\r\n" +
                    "\t\t\t\t\t\t\t<xsl:apply-templates select=\"$SubSysSection\"/>\r\n" +
                    "                        </xsl:element>\r\n" +
                    "\t\t\t\t\t</xsl:element>\r\n" +
                "                </xsl:template>\r\n" +
                "\t\t\t\t<xsl:template match=\"Group[@Name='Item']\">\r\n" +
                "\t\t\t\t\t<xsl:element name=\"{translate(./@Instance,' ','_')}\">\r\n" +
                "                        <xsl:if test=\"./Field[@Name='Type']\">\r\n" +
                "                            <xsl:attribute name=\"Type\">\r\n" +
                "                                <xsl:value-of select=\"./Field[@Name='Type']\"/>\r\n" +
                "                            </xsl:attribute>\r\n" +
                "                        </xsl:if>\r\n" +
                "\t\t\t\t\t\t<xsl:value-of select=\"./Field\"/>\r\n" +
                "\t\t\t\t\t</xsl:element>\r\n" +
                "\t\t\t\t</xsl:template>\r\n" +
                "\t\t\t\t<xsl:template match=\"Group[@Name='Group']\">\r\n" +
                "\t\t\t\t\t<xsl:element name=\"{translate(./@Instance,' ','_')}\">\r\n" +
                "\t\t\t\t\t\t<xsl:apply-templates />\r\n" +
                "\t\t\t\t\t</xsl:element>\r\n" +
                "\t\t\t\t</xsl:template>\r\n" +
                "\t\t\t\t<xsl:template match=\"Group[@Name='Subsystems']\">\r\n" +
                "\t\t\t\t\t<xsl:element name=\"{translate(./@Instance,' ','_')}\">\r\n" +
                "\t\t\t\t\t\t<xsl:apply-templates>\r\n" +
                "\t\t\t\t\t\t\t<xsl:sort />\r\n" +
                "\t\t\t\t\t\t</xsl:apply-templates>\r\n" +
                "\t\t\t\t\t</xsl:element>\r\n" +
                "\t\t\t\t</xsl:template>\r\n" +
                "\t\t\t\t<xsl:template match=\"Group\">\r\n" +
                "\t\t\t\t\t\t<xsl:element name=\"{translate(./@Name,' ','_')}\">\r\n" +
                "\t\t\t\t\t\t\t<xsl:apply-templates />\r\n" +
                "\t\t\t\t\t\t</xsl:element>\r\n" +
                "\t\t\t\t</xsl:template>\r\n" +
                "\t\t\t\t<xsl:template match=\"Group[@Name='IRI']\">\r\n" +
                "\t\t\t\t\t<xsl:element name=\"Ready-to-Work\">\r\n" +
                "\t\t\t\t\t\t<xsl:apply-templates />\r\n" +
                "\t\t\t\t\t</xsl:element>\r\n" +
                "\t\t\t\t</xsl:template>\r\n" +
                "\t\t\t\t<xsl:template match=\"Group[@Name='IRI']/Field[@Name='Change Reason']\">\r\n" +
                "\t\t\t\t\t<xsl:element name=\"Reason\">\r\n" +
                "\t\t\t\t\t    <xsl:value-of select=\".\"/>\r\n" +
                "\t\t\t\t\t</xsl:element>\r\n" +
                "\t\t\t\t</xsl:template>\r\n" +
                "\t\t\t\t<xsl:template match=\"Group[@Name='IRI']/Field[@Name='ChangeReason']\">\r\n" +
                "\t\t\t\t\t<xsl:element name=\"Reason\">\r\n" +
                "\t\t\t\t\t    <xsl:value-of select=\".\"/>\r\n" +
                "\t\t\t\t\t</xsl:element>\r\n" +
                "\t\t\t\t</xsl:template>\r\n" +
                "\t\t\t\t<xsl:template match=\"Group[@Name='IRI']/Field[@Name='State']\">\r\n" +
                "\t\t\t\t\t<xsl:element name=\"State\">\r\n" +
                "\t\t\t\t\t\t<xsl:choose>\r\n" +
                "\t\t\t\t\t\t\t<xsl:when test=\".='1'\">\r\n" +
                "\t\t\t\t\t\t\t\t<xsl:text>Off</xsl:text>\r\n" +
                "\t\t\t\t\t\t\t</xsl:when>\r\n" +
                "\t\t\t\t\t\t\t<xsl:when test=\".='2'\">\r\n" +
                "\t\t\t\t\t\t\t\t<xsl:text>Blink</xsl:text>\r\n" +
                "\t\t\t\t\t\t\t</xsl:when>\r\n" +
                "\t\t\t\t\t\t\t<xsl:when test=\".='3'\">\r\n" +
                "\t\t\t\t\t\t\t\t<xsl:text>On</xsl:text>\r\n" +
                "\t\t\t\t\t\t\t</xsl:when>\r\n" +
                "\t\t\t\t\t\t\t<xsl:when test=\".='4'\">\r\n" +
                "\t\t\t\t\t\t\t\t<xsl:text>Busy</xsl:text>\r\n" +
                "\t\t\t\t\t\t\t</xsl:when>\r\n" +
                "\t\t\t\t\t\t\t<xsl:when test=\".='0'\">\r\n" +
                "\t\t\t\t\t\t\t\t<xsl:text>Offline</xsl:text>\r\n" +
                "\t\t\t\t\t\t\t</xsl:when>\r\n" +
                "\t\t\t\t\t\t\t<xsl:when test=\".='5'\">\r\n" +
                "\t\t\t\t\t\t\t\t<xsl:text>Offline</xsl:text>\r\n" +
                "\t\t\t\t\t\t\t</xsl:when>\r\n" +
                "\t\t\t\t\t\t\t<xsl:otherwise>\r\n" +
                "\t\t\t\t\t\t\t\t<xsl:text>On</xsl:text>\r\n" +
                "\t\t\t\t\t\t\t</xsl:otherwise>\r\n" +
                "\t\t\t\t\t\t</xsl:choose>\r\n" +
                "\t\t\t\t\t</xsl:element>\r\n" +
                "\t\t\t\t</xsl:template>\r\n" +
                "\t\t\t\t<xsl:template match=\"Group[@Name='Ready-to-Work']/Field[@Name='State']\">\r\n" +
                "\t\t\t\t\t<xsl:element name=\"State\">\r\n" +
                "\t\t\t\t\t\t<xsl:choose>\r\n" +
                "\t\t\t\t\t\t\t<xsl:when test=\".='1'\">\r\n" +
                "\t\t\t\t\t\t\t\t<xsl:text>Connected</xsl:text>\r\n" +
                "\t\t\t\t\t\t\t</xsl:when>\r\n" +
                "\t\t\t\t\t\t\t<xsl:when test=\".='2'\">\r\n" +
                "\t\t\t\t\t\t\t\t<xsl:text>Blink</xsl:text>\r\n" +
                "\t\t\t\t\t\t\t</xsl:when>\r\n" +
                "\t\t\t\t\t\t\t<xsl:when test=\".='3'\">\r\n" +
                "\t\t\t\t\t\t\t\t<xsl:text>On</xsl:text>\r\n" +
                "\t\t\t\t\t\t\t</xsl:when>\r\n" +
                "\t\t\t\t\t\t\t<xsl:when test=\".='4'\">\r\n" +
                "\t\t\t\t\t\t\t\t<xsl:text>Busy</xsl:text>\r\n" +
                "\t\t\t\t\t\t\t</xsl:when>\r\n" +
                "\t\t\t\t\t\t\t<xsl:when test=\".='0'\">\r\n" +
                "\t\t\t\t\t\t\t\t<xsl:text>Offline</xsl:text>\r\n" +
                "\t\t\t\t\t\t\t</xsl:when>\r\n" +
                "\t\t\t\t\t\t\t<xsl:when test=\".='5'\">\r\n" +
                "\t\t\t\t\t\t\t\t<xsl:text>Offline</xsl:text>\r\n" +
                "\t\t\t\t\t\t\t</xsl:when>\r\n" +
                "\t\t\t\t\t\t\t<xsl:otherwise>\r\n" +
                "\t\t\t\t\t\t\t\t<xsl:text>On</xsl:text>\r\n" +
                "\t\t\t\t\t\t\t</xsl:otherwise>\r\n" +
                "\t\t\t\t\t\t</xsl:choose>\r\n" +
                "\t\t\t\t\t</xsl:element>\r\n" +
                "\t\t\t\t</xsl:template>\r\n" +
                "\t\t\t\t<xsl:template match=\"Field\">\r\n" +
                "\t\t\t\t\t<xsl:element name=\"{translate(./@Name,' ','_')}\">\r\n" +
                "\t\t\t\t\t\t<xsl:value-of select=\".\"/>\r\n" +
                "\t\t\t\t\t</xsl:element>\r\n" +
                "\t\t\t\t</xsl:template>\r\n" +
                "</xsl:stylesheet>";
            #endregion
            // The stylesheet is parsed and compiled on every call. Patterns with predicates, such
            // as Group[@Name='IRI'], outrank the bare Group and Field templates under XSLT's
            // default priorities, which routes IRI, Item and State nodes to their own templates.
            XslCompiledTransform Extractor = new XslCompiledTransform();

            StringReader sr = new StringReader(transform);
            // Item groups take the text of their first Field as content and their Type field as an
            // attribute. The Subsystems group sorts its children by string value. In the IRI State
            // template code 1 reads Off, and in the Ready-to-Work one it reads Connected.
            Extractor.Load(new XPathDocument(sr));

            // The input is sourceXml, not doc, so changes made only to doc, such as the attributes
            // from AddRawXpathAsAttribute, are not part of the output.
            StringReader m = new StringReader(sourceXml);
            XmlTextReader xin = new XmlTextReader(m);
            xin.XmlResolver = null;
            StringBuilder sbo = new StringBuilder("");
            StringWriter swo = new StringWriter(sbo);
            XmlTextWriter xout = new XmlTextWriter(swo);
            xout.Formatting = Formatting.Indented;
            // Elements with no template, such as the document's root element, fall to XSLT's
            // built-in rules, which process their children and copy their text.
            Extractor.Transform(xin, xout);
            xout.Flush();
            xout.Close();
            return sbo.ToString();
        }

        /// <summary>
        /// Transforms sourceXml, re-parses the result and saves it indented to FilePath as UTF-8.
        /// The transform, the parse and the file creation all run before the try, so their
        /// exceptions reach the caller. Only a failure while saving is logged to the event log and
        /// returned as Failure.
        /// </summary>
        public StatusValue WriteSimpleXmlToFile(string FilePath)
        {
            XmlDocument newdoc = new XmlDocument();
            // LoadXml needs the transform output to have exactly one root element.
            newdoc.LoadXml(GetSimpleTransform());
            XmlTextWriter xw = new XmlTextWriter(FilePath, null);
            xw.Formatting = Formatting.Indented;
            try
            {
                newdoc.Save(xw);
                return StatusValue.Success;
            }
            catch (Exception ex)
            {
                writeEntryToLog("Exception saving simple XML to: "+ FilePath + "\n" + ex.Message + "\n" + ex.StackTrace, EventLogEntryType.Error);
                return StatusValue.Failure;
            }
            finally
            {
                xw.Close();
                xw = null;
                newdoc = null;
            }
        }

        /// <summary>
        /// Saves doc as it stands, including merges and any xpath attributes, indented and in
        /// UTF-8. A failure while saving is printed to the console rather than the event log and
        /// returns Failure, while a failure to create the file throws.
        /// </summary>
        public StatusValue WriteRawXmlToFile(string FilePath)
        {
            XmlTextWriter xw = new XmlTextWriter(FilePath, null);
            xw.Formatting = Formatting.Indented;
            try
            {
                doc.Save(xw);
                return StatusValue.Success;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception saving raw XML to file: " + ex.Message + "\n" + ex.StackTrace);
                return StatusValue.Failure;
            }
            finally
            {
                xw.Close();
                xw = null;
            }
        }
        #endregion
        #region Expand functions
        /// <summary>
        /// Returns the result of the latest expand call, or null if none has run.
        /// </summary>
        public string GetExpandedString()
        {
            return OutCmdLine;
        }

        /// <summary>
        /// Expands against the document itself, so placeholder paths must use the raw Subsystem,
        /// Group and Field structure.
        /// </summary>
        public StatusValue expandOverRawXml(string RawCmdLine)
        {
            InCmdLine = RawCmdLine;
            return expand(this.doc);
        }

        /// <summary>
        /// Expands against a freshly transformed copy of sourceXml, so paths use the flattened
        /// names, such as State, whose values are already words.
        /// </summary>
        public StatusValue expandOverSimpleXml(string RawCmdLine)
        {
            InCmdLine = RawCmdLine;
            XmlDocument d = new XmlDocument();
            d.LoadXml(GetSimpleTransform());
            return expand(d);
        }

        /// <summary>
        /// Copies InCmdLine to OutCmdLine and replaces each %path% with the InnerText of the first
        /// node in myDoc that matches /descendant:: followed by path. A doubled %% gives one %, and
        /// a path that matches nothing or is not valid XPath is replaced by nothing. Example: "run
        /// %State% now" over the simple form gives "run On now" when State reads On, and "a %% b"
        /// gives "a % b". The method always returns Success.
        /// </summary>
        protected StatusValue expand(XmlDocument myDoc)
        {
            string XPath = String.Empty;
            string BasePath = "/descendant::";
            bool inVariable = false;
            StatusValue retVal = StatusValue.Success;
            // Reset so that each call builds a fresh result.
            OutCmdLine = String.Empty;
            for (int i = 0; i < InCmdLine.Length; i++)
            {
                if (!inVariable)
                {
                    if (InCmdLine[i] == '%')
                    {
                        XPath = String.Empty;
                        inVariable = true;
                        XPath = XPath + BasePath;
                        continue;
                    }
                    else
                    {
                        OutCmdLine = OutCmdLine + InCmdLine[i];
                    }
                }
                else
                {
                    if (InCmdLine[i] == '%')
                    {
                        // A '%' right after the opening one means the placeholder is empty. If a
                        // third '%' follows, a '%' goes into the path instead, and that third '%'
                        // closes the placeholder at once. The query /descendant::% is not valid
                        // XPath, so "%%%" produces nothing.
                        if (XPath.Length == BasePath.Length)
                        {
                            if (i + 1 < InCmdLine.Length)
                            {
                                if (InCmdLine[i + 1] == '%')
                                {
                                    XPath = XPath + '%';
                                }
                                else
                                {
                                    OutCmdLine = OutCmdLine + '%';
                                    inVariable = false;
                                }
                            }
                            else
                            {
                                OutCmdLine = OutCmdLine + '%';
                                inVariable = false;
                            }
                        }
                        else
                        {
                            // Cleared first so that a query that fails or throws cannot reuse the
                            // node from an earlier lookup.
                            node = null;
                            try
                            {
                                node = myDoc.SelectSingleNode(XPath);
                            }
                            catch (XPathException) { }

                            // node stays null after an XPathException, so an invalid placeholder
                            // is dropped from the output. Other exception types still propagate.
                            if (node != null)
                            {
                                OutCmdLine = OutCmdLine + node.InnerText;
                            }
                            inVariable = false;
                        }
                        continue;
                    }
                    else
                    {
                        // Every other character, "/" and "[" included, becomes part of the path,
                        // so a placeholder can hold a full XPath such as
                        // Group[@Name='IRI']/Field[@Name='State'].
                        XPath = XPath + InCmdLine[i];
                    }
                }
            }
            // A placeholder still open at the end of the line is a stray '%', so it is kept as text.
            if (inVariable)
                OutCmdLine = OutCmdLine + '%' + XPath.Substring(BasePath.Length);
            return retVal;
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Writes to the Windows event log under a fixed source and log name, creating the source
        /// on first use if it does not exist. The EventLog object is built once and kept in the
        /// static field. Every failure, including one while creating the source, is printed to the
        /// console and never thrown.
        /// </summary>
        public static void writeEntryToLog(string message, EventLogEntryType type)
        {
            try
            {
                if (eventLog == null)
                {
                    String source="SSB XML Tool";
                    String logname="SmartSystems (Intermec)";
                        // These checks run only while eventLog is still null, so after one
                        // successful setup they are not repeated. A failed setup is retried on the
                        // next call.
                        if (!EventLog.SourceExists(source, Environment.MachineName))
                        {
                            EventSourceCreationData data = new EventSourceCreationData(source, logname);
                            EventLog.CreateEventSource(data);
                        }

                        // Now that we're certain our event source exists, create an eventlog instance
                        // and point it to our event source.
                        eventLog = new EventLog(logname, Environment.MachineName, source);
                        // The log is capped at 1024 KB and overwrites the oldest entries as
                        // needed, so writing keeps working when the log is full.
                        eventLog.MaximumKilobytes = 1024;
                        eventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded,0);
                }
                eventLog.WriteEntry(message, type);
                
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error writing log entry. " + ex);
            }
        }

        /// <summary>
        /// Sends one mail through a COM object looked up by ProgID and created with
        /// ComHelpers.CreateRemoteInstance from its GUID. Any failure is logged as a warning and
        /// not thrown. An object that does not implement ISendEmailMessage makes the as-cast return
        /// null, and the call then throws into the catch.
        /// </summary>
        public static void SendEmail(string subject, string message, int priority, string queueName, string coreName)
        {
            object m = null;
            ISendEmailMessage mailSender = null;
            try
            {
                // ProgID of SmartSystems object that Sends email notifications.
                string progID = "IntermecNetworkInfoServer.SendEmailNotification";
                //Type used to invoke and activate the SmartSystems send email object.
                Type soType = Type.GetTypeFromProgID(progID, true);
                // GetTypeFromProgID with true throws when the ProgID is not registered, which also
                // lands in the catch below.
                m = ComHelpers.CreateRemoteInstance(soType.GUID, "");
                // Attach the SmartSystems object to the ISendEmailNotification interface.
                mailSender = m as ISendEmailMessage;

                mailSender.SendEmailMessage(subject, message, 0, queueName, coreName);
            }
            catch (Exception ex)
            {
                writeEntryToLog("Error in SendEmail: " + ex + " " + ex.Message, EventLogEntryType.Warning);
            }
            finally
            {
                // The object is disposed through IDisposable whenever the cast succeeded, even
                // after a failed send.
                if (mailSender != null)
                    ((IDisposable)mailSender).Dispose();
                m = null;
                mailSender = null;
            }
        }

        /// <summary>
        /// Send the logging information to the SmartSystems logging service via its interface.
        /// </summary>	
        /// <param name="severity">Logging priority.</param>
        /// <param name="messageNumber">Unique message ID that is mapped to a format string.</param>
        /// <param name="functionName">Name of the method, function, subroutine, or procedure that contains the code segment calling this function.</param>
        /// <param name="lineNumber">Number of the line of source code in the function where this function is.</param>
        /// <param name="systemReturnCode">Return code from the last lower level system call that returned an error (or 0).</param>
        /// <param name="optArgArray">An array of strings that are parameterized and substituted when the message is composed using its format string.</param>
        /// <param name="indArray">An array of indentation tags that provide the information to SmartSystems logger to provide proper indentation on Notifications.</param>	
        public static void LogEvent(int severity,
                                    int messageNumber,
                                    string functionName,
                                    int lineNumber,
                                    int systemReturnCode,
                                    string[] optArgArray,
                                    string[] indArray)
        {
            // A new logger object is created on every call. Nothing here catches exceptions, so
            // callers such as UpdateWith see any failure from creating or calling it.
            IServerEvents sendSSLogEvent = new CServerEventsClass();
            sendSSLogEvent.LogEventToSmartSystemLogger(
                severity,
                messageNumber,
               functionName,
               lineNumber,
               systemReturnCode,
               optArgArray,
               indArray);
            sendSSLogEvent = null; // free the object
        }
        #endregion
    }
}
