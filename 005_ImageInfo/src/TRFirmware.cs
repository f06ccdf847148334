/*
 * Loads the reference's Firmware section and, in Name order, pairs each entry with the first
 * target USB or UEFI device whose hardware id starts with the entry's HardwareId. AddRow writes
 * one row per pair, takes the reference's solutions and compares revisions through
 * TRSrv.CompareVersion. An older target revision marks the row OutOfDate, adds a recommendation
 * and raises OverallResult. Compare needs the device comparison to have filled its TRDevices
 * first, and GetSummary reads the DT that Compare left behind.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Media;
using System.Text;
using HPIAResources;

namespace ImageInfo
{
    /// <summary>
    /// The firmware of the target's devices against the reference's list (/ImagePal/Firmware/
    /// Firmware: Name, HardwareId, Version and its Solutions). The target's firmware versions are
    /// the revisions of the USB and UEFI devices the device comparison found, so Compare takes
    /// that TRDevices as its param. A reference entry whose device the target lacks is left out.
    /// </summary>
    public class TRFirmware : TRBase
    {
        private const string XPATH = "/ImagePal/Firmware";
        public const string COL_NAME = "Name";
        public const string COL_HARDWAREID = "HardwareId";
        public const string COL_VERSION = "Version";
        public const string COL_VERSION_TARGET = "VersionTarget";
        public const string COL_VERSION_BASE = "VersionBase";

        public TRFirmware() : base(null)
        {
        }

        public override bool Compare(StreamReader xmlTarget, StreamReader xmlReference, out string error, out bool errorInTarget,
                                     object param = null, CompareCallbacks callbacks = null)
        {
            Logger.Default.WriteLine("Analyzing Firmware information");
            error = string.Empty;
            // Only the reference is read from XML here, so no failure can be blamed on the target.
            errorInTarget = false;
            DataSet dsReference;
            try
            {
                dsReference = XmlHelper.LoadConfig(xmlReference, XPATH);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }

            DataView dvReference = null;
            if (dsReference != null && dsReference.Tables.Count > 0 && dsReference.Tables[0].Columns.Contains(COL_HARDWAREID)
                && dsReference.Tables[0].Columns.Contains(COL_VERSION))
            {
                // Sorting by Name sets the order in which rows are added to DT.
                dvReference = new DataView(dsReference.Tables[0], string.Empty, COL_NAME + " ASC", DataViewRowState.CurrentRows);
            }
            // The target side is null because the target's firmware comes from the TRDevices
            // param, not from XML.
            NotifyGetDataView(callbacks, null, dvReference);

            // With MergeDT set and an existing DT, rows are appended and the earlier OverallResult
            // is kept; otherwise both start over.
            if (DT == null || !MergeDT)
            {
                OverallResult = CompareResultOverallType.Good;
                DT = CreateResultsTable(new[]
                {
                    new DataColumn(COL_NAME), new DataColumn(COL_HARDWAREID), new DataColumn(COL_VERSION),
                    new DataColumn(COL_VERSION_TARGET), new DataColumn(COL_VERSION_BASE)
                });
            }

            var devices = param as TRDevices;
            // The table already exists at this point, so a call without a usable reference or
            // TRDevices still returns true with an empty or merged DT.
            if (dvReference == null || devices == null) return true;

            var targetDevices = new System.Collections.Generic.List<TRDevices.FirmwareDevice>();
            // USB devices go in before UEFI devices, so when both match an entry, Find picks the
            // USB one.
            if (devices.UsbDevices != null) targetDevices.AddRange(devices.UsbDevices);
            if (devices.UefiDevices != null) targetDevices.AddRange(devices.UefiDevices);

            for (int i = 0; i < dvReference.Count; i++)
            {
                string hardwareId = dvReference[i][COL_HARDWAREID].ToString();
                if (string.IsNullOrEmpty(hardwareId)) continue;
                // This is a prefix match that ignores case: a reference id "ABC\1" matches a
                // target id "abc\1&REV_2".
                var device = targetDevices.Find(d => d.HardwareId != null && d.HardwareId.StartsWith(hardwareId, StringComparison.OrdinalIgnoreCase));
                // The predicate accepts only devices that have a hardware id, so a null HardwareId
                // here means that nothing matched.
                if (device.HardwareId == null) continue;
                AddRow(dvReference[i], device);
            }
            return true;
        }

        /// <summary>
        /// One row per reference entry whose device the target has: out of date (with the
        /// reference's solutions) when the device's revision is older than the entry's version.
        /// </summary>
        private void AddRow(DataRowView reference, TRDevices.FirmwareDevice device)
        {
            DataRow row = NewRow(DT);
            // A device without a revision is compared as an empty version.
            string versionTarget = device.RevisionId ?? string.Empty;
            string versionBase = reference[COL_VERSION].ToString();
            // The reference's Name is used when that column exists; otherwise the device's
            // friendly name is shown.
            row[COL_NAME] = reference.Row.Table.Columns.Contains(COL_NAME) ? reference[COL_NAME].ToString() : device.FriendlyName;
            row[COL_HARDWAREID] = device.HardwareId;
            row[COL_VERSION_TARGET] = versionTarget;
            row[COL_VERSION_BASE] = versionBase;

            bool critical;
            // Besides filling the row's solutions, this reports whether they are critical, which
            // sets the severity of the recommendation and of the overall result below.
            Solutions.SetSolutions(row, reference, out critical);

            int cmp = TRSrv.CompareVersion(versionTarget, versionBase);
            // Equal versions are shown once; otherwise the cell reads target then reference, for
            // example "1.0 / 1.2".
            row[COL_VERSION] = cmp == 0 ? versionTarget : CompareResult.JoinTargetAndReference(versionTarget, versionBase);
            // Only an older target counts as out of date; a newer one is shown as BothSame and
            // installed.
            if (cmp < 0)
            {
                row["CompareResultType"] = (int)CompareResultType.OutOfDate;
                RecommendationRowMethods.RecommendationOutOfDate(row, critical);
                OverallResult = CompareOverallResultTypeMethods.Update(OverallResult, critical);
            }
            else
            {
                row["CompareResultType"] = (int)CompareResultType.BothSame;
                row["RecommendationComments"] = Strings.INSTALLED;
            }
            DT.Rows.Add(row);
        }

        public struct SummaryDisplay
        {
            public string OutOfDateLabel { get; set; }
            public string OutOfDateCount { get; set; }
            public Brush OutOfDateFontColor { get; set; }
        }

        /// <summary>
        /// The number of the target's firmware older than the reference's, also written as the
        /// report's row.
        /// </summary>
        public SummaryDisplay GetSummary(WorkFlow workFlow)
        {
            // A summary taken before any comparison (null DT) counts zero.
            int outOfDate = DT == null ? 0 : DT.Select("CompareResultType = " + (int)CompareResultType.OutOfDate).Length;
            var summary = new SummaryDisplay
            {
                OutOfDateLabel = Strings.OUT_OF_DATE,
                OutOfDateCount = outOfDate.ToString(),
                OutOfDateFontColor = outOfDate > 0 ? FairStatusColor : OkColor
            };
            // Each call replaces the builder, so ResultsHtml holds only the row of the latest
            // summary.
            ResultsHtml = new StringBuilder();
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, summary.OutOfDateLabel, ReportHTML.ItemColor(summary.OutOfDateFontColor), summary.OutOfDateCount);
            return summary;
        }
    }
}
