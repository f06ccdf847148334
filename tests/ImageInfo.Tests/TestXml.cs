/*
 * Builds the XML that the comparison tests feed in: a SystemInfo section, BIOSSetting elements,
 * and a full ImagePal document wrapping them. Everything is joined as plain strings with no
 * escaping, so a < or & in a name or value would break the document. Reader accepts any string,
 * even a malformed one, which lets tests feed broken input.
 */
using System.IO;
using System.Text;

namespace ImageInfo.Tests
{
    /// <summary>
    /// Configurations as the app hands them to the comparisons: UTF-16 text in a memory stream.
    /// </summary>
    internal static class TestXml
    {
        public static StreamReader Reader(string xml)
        {
            // The reader decodes with the same UTF-16 encoding that the bytes were written in.
            return new StreamReader(new MemoryStream(Encoding.Unicode.GetBytes(xml)), Encoding.Unicode);
        }

        /// <summary>
        /// The defaults give every test the same system, so a test can make the sides differ
        /// through one argument; more is inserted inside System after OSDescription.
        /// </summary>
        public static string SystemSection(string systemId = "8470", string osVersion = "10.0.17134", string more = "")
        {
            return "<SystemInfo><System><SystemID>" + systemId + "</SystemID><OSVersion>" + osVersion +
                   "</OSVersion><OSArchitecture>64-bit</OSArchitecture><OSDescription>Microsoft Windows 10 Pro</OSDescription>" +
                   more + "</System></SystemInfo>";
        }

        /// <summary>
        /// Because possibleValues is params after optional parameters, callers pass it by name.
        /// </summary>
        public static string Setting(string name, string path, string value, int displayInUI = 1, int isReadOnly = 0,
                                     string cls = "HPBIOS_BIOSEnumeration", params string[] possibleValues)
        {
            var sb = new StringBuilder("<BIOSSetting>");
            sb.Append("<Name>").Append(name).Append("</Name><Path>").Append(path).Append("</Path><Value>").Append(value)
              .Append("</Value><Class>").Append(cls).Append("</Class><DisplayInUI>").Append(displayInUI)
              .Append("</DisplayInUI><IsReadOnly>").Append(isReadOnly).Append("</IsReadOnly>");
            // ValueList is written only when at least one value is given.
            if (possibleValues.Length > 0)
            {
                sb.Append("<ValueList>");
                foreach (string v in possibleValues) sb.Append("<Value>").Append(v).Append("</Value>");
                sb.Append("</ValueList>");
            }
            return sb.Append("</BIOSSetting>").ToString();
        }

        public static StreamReader Config(string system, params string[] settings)
        {
            // The BIOSSettings element is always written, even when empty, so a reference with no
            // such element has to be built with Reader.
            return Reader("<ImagePal>" + system + "<BIOSSettings>" + string.Concat(settings) + "</BIOSSettings></ImagePal>");
        }
    }
}
