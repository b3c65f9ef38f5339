/*
 * xUnit facts for Parser and CmdLineExpander, most of them built on the DevInfo fixture Doc. Each
 * fact creates its own objects, so no state carries from one fact to another. Within a fact, calls
 * run in order on one instance, such as UpdateWith followed by lookups, or a query set that is
 * cleared and refilled. The assertions fix how a missing node is reported (null, -1, an empty
 * string or Failure), how state codes become words, how updates merge, and how %name% placeholders
 * expand over the raw and the simplified XML.
 */
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using SmartSystemXmlTool;
using Xunit;

namespace SmartSystemXmlTool.Tests
{
    public class ParserTests
    {
        /// <summary>
        /// One SS_Client subsystem. Ready-to-Work and IRI both hold State 1, Identity mixes an
        /// empty field, a Units attribute and a name with a space, and the Subsystems and Item
        /// groups carry Instance attributes.
        /// </summary>
        const string Doc =
            "<DevInfo><Subsystem Name=\"SS_Client\">" +
            "<Group Name=\"Subsystems\" Instance=\"Installed\"><Field Name=\"Scanner\">B</Field><Field Name=\"Radio\">A</Field></Group>" +
            "<Group Name=\"Identity\"><Field Name=\"Spare\" /><Field Name=\"IqQueueName\">Q1</Field><Field Name=\"IqCoreName\">C1</Field><Field Name=\"Port\" Units=\"udp\">9</Field><Field Name=\"Serial Number\">S7</Field></Group>" +
            "<Group Name=\"Ready-to-Work\"><Field Name=\"State\">1</Field><Field Name=\"Reason\">Idle</Field></Group>" +
            "<Group Name=\"IRI\"><Field Name=\"State\">1</Field><Field Name=\"Change Reason\">Boot</Field></Group>" +
            "<Group Name=\"Item\" Instance=\"Battery\"><Field Name=\"Type\">Li</Field></Group>" +
            "</Subsystem></DevInfo>";

        /// <summary>
        /// This is "1" in Doc and is checked again after updates.
        /// </summary>
        const string RtwState = "//Group[@Name='Ready-to-Work']/Field[@Name='State']";

        /// <summary>
        /// XmlDocument drops insignificant whitespace by default, so indentation in parser output
        /// cannot break an OuterXml comparison with the compact Doc.
        /// </summary>
        static XmlDocument Reparse(string xml)
        {
            XmlDocument d = new XmlDocument();
            d.LoadXml(xml);
            return d;
        }

        [Fact]
        public void LoadsFromStringXmlAndFileAndWritesBack()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, Doc);
            Parser fromFile = new Parser();
            fromFile.LoadFile(file);
            Parser fromXml = new Parser();
            fromXml.LoadXML(Doc);

            // All three ways of loading (string constructor, LoadXML and LoadFile) must round-trip
            // Doc unchanged through GetXmlString.
            foreach (Parser p in new[] { new Parser(Doc), fromXml, fromFile })
                Assert.Equal(Doc, Reparse(p.GetXmlString()).OuterXml);
        }

        [Fact]
        public void LookupsReturnValuesAndMissingMarkers()
        {
            Parser p = new Parser(Doc);
            Assert.Equal("9", p.find("//Field[@Name='Port']"));
            Assert.Equal("Q1", p.findString("//Field[@Name='IqQueueName']"));
            Assert.Equal(1, p.findInt(RtwState));
            Assert.Equal("Field", p.findNode(RtwState).Name);
            Assert.Equal("Idle", p.getReason());

            // The missing markers are null from findString and findNode. findInt returns -1 both
            // for a missing node and for non-numeric text such as "Q1". getReason returns "" when
            // there is no reason field.
            Assert.Null(p.findString("//Nothing"));
            Assert.Null(p.findNode("//Nothing"));
            Assert.Equal(-1, p.findInt("//Nothing"));
            Assert.Equal(-1, p.findInt("//Field[@Name='IqQueueName']"));
            Assert.Equal("", new Parser("<DevInfo/>").getReason());
        }

        [Fact]
        public void QuerySetFailsOverallWhenOnePathMisses()
        {
            Parser p = new Parser(Doc);
            // The middle path of three misses. XmlSetQuery is expected to set status and val on
            // each dataTuple by position and to keep resolving after the miss, since the last path
            // still yields "C1".
            Parser.XmlQuerySet set = new Parser.XmlQuerySet();
            set.add("//Field[@Name='Port']");
            set.add("//Nothing");
            set.add("//Field[@Name='IqCoreName']");

            // A single miss makes the whole set fail.
            Assert.Equal(Parser.StatusValue.Failure, p.XmlSetQuery(set));
            Parser.dataTuple first = (Parser.dataTuple)set.List[0];
            Parser.dataTuple missing = (Parser.dataTuple)set.List[1];
            Parser.dataTuple last = (Parser.dataTuple)set.List[2];
            Assert.Equal(Parser.StatusValue.Success, first.status);
            Assert.Equal("9", first.val);
            Assert.Equal(Parser.StatusValue.Failure, missing.status);
            Assert.Null(missing.val);
            Assert.Equal("C1", last.val);

            // clear empties the set, so a rerun with only the Port path succeeds.
            set.clear();
            set.add("//Field[@Name='Port']");
            Assert.Equal(Parser.StatusValue.Success, p.XmlSetQuery(set));
        }

        [Fact]
        public void StateCodesBecomeWords()
        {
            Parser p = new Parser();
            // Both overloads map codes to words: 1 gives Connected, 0 and an unknown 5 give
            // Offline, and 2 gives Blink. For IRI, 4 gives Busy and the non-numeric "x" gives On.
            Assert.Equal("Connected", p.rtwStateStringFor(1));
            Assert.Equal("Offline", p.rtwStateStringFor("0"));
            Assert.Equal("Offline", p.rtwStateStringFor("5"));
            Assert.Equal("Blink", p.rtwStateStringFor("2"));
            Assert.Equal("Busy", p.iriStateStringFor(4));
            Assert.Equal("On", p.iriStateStringFor("x"));
        }

        [Fact]
        public void UpdateWithMergesValuesFieldsGroupsAndAttributes()
        {
            // Changes State from 1 to 4, adds a Level field, adds a Source attribute to an
            // unchanged Reason, switches Port Units from udp to tcp, adds an empty Note field and
            // an Extra group, and includes an SS_Other subsystem whose State 2 must not win.
            string update =
                "<DevInfo Action=\"Notify\"><Subsystem Name=\"SS_Client\">" +
                "<Group Name=\"Ready-to-Work\"><Field Name=\"State\">4</Field><Field Name=\"Level\">80</Field><Field Name=\"Reason\" Source=\"user\">Idle</Field></Group>" +
                "<Group Name=\"Identity\"><Field Name=\"Port\" Units=\"tcp\">9</Field><Field Name=\"Note\"></Field></Group>" +
                "<Group Name=\"Extra\"><Field Name=\"A\">x</Field></Group>" +
                "</Subsystem><Subsystem Name=\"SS_Other\"><Group Name=\"Ready-to-Work\"><Field Name=\"State\">2</Field></Group></Subsystem></DevInfo>";
            Parser p = new Parser(Doc);
            p.UpdateWith(update);

            Assert.Equal("4", p.find(RtwState));
            Assert.Equal("80", p.find("//Group[@Name='Ready-to-Work']/Field[@Name='Level']"));
            Assert.Equal("x", p.find("//Subsystem[@Name='SS_Client']/Group[@Name='Extra']/Field[@Name='A']"));
            Assert.Equal("tcp", p.find("//Field[@Name='Port']/@Units"));
            Assert.Equal("user", p.find("//Field[@Name='Reason']/@Source"));
            Assert.Equal("", p.find("//Field[@Name='Note']"));
            // After the merge, the transform renders Ready-to-Work State 4 as Busy.
            Assert.Contains("<State>Busy</State>", p.GetSimpleTransform());

            // An update without the SS_Client subsystem leaves the document as it is.
            p.UpdateWith("<DevInfo><Subsystem Name=\"SS_Other\"><Group Name=\"Ready-to-Work\"><Field Name=\"State\">2</Field></Group></Subsystem></DevInfo>");
            Assert.Equal("4", p.find(RtwState));

            // A new group has nowhere to go when the document holds no SS_Client subsystem.
            Parser other = new Parser(Doc.Replace("SS_Client", "SS_CLIENT"));
            // The ten-second Wait turns a hang in UpdateWith into a failed assertion. SS_CLIENT
            // differs only in case, and XPath name tests are case-sensitive. The next assertion
            // shows that the existing State field still takes the 4 from the update.
            Assert.True(Task.Run(() => other.UpdateWith(update)).Wait(10000));
            Assert.Equal("4", other.find(RtwState));
        }

        [Fact]
        public void RawXpathAttributesAreWrittenToFile()
        {
            Parser p = new Parser(Doc);
            // Elements such as Field and Group get an xpath attribute that holds an absolute path
            // to themselves, with a Name predicate and, where present, an Instance predicate
            // joined by "and".
            p.AddRawXpathAsAttribute();
            string file = Path.GetTempFileName();
            Assert.Equal(Parser.StatusValue.Success, p.WriteRawXmlToFile(file));

            XmlDocument written = new XmlDocument();
            written.Load(file);
            // Each written path must select the very node that carries it.
            foreach (string path in new[] {
                "//DevInfo/Subsystem[@Name='SS_Client']/Group[@Name='Ready-to-Work']/Field[@Name='State']",
                "//DevInfo/Subsystem[@Name='SS_Client']/Group[@Name='Item' and @Instance='Battery']" })
                Assert.Equal(path, written.SelectSingleNode(path).Attributes["xpath"].Value);
        }

        [Fact]
        public void SimpleXmlNamesElementsAfterTheirNames()
        {
            // The extra SS_Other subsystem is dropped. Elements are named after their Name
            // attributes, with spaces replaced by underscores, so Change Reason becomes
            // Change_Reason and Serial Number becomes Serial_Number.
            XmlDocument simple = Reparse(new Parser(Doc.Replace("</DevInfo>", "<Subsystem Name=\"SS_Other\"><Field Name=\"X\">1</Field></Subsystem></DevInfo>")).GetSimpleXml());
            Assert.Null(simple.SelectSingleNode("/DeviceInfo/SS_Other"));
            Assert.Equal("1", simple.SelectSingleNode("/DeviceInfo/SS_Client/Ready-to-Work/State").InnerText);
            Assert.Equal("Boot", simple.SelectSingleNode("/DeviceInfo/SS_Client/IRI/Change_Reason").InnerText);
            Assert.Equal("S7", simple.SelectSingleNode("/DeviceInfo/SS_Client/Identity/Serial_Number").InnerText);
        }

        [Fact]
        public void SimpleTransformOfXmlDocumentIsWrittenToFile()
        {
            // Built from an XmlDocument instead of a string, and written with SS_Client as the
            // root.
            Parser p = new Parser(Reparse(Doc));
            string file = Path.GetTempFileName();
            Assert.Equal(Parser.StatusValue.Success, p.WriteSimpleXmlToFile(file));

            XmlDocument simple = new XmlDocument();
            simple.Load(file);
            // The IRI group comes out as a second Ready-to-Work element, with Reason Boot and
            // State Off. Item/Battery becomes a Battery element with Type as an attribute.
            Assert.Equal("Connected", simple.SelectSingleNode("/SS_Client/Ready-to-Work[Reason='Idle']/State").InnerText);
            Assert.Equal("Off", simple.SelectSingleNode("/SS_Client/Ready-to-Work[Reason='Boot']/State").InnerText);
            Assert.Equal("Li", simple.SelectSingleNode("/SS_Client/Battery/@Type").Value);
            // Subsystems comes last, and its Installed fields are ordered by name, so Radio
            // precedes Scanner even though Scanner comes first in Doc.
            XmlNode last = simple.SelectSingleNode("/SS_Client/*[last()]");
            Assert.Equal("Subsystems", last.Name);
            Assert.Equal("Radio", last.SelectSingleNode("Installed/*[1]").Name);
            Assert.Equal("Scanner", last.SelectSingleNode("Installed/*[2]").Name);
        }

        [Fact]
        public void ExpandsPlaceholdersOverRawAndSimpleXml()
        {
            Parser p = new Parser(Doc);
            // The XPath between percent signs yields 9, %% yields one %, and the missing path
            // expands to nothing while the status stays Success.
            Assert.Equal(Parser.StatusValue.Success, p.expandOverRawXml("run %Field[@Name='Port']% 100%% [%Missing%]"));
            Assert.Equal("run 9 100% []", p.GetExpandedString());
            // A lone % with no closing partner stays literal text.
            p.expandOverRawXml("at %Field[@Name='Port']% 50% off");
            Assert.Equal("at 9 50% off", p.GetExpandedString());

            // Names are looked up in the simple XML, so the underscored Serial_Number and the
            // installed-subsystem field Radio both resolve.
            Assert.Equal(Parser.StatusValue.Success, p.expandOverSimpleXml("id %Serial_Number% on %Radio%"));
            Assert.Equal("id S7 on A", p.GetExpandedString());
        }

        [Fact]
        public void CmdLineExpanderReplacesNamesAndFailsOnMissingOnes()
        {
            XmlDocument doc = Reparse("<a><Port>9</Port><Host>h</Host></a>");
            // The constructor already expands the template, so GetExpandedString works without a
            // call to expand.
            CmdLineExpander expander = new CmdLineExpander(doc, "connect %Host%:%Port% 5%%");
            Assert.Equal("connect h:9 5%", expander.GetExpandedString());

            // Unlike expandOverRawXml, a missing name returns Failure. The name is still replaced
            // by nothing, and the later %Host% still resolves.
            Assert.Equal(Parser.StatusValue.Failure, expander.expand("go %Missing% then %Host% end"));
            Assert.Equal("go  then h end", expander.GetExpandedString());
            Assert.Equal(Parser.StatusValue.Failure, expander.expand("go %Missing% end"));
            Assert.Equal("go  end", expander.GetExpandedString());
            // The unpaired % in "50% off" is kept as literal text.
            expander.expand("connect %Host% 50% off");
            Assert.Equal("connect h 50% off", expander.GetExpandedString());
        }
    }
}
