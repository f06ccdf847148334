/*
 * Reads the stream as XML, finds a SecureBoot element anywhere below /ImagePal/SystemInfo and
 * deserializes it into this type. A missing node or any exception returns null.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Xml.Serialization;

namespace ImageInfo
{
	public class InfoSystemSecureBoot : InfoSystem
	{
		public string SetupMode { get; set; }
		public string SecureBoot { get; set; }

		[SuppressMessage("ReSharper", "EmptyGeneralCatchClause")]
		public static InfoSystemSecureBoot Serialize(StreamReader stream)
		{
			try {
				var node = XmlHelper.SelectNode(stream, "/ImagePal/SystemInfo//SecureBoot");
				if (node != null)
				{
					return DeserializeNode<InfoSystemSecureBoot>(node);
				}
			} catch {
			}
			return null;
		}
	}
}
