/*
 * Reads the Files section of an XML stream into folders, each listing files with a sub-path and
 * version. Serialize finds the node by XPath and passes it to the inherited DeserializeNode.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace ImageInfo
{
    public class InfoFiles : InfoBase
    {
        private const System.String XPATH = "/ImagePal/Files";

        #region Local classes

        public class File
        {
            public File()
            { }

            public System.String SubPath { get; set; }
            public System.String Version { get; set; }
        }

        public class Folder
        {
            public Folder()
            { }

            public System.String Path { get; set; }

            [XmlElement("File")]
            public File[] Files { get; set; }
        }
        #endregion


        /// <summary>
        /// XmlElement makes each Folder element a direct child, not wrapped in an array element.
        /// </summary>
        [XmlElement("Folder")] 
        public Folder[] Items { get; set; }
        public static InfoFiles Serialize(StreamReader stream)
        {
            try
            {
                var doc = XmlHelper.SelectNode(stream, XPATH);
                if (doc != null)
                {
                    return DeserializeNode<InfoFiles>(doc);
                }
            }
            catch
            {

            }
            // Null is returned both when the node is absent and when anything above throws.
            return null;
        }
    }
}
