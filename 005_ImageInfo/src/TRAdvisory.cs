using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace ImageInfo
{
    /// <summary>
    /// The advisories of the reference: its CDS file (/ImagePal/CDSPlusDocs/CDSPlusDoc, with
    /// DocId, Title, Url, Type, LastUpdated and the Softpaqs it is about). Each becomes a row, and
    /// the solutions of those softpaqs get it attached.
    /// </summary>
    public class TRAdvisory : TRBase
    {
        private const string XPATH = "/ImagePal/CDSPlusDocs/CDSPlusDoc";
        public const string DEFAULT_DATA_SORT = "Type ASC, LastUpdated DESC";

        /// <summary>A row as the advisory list shows it.</summary>
        public class AdvisoryData
        {
            public string type { get; set; }
            public string title { get; set; }
            public string lastUpdated { get; set; }
            public CDSPlusDoc doc { get; set; }
        }

        public TRAdvisory() : base(null)
        {
        }

        /// <summary>Empties the list.</summary>
        public void Reset()
        {
            DT?.Clear();
        }

        /// <summary>
        /// Reads the advisories of xmlReferenceCDS; none when there is no CDS file. xmlTarget has
        /// no advisories.
        /// </summary>
        public override bool Compare(StreamReader xmlTarget, StreamReader xmlReferenceCDS, out string error, out bool errorInTarget,
                                     object param = null, CompareCallbacks callbacks = null)
        {
            Logger.Default.WriteLine("Analyzing advisories");
            error = string.Empty;
            errorInTarget = false;
            if (DT == null || !MergeDT)
            {
                OverallResult = CompareResultOverallType.Good;
                DT = CreateResultsTable(new[] { new DataColumn("Type"), new DataColumn("LastUpdated", typeof(DateTime)), new DataColumn("LastUpdatedFormatted"),
                                                new DataColumn("Title"), new DataColumn("CDSDoc", typeof(CDSPlusDoc)) }, false, false);
            }
            if (xmlReferenceCDS == null) return true;
            var docs = new List<CDSPlusDoc>();
            try
            {
                xmlReferenceCDS.BaseStream.Seek(0, SeekOrigin.Begin);
                xmlReferenceCDS.DiscardBufferedData();
                var xml = new XmlDocument();
                xml.Load(xmlReferenceCDS);
                var serializer = new XmlSerializer(typeof(CDSPlusDoc), new XmlRootAttribute("CDSPlusDoc"));
                foreach (XmlNode node in xml.SelectNodes(XPATH))
                {
                    CDSPlusDoc doc;
                    using (var reader = new XmlNodeReader(node)) doc = (CDSPlusDoc)serializer.Deserialize(reader);
                    docs.Add(doc);
                    DataRow row = NewRow(DT);
                    row["Type"] = node.SelectSingleNode("Type")?.InnerText ?? string.Empty;
                    if (DateTime.TryParse(node.SelectSingleNode("LastUpdated")?.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime updated))
                    {
                        row["LastUpdated"] = updated;
                        row["LastUpdatedFormatted"] = updated.ToShortDateString();
                    }
                    row["Title"] = doc.FullTitle;
                    row["CDSDoc"] = doc;
                    row["CompareResultType"] = (int)CompareResultType.OnlyInBase;
                    DT.Rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            if (Solutions.Items != null) Solutions.AttachAdvisories(docs.ToArray());
            return true;
        }

        /// <summary>The rows of DT's view (its filter and sort applied) as list items.</summary>
        public void GetDataFromCurrentDT(List<AdvisoryData> data)
        {
            foreach (DataRowView row in DT.DefaultView)
            {
                data.Add(new AdvisoryData { type = row["Type"].ToString(), title = row["Title"].ToString(), lastUpdated = row["LastUpdatedFormatted"].ToString(), doc = row["CDSDoc"] as CDSPlusDoc });
            }
        }
    }
}
