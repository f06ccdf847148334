using System.IO;

namespace ImageInfo
{
    /// <summary>
    /// The target's TPM (/ImagePal/SystemInfo//TPM): its spec version, and the maker's id and firmware
    /// version.
    /// </summary>
    public class InfoTPM : InfoSystem
    {
        public string Version { get; set; }
        public string ManufacturerVersion { get; set; }
        public uint ManufacturerId { get; set; }

        /// <summary>
        /// Null when the configuration has no TPM section or it cannot be read.
        /// </summary>
        public static InfoTPM Serialize(StreamReader stream)
        {
            try
            {
                var node = XmlHelper.SelectNode(stream, "/ImagePal/SystemInfo//TPM");
                if (node != null)
                {
                    return DeserializeNode<InfoTPM>(node);
                }
            }
            catch
            {
            }
            return null;
        }
    }
}
