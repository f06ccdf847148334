using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace ImageInfo
{
    /// <summary>
    /// Base of the Info* classes, each of which reads one section of a configuration XML.
    /// </summary>
    public class InfoBase
    {
        private static readonly Dictionary<Tuple<Type, string>, XmlSerializer> Serializers = new Dictionary<Tuple<Type, string>, XmlSerializer>();

        /// <summary>
        /// Turns the node into a T, whatever the node's element name.
        /// </summary>
        protected static T DeserializeNode<T>(XmlNode node)
        {
            var key = Tuple.Create(typeof(T), node.Name);
            XmlSerializer serializer;
            lock (Serializers)
            {
                if (!Serializers.TryGetValue(key, out serializer))
                {
                    serializer = new XmlSerializer(typeof(T), new XmlRootAttribute(node.Name));
                    Serializers[key] = serializer;
                }
            }

            using (var reader = new XmlNodeReader(node))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
