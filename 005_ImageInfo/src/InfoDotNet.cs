/*
 * Reads the installed .NET framework entries from a report's DotNetFramework element and checks a
 * framework dependency against them. Serialize selects the node by XPath and deserializes it,
 * returning null on any failure. Evaluate first lets ComponentDependency.Evaluate settle the
 * dependency by its id; if that does not decide it, Evaluate returns true as soon as any listed
 * framework satisfies the dependency.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace ImageInfo
{
    public class InfoDotNet : InfoBase
    {
        /// <summary>
        /// The double slash finds a DotNetFramework element at any depth below the ImagePal root.
        /// </summary>
        private const string XPATH = "/ImagePal//DotNetFramework";

        [XmlElement("Framework")]
        public Framework[] Frameworks { get; set; }

        public class Framework
        {
            public string Version { get; set; }
            public string SP { get; set; }
            public string Release { get; set; }

            internal bool Evaluate(ComponentDependency.DotNetFramework dep)
            {
                return dep.IsTrue(Version, SP, Release);
            }
        }

        public static InfoDotNet Serialize(StreamReader stream)
        {
            try
            {
                XmlNode node = XmlHelper.SelectNode(stream, XPATH);

                if (node != null)
                {
                    InfoDotNet info = DeserializeNode<InfoDotNet>(node);
                    if (info != null)
                        return info;

                }
            }
            catch
            {
            }
            return null;
        }

        internal bool Evaluate(ComponentDependency.DotNetFramework dep, Recommendations recommendations)
        {
            bool result = false;
            // When this returns true, the result it wrote through ref is final and the framework
            // list is not consulted.
            if (ComponentDependency.Evaluate(dep.DepId, dep, recommendations, ref result))
            {
                return result;
            }

            // A null Frameworks array leaves the result false.
            if (Frameworks != null)
            {
                foreach (var fwk in Frameworks)
                {
                    if (fwk.Evaluate(dep))
                    {
                        result = true;
                        break;
                    }
                }
            }
           
            return result;
        }
    }
}
