/*
 * Deserialises the product catalog manifest and shares the downloaded result between threads.
 * Parse reads XML whose root is NewDataSet and holds a ProductCatalog child. DownloadStarted and
 * DownloadCompleted bracket a download and set the static Instance. IsDownloaded lets other code
 * poll, or block on a ManualResetEvent, until the catalog is present.
 */
using HPIAResources;
using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using System.Text;

namespace ImageInfo
{
    [XmlRootAttribute("NewDataSet", IsNullable = false)]
    public class ProductCatalogUpdate
    {
        public ProductCatalog ProductCatalog;

        // ProductCatalog manifest in-memory as stringBuilder
        public static ProductCatalog Parse(StringBuilder xml)
        {
            ProductCatalogUpdate productCatalogUpdate = null;
            // Any deserialisation error is logged and turned into a null result, so callers must
            // check for null.
            try
            {
                var serializer = new XmlSerializer(typeof(ProductCatalogUpdate));
                using (StringReader sr = new StringReader(xml.ToString()))
                    productCatalogUpdate = (ProductCatalogUpdate)serializer.Deserialize(sr);
            }
            catch (Exception x)
            {
                Logger.Default.WriteLine($"ProductCatalogUpdate Exception {x.Message}");
                return null;
            }
            return productCatalogUpdate == null ? null : productCatalogUpdate.ProductCatalog;
        }
    }

    public class ProductCatalog
    {
        [XmlAttribute]
        public string CatalogVersion;
        [XmlAttribute]
        public string SchemaVersion;
        [XmlAttribute]
        public string ToolVersion;
        [XmlAttribute]
        public string DateReleased;
        public string CatalogUrl;
        public string CatalogMd5;
        public string ToolUrl;
        [XmlArray("DelSPList")]
        [XmlArrayItem("DelSoftpaq")]
        public ObsoleteSoftpaq[] ObsoleteSoftpaqs;

        #region Notification about the product catalog file being ready
        public static void DownloadStarted(WebDownloadJob job)
        {
            // The event is reset before Instance is cleared, so a waiter cannot pass a still-set
            // event and then read a null catalog.
            DownloadCompletedEvent.Reset();
            Instance = null;
        }

        public static void DownloadCompleted(ProductCatalog productCatalog)
        {
            // Instance is set before the event is signalled, so any thread released by
            // IsDownloaded sees the new catalog.
            Instance = productCatalog;
            DownloadCompletedEvent.Set();
        }
        public static bool IsDownloaded(bool wait = false)
        {
            // WaitOne(-1) blocks until DownloadCompleted runs; WaitOne(0) only reports whether it
            // has run.
            return DownloadCompletedEvent.WaitOne(wait ? -1 : 0);
        }
        private static readonly ManualResetEvent DownloadCompletedEvent = new ManualResetEvent(false);
        #endregion

        public static ProductCatalog Instance { get; private set; }

        public class ObsoleteSoftpaq
        {
            [XmlAttribute]
            public string Supersede;
            [XmlAttribute]
            public string Id;
            [XmlAttribute]
            public string Colid;
        }
    }
}
