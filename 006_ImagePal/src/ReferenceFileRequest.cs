using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using HPIAResources;
using ImageInfo;

namespace ImagePal
{
    /// <summary>
    /// A product and OS whose reference configuration the driver-pack and softpaq workflows fetch,
    /// with the bare target configuration (the platform and OS only) it is compared with.
    /// </summary>
    public class ReferenceFileRequest : IDisposable
    {
        private const string XPATH_UPDATES = "/ImagePal/SystemInfo/System/Solutions/UpdateInfo";
        private const string XPATH_UPDATES_SUPERSEDED = "/ImagePal/SystemInfo/System/Solutions-Superseded/UpdateInfo";

        public ReferenceFileRequest(string systemId, string systemFamily, string osVersion, string osArchitecture, string osDescription,
                                    string platformId, string releaseId, string osBranch, string productId, string productName, List<OSInfo> supportedOSList)
        {
            SystemId = systemId;
            ProductId = productId;
            ProductName = productName;
            SupportedOSList = supportedOSList ?? new List<OSInfo>();
            ReferenceKey = new TRKey(systemId, systemFamily, osVersion, osArchitecture, osDescription, string.Empty, releaseId, osBranch);
        }

        public string SystemId { get; }
        public string ProductId { get; }
        public string ProductName { get; }
        public List<OSInfo> SupportedOSList { get; }
        public TRKey ReferenceKey { get; }
        public StreamReader XmlTarget { get; private set; }
        public StreamReader XmlReference { get; set; }
        public StreamReader XmlReferenceCDS { get; set; }

        /// <summary>
        /// The target: a configuration holding only the platform and OS, so that everything the
        /// reference holds is recommended. Empty values (the platform ID, BIOS and bitness the
        /// workflows send) stay as empty elements, so each compare finds its column.
        /// </summary>
        public void CreateTargetXml(string systemId, string productName, string systemFamily, string osDescription, string osVersion, string bios,
                                    string osArchitecture, string platformId, string osBitness, string releaseId)
        {
            var doc = new XmlDocument();
            XmlElement system = (XmlElement)doc.AppendChild(doc.CreateElement("ImagePal"))
                .AppendChild(doc.CreateElement("SystemInfo")).AppendChild(doc.CreateElement("System"));
            var values = new[,] { { "SystemID", systemId }, { "ProductName", productName }, { "SystemFamily", systemFamily }, { "OSDescription", osDescription },
                                  { "OSVersion", osVersion }, { "BiosVersion", bios }, { "OSArchitecture", osArchitecture }, { "PlatformID", platformId },
                                  { "OSBitness", osBitness }, { "ReleaseId", releaseId } };
            for (int i = 0; i < values.GetLength(0); i++)
            {
                system.AppendChild(doc.CreateElement(values[i, 0])).InnerText = values[i, 1];
            }
            XmlTarget?.Dispose();
            XmlTarget = ToReader(doc.OuterXml);
        }

        /// <summary>
        /// The updates the reference offers, the latest and the superseded ones, for this product,
        /// its system id and its OSes.
        /// </summary>
        public List<ExtendedUpdateInfo> CreateUpdatesList(XmlDocument reference)
        {
            var updates = new List<ExtendedUpdateInfo>();
            foreach (string xpath in new[] { XPATH_UPDATES, XPATH_UPDATES_SUPERSEDED })
            {
                foreach (XmlNode node in reference.SelectNodes(xpath))
                {
                    var update = new ExtendedUpdateInfo(node)
                    {
                        IsLatest = xpath == XPATH_UPDATES,
                        SupportedProducts = new List<string> { ProductName },
                        SupportedSystemIds = new List<string> { SystemId },
                        SupportedOSList = new List<OSInfo>(SupportedOSList),
                    };
                    update.IsDriver = update.Category.CvaCategoryToRecommendationCategory() == RecommendationCategory.Drivers;
                    updates.Add(update);
                }
            }
            return updates;
        }

        internal static StreamReader ToReader(string xml)
        {
            return new StreamReader(new MemoryStream(Encoding.Unicode.GetBytes(XmlHelper.RemoveInvalidChars(xml))), Encoding.Unicode);
        }

        public void Dispose()
        {
            XmlTarget?.Dispose();
            XmlReference?.Dispose();
            XmlReferenceCDS?.Dispose();
        }
    }

    /// <summary>
    /// The requests of one analysis; GetReferenceFiles fetches their references.
    /// </summary>
    public class ReferenceFileRequestList : List<ReferenceFileRequest>, IDisposable
    {
        /// <summary>
        /// Fetches the reference (and CDS) configuration of each request, from the local files with
        /// /UseLocalRef or else from the server in a progress window, and keeps them in the
        /// requests. A reference that cannot be had maps to null.
        /// </summary>
        public Dictionary<ReferenceFileRequest, XmlDocument> GetReferenceFiles(WorkFlow workFlow)
        {
            var result = new Dictionary<ReferenceFileRequest, XmlDocument>();
            if (Count == 0) return result;
            string[] xmls = new string[Count], cdss = new string[Count];
            if (Properties.Settings.Default.UseLocalRef)
            {
                for (int i = 0; i < Count; i++)
                {
                    this[i].ReferenceKey.LocalFilePaths(out string xml, out string cds);
                    xmls[i] = File.Exists(xml) ? File.ReadAllText(xml) : null;
                    cdss[i] = File.Exists(cds) ? File.ReadAllText(cds) : null;
                }
            }
            else
            {
                using (var wnd = new HPRefDownloadProgressWnd(Strings.RETRIEVING_IMAGE_CONFIG_HP, this.Select(r => r.ReferenceKey).ToArray(), new WebRequestParam(workFlow, false)))
                {
                    wnd.Owner = System.Windows.Application.Current?.MainWindow;
                    wnd.ShowDialog();
                    if (!wnd.Cancelled)
                    {
                        xmls = wnd.XMLOutList.Select(sb => sb?.ToString()).ToArray();
                        cdss = wnd.XMLOutCDSList.Select(sb => sb?.ToString()).ToArray();
                    }
                }
            }
            for (int i = 0; i < Count; i++)
            {
                XmlDocument doc = null;
                if (!string.IsNullOrEmpty(xmls.ElementAtOrDefault(i)))
                {
                    try
                    {
                        doc = new XmlDocument();
                        doc.LoadXml(XmlHelper.RemoveInvalidChars(xmls[i]));
                        this[i].XmlReference = ReferenceFileRequest.ToReader(xmls[i]);
                        if (!string.IsNullOrEmpty(cdss.ElementAtOrDefault(i))) this[i].XmlReferenceCDS = ReferenceFileRequest.ToReader(cdss[i]);
                    }
                    catch (XmlException ex)
                    {
                        Logger.Default.HandledException(ex);
                        doc = null;
                    }
                }
                result[this[i]] = doc;
            }
            return result;
        }

        public void Dispose()
        {
            ForEach(r => r.Dispose());
        }
    }
}
