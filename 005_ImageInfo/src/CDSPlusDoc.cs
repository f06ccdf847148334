using System.Xml.Serialization;

namespace ImageInfo
{
    /// <summary>
    /// An advisory document of the maker's support site, and the softpaqs it is about.
    /// </summary>
    public class CDSPlusDoc
    {
        public string DocId { get; set; }
        public string Title { get; set; }
        /// <summary>The document's link; may be relative to the support site.</summary>
        public string Url { get; set; }
        public SoftpaqList Softpaqs { get; set; } = new SoftpaqList();

        public string FullTitle => string.IsNullOrEmpty(DocId) ? Title : DocId + ": " + Title;

        public string WebLink()
        {
            return Url;
        }

        public class SoftpaqList
        {
            [XmlElement("Softpaq")] public string[] Names { get; set; }
        }
    }
}
