using System.Data;
using System.IO;
using System.Text;
using System.Xml;

namespace ImageInfo
{
    /// <summary>
    /// Reads sections of a configuration XML. Every area reads the same reader in turn, so each
    /// read starts again from the beginning of the stream.
    /// </summary>
    public static class XmlHelper
    {
        /// <summary>
        /// The node at xpath, or null when the document has none.
        /// </summary>
        public static XmlNode SelectNode(StreamReader stream, string xpath)
        {
            return Load(stream).SelectSingleNode(xpath);
        }

        /// <summary>
        /// The section at xpath as a DataSet, its tables inferred from the XML (a section made of
        /// repeated elements gives one table of them, a section of single values one row); null
        /// when the document has no such section.
        /// </summary>
        public static DataSet LoadConfig(StreamReader stream, string xpath)
        {
            XmlNode node = SelectNode(stream, xpath);
            if (node == null)
            {
                return null;
            }

            var ds = new DataSet();
            using (var reader = new XmlNodeReader(node))
            {
                ds.ReadXml(reader);
            }
            return ds;
        }

        /// <summary>
        /// Drops the characters XML 1.0 does not allow.
        /// </summary>
        public static string RemoveInvalidChars(string xml)
        {
            return xml == null ? null : RemoveInvalidChars(new StringBuilder(xml)).ToString();
        }

        public static StringBuilder RemoveInvalidChars(StringBuilder xml)
        {
            var sb = new StringBuilder(xml.Length);
            for (int i = 0; i < xml.Length; i++)
            {
                char c = xml[i];
                if (char.IsHighSurrogate(c) && i + 1 < xml.Length && char.IsLowSurrogate(xml[i + 1]))
                {
                    sb.Append(c).Append(xml[++i]);
                }
                else if (XmlConvert.IsXmlChar(c))
                {
                    sb.Append(c);
                }
            }
            return sb;
        }

        private static XmlDocument Load(StreamReader stream)
        {
            if (stream.BaseStream.CanSeek)
            {
                stream.BaseStream.Position = 0;
                stream.DiscardBufferedData();
            }

            var doc = new XmlDocument();
            doc.LoadXml(stream.ReadToEnd().TrimStart('\uFEFF'));
            return doc;
        }
    }
}
