/*
 * Loads the Certificates section of both configurations and lists each target certificate whose
 * Name the reference also has, with both thumbprints and a BothSame or BothDiff result. AllGood
 * and IsBadCertificate read only that result column. Certificates the reference does not know
 * never reach DT, so they can never count as bad.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;

namespace ImageInfo
{
    /// <summary>
    /// The target's platform certificates (/ImagePal/Certificates/Certificate: Name, Thumbprint)
    /// against the ones the reference knows for the platform. Only certificates the reference
    /// knows are listed; one whose thumbprint differs from the reference's is bad.
    /// </summary>
    public class TRCertificates : TRBase
    {
        private const string XPATH = "/ImagePal/Certificates";
        public const string COL_NAME = "Name";
        public const string COL_THUMBPRINT = "Thumbprint";
        public const string COL_THUMBPRINT_BASE = "ThumbprintBase";

        public TRCertificates() : base(null)
        {
            DT = CreateTable();
        }

        /// <summary>
        /// True when no listed certificate is bad.
        /// </summary>
        public bool AllGood => DT.Rows.Cast<DataRow>().All(r => (int)r["CompareResultType"] == (int)CompareResultType.BothSame);

        public bool IsBadCertificate(DataRowView row)
        {
            return (int)row["CompareResultType"] != (int)CompareResultType.BothSame;
        }

        public override bool Compare(StreamReader xmlTarget, StreamReader xmlReference, out string error, out bool errorInTarget,
                                     object param = null, CompareCallbacks callbacks = null)
        {
            error = string.Empty;
            // Starts true and is cleared only once the target has loaded, so the out flag blames
            // the target unless it was the reference load that threw.
            errorInTarget = true;
            DataSet dsTarget, dsReference;
            try
            {
                dsTarget = XmlHelper.LoadConfig(xmlTarget, XPATH);
                errorInTarget = false;
                dsReference = XmlHelper.LoadConfig(xmlReference, XPATH);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }

            // DT is rebuilt on every call, so MergeDT has no effect in this area.
            DT = CreateTable();
            DataTable target = Table(dsTarget), reference = Table(dsReference);
            NotifyGetDataView(callbacks, target?.DefaultView, reference?.DefaultView);
            // A missing section, or one without Name or Thumbprint columns, leaves DT empty and
            // still returns true; the callbacks hear of the views first, with null for such a
            // side.
            if (target == null || reference == null) return true;

            foreach (DataRow cert in target.Rows)
            {
                // The name is escaped before it goes into the filter expression, so a quote in a
                // certificate name does not break Select; when several reference rows match, only
                // the first is used.
                DataRow[] known = reference.Select(COL_NAME + " = '" + TRSrv.EscSqlValue(cert[COL_NAME].ToString()) + "'");
                if (known.Length == 0) continue;

                DataRow row = NewRow(DT);
                row[COL_NAME] = cert[COL_NAME];
                row[COL_THUMBPRINT] = cert[COL_THUMBPRINT];
                row[COL_THUMBPRINT_BASE] = known[0][COL_THUMBPRINT];
                // Case is ignored, so "AB12" against "ab12" gives BothSame.
                bool same = string.Equals(cert[COL_THUMBPRINT].ToString(), known[0][COL_THUMBPRINT].ToString(), StringComparison.OrdinalIgnoreCase);
                row["CompareResultType"] = (int)(same ? CompareResultType.BothSame : CompareResultType.BothDiff);
                DT.Rows.Add(row);
            }
            return true;
        }

        private static DataTable Table(DataSet ds)
        {
            return ds != null && ds.Tables.Count > 0 && ds.Tables[0].Columns.Contains(COL_NAME) && ds.Tables[0].Columns.Contains(COL_THUMBPRINT)
                ? ds.Tables[0] : null;
        }

        private DataTable CreateTable()
        {
            // Neither recommendation nor solutions columns are added, so DT holds Name,
            // Thumbprint, ThumbprintBase and CompareResultType only.
            return CreateResultsTable(new[] { new DataColumn(COL_NAME), new DataColumn(COL_THUMBPRINT), new DataColumn(COL_THUMBPRINT_BASE) }, false, false);
        }
    }
}
