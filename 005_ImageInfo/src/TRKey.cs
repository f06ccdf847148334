using System;
using System.Data;
using System.IO;
using System.Linq;

namespace ImageInfo
{
    /// <summary>
    /// What identifies a configuration: the platform and the OS it was taken from, as its System
    /// section (/ImagePal/SystemInfo/System) gives them.
    /// </summary>
    public class TRKey
    {
        public const string XPATH = "/ImagePal/SystemInfo/System";

        public string SystemID { get; }
        public string SystemFamily { get; }
        public string OSVersion { get; }
        public string OSArchitecture { get; }
        public string OSDescription { get; }
        public string ServicePack { get; }
        public string ReleaseId { get; set; }
        public string OSBranch { get; }

        /// <summary>
        /// The key read last by Get.
        /// </summary>
        public static TRKey Current { get; private set; }

        public bool IsValid => !string.IsNullOrEmpty(SystemID) && !string.IsNullOrEmpty(OSVersion);

        public TRKey(string systemId, string systemFamily, string osVersion, string osArchitecture, string osDescription,
                     string servicePack, string releaseId, string osBranch)
        {
            SystemID = systemId ?? string.Empty;
            SystemFamily = systemFamily ?? string.Empty;
            OSVersion = osVersion ?? string.Empty;
            OSArchitecture = osArchitecture ?? string.Empty;
            OSDescription = osDescription ?? string.Empty;
            ServicePack = servicePack ?? string.Empty;
            ReleaseId = releaseId ?? string.Empty;
            OSBranch = osBranch ?? string.Empty;
        }

        /// <summary>
        /// Reads the key of a configuration. A Windows 10 configuration without a release id gets
        /// the one its build stands for. False, with a null key, when the configuration cannot be
        /// read or has no System section; false too when the key lacks the system id or OS version.
        /// The key is the same whatever job (workFlow) reads it.
        /// </summary>
        public static bool Get(StreamReader xml, out TRKey key, WorkFlow workFlow)
        {
            key = null;
            DataSet ds;
            try
            {
                ds = XmlHelper.LoadConfig(xml, XPATH);
            }
            catch (Exception ex)
            {
                Logger.Default.HandledException(ex);
                return false;
            }
            if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                return false;
            }

            DataRow row = ds.Tables[0].Rows[0];
            Func<string, string> col = name => row.Table.Columns.Contains(name) ? row[name].ToString().Trim() : string.Empty;
            string releaseId = col("ReleaseId");
            if (string.IsNullOrEmpty(releaseId))
            {
                releaseId = OSWin10.ToVersionRelease(col("OSVersion"));
            }

            key = new TRKey(col("SystemID"), col("SystemFamily"), col("OSVersion"), col("OSArchitecture"), col("OSDescription"),
                            col("ServicePack"), releaseId, OSWindows.BranchFromDescription(col("OSDescription")));
            Current = key;
            return key.IsValid;
        }

        public override string ToString()
        {
            return string.Join(" ", new[] { SystemID, OSDescription, ReleaseId, OSArchitecture }.Where(s => s.Length > 0));
        }
    }
}
