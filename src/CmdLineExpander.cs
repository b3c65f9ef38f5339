using System.Xml;

namespace SmartSystemXmlTool
{
    public class CmdLineExpander
    {
        XmlDocument doc;
        string InCmdLine;
        string OutCmdLine;

        XmlNode node;


        public CmdLineExpander(XmlDocument inDom)
        {
            doc = inDom;
        }

        public string GetExpandedString()
        {
            return OutCmdLine;
        }

        public CmdLineExpander(XmlDocument inDom, string RawCmdLine)
        {
            doc = inDom;
            InCmdLine = RawCmdLine;
            expand();
        }

        public Parser.StatusValue expand(string RawCmdLine)
        {
            InCmdLine = RawCmdLine;
            return expand();
        }

        /// <summary>
        /// Text between a pair of '%' signs is looked up as an element name anywhere in the
        /// document, and the placeholder is replaced by that node's inner text. For example, "run
        /// %Port%" queries "//Port" and yields "run " followed by the Port text. Returns Failure if
        /// any lookup finds no node, but keeps scanning the rest of the line.
        /// </summary>
        public Parser.StatusValue expand()
        {
            string Exprstr = string.Empty;
            // Prefixed to every placeholder so the name becomes a descendant XPath query from the
            // document root.
            string StartString = "//";
            bool ExpanderMode = false;
           
            Parser.StatusValue CurStatus = Parser.StatusValue.Success;

            OutCmdLine = string.Empty;

            for (int i = 0; i < InCmdLine.Length; i++)
            {
               
                if (ExpanderMode == false) // in regular mode
                {
                    if (InCmdLine[i] == '%')
                    {
                        Exprstr = string.Empty;
                        ExpanderMode = true; // turn expander function on!
                        Exprstr += StartString;
                    }
                    else
                    {
                        OutCmdLine = OutCmdLine + InCmdLine[i];
                    }


                }
                else if (InCmdLine[i] == '%') // the next percent is the end of the string
                {
                    // Only the prefix is present, so nothing was typed between the two '%' signs.
                    if (Exprstr.Length  == StartString.Length) // if we have an expression that is two % signs, then just put the single on on output
                    {
                        // if % is the last character or the next character is not a % sign, we have a stray %
                        if ((i + 1 < InCmdLine.Length) &&  (InCmdLine[i + 1] == '%'))
                        {
                            // the next character in the stream is % as well,then add it and carry on
                            Exprstr += '%';
                        }
                        else
                        {
                            // An empty placeholder is written out as a single literal '%'.
                            OutCmdLine += '%';
                            ExpanderMode = false; // turn off expander mode
                        }
                    }
                    else
                    {
                        node = doc.SelectSingleNode(Exprstr); // get the localname
                        if (node == null)
                
                            CurStatus = Parser.StatusValue.Failure;
                        else
                        {
                            OutCmdLine += node.InnerText; // otherwise place it on output
                        }
                        ExpanderMode = false;  //turn off expander mode
                    }
                }
                else
                {
                    Exprstr += InCmdLine[i];// we are somewhere in between
                }
            }
            // A '%' that is never closed is a stray '%', so it and the text after it are kept.
            if (ExpanderMode)
                OutCmdLine += '%' + Exprstr.Substring(StartString.Length);
            return CurStatus;
        }
    }
}
