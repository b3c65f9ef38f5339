/*
 * Loads a device-info file, merges the XML from an update file into it, and prints the simplified
 * transform. It then expands the %placeholders% in the third argument over the simple XML and
 * prints the status and the result.
 */
using System;
using System.IO;
using SmartSystemXmlTool;

namespace Example
{
    // Usage: Example <devinfo.xml> <update.xml> "<command line with %placeholders%>"
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: Example <devinfo.xml> <update.xml> \"<command line>\"");
                return 2;
            }
            Parser parser = new Parser();
            parser.LoadFile(args[0]);
            parser.UpdateWith(File.ReadAllText(args[1]));
            Console.WriteLine(parser.GetSimpleTransform());

            Parser.StatusValue status = parser.expandOverSimpleXml(args[2]);
            Console.WriteLine(status + ": " + parser.GetExpandedString());
            // The exit code is the numeric value of the StatusValue.
            return (int)status;
        }
    }
}
