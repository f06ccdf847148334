using System.Xml;

namespace IXVEVO.Server.MIK.SDKCore
{
    /// <summary>
    /// Builds the request XML the client's instrumentation provider takes: get_value entries to
    /// read named values and exec entries, each with its named parameters, to run commands.
    /// </summary>
    public class MIKSiamXml
    {
        public const string SiamNamespace = "urn:ixvevo:mik:siam";

        private readonly XmlDocument document = new XmlDocument();
        private readonly XmlElement root;
        private XmlElement currentExec;

        public MIKSiamXml()
        {
            root = document.CreateElement("si", "siam", SiamNamespace);
            document.AppendChild(root);
        }

        public void CreateSiamGetXml(string valueName)
        {
            XmlElement getValue = document.CreateElement("si", "get_value", SiamNamespace);
            getValue.SetAttribute("name", valueName);
            root.AppendChild(getValue);
        }

        /// <summary>Starts a command; the parameters added next belong to it.</summary>
        public void CreateSiamExecXml(string methodName)
        {
            currentExec = document.CreateElement("si", "exec", SiamNamespace);
            currentExec.SetAttribute("method", methodName);
            root.AppendChild(currentExec);
        }

        public void CreateSiamExecXmlMethodParameter(string parameterName, string parameterValue)
        {
            XmlElement parameter = document.CreateElement("si", "param", SiamNamespace);
            parameter.SetAttribute("name", parameterName);
            parameter.InnerText = parameterValue;
            currentExec.AppendChild(parameter);
        }

        public string GetXMLString()
        {
            return document.OuterXml;
        }
    }
}
