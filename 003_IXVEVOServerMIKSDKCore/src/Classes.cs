/*
 * Holds settings as plain auto-properties with no logic: one root object points to four groups,
 * and every value, including the category and type flags, is stored as a string rather than a bool
 * or enum.
 */
namespace IXVEVO.Server.MIK.SDKCore
{
    // Classes for the automated driver management settings.
    public class AutomatedDriverManagementSetting
    {
        /// <summary>
        /// All four group references start null, so code reading a nested value must check the
        /// group object first.
        /// </summary>
        public Categories Categories { get; set; }
        public SoftpaqType SoftpaqType { get; set; }
        public Actions Action { get; set; }
        public Compliance Compliance { get; set; }
    }

    public class Categories
    {
        public string BIOS { get; set; }
        public string Driver { get; set; }
        public string Firmware { get; set; }
        public string Software { get; set; }
    }

    public class SoftpaqType
    {
        public string Routine { get; set; }
        public string Recommend { get; set; }
        public string Critical { get; set; }
    }

    public class Actions
    {
        public string UpdatesOnlyInstalled { get; set; }
        public string UpdateExistingMachine { get; set; }
    }

    public class Compliance
    {
        public string Measure { get; set; }
    }
}
