namespace IXVEVO.Server.MIK.SDKCore
{
    #region PluginComplianceData
    /// <summary>
    /// Wrapper class to hold the details of the settings compliance (name / value / discovery / remediation)
    /// This is to pass the data from plugin to MIK, before creating the settings compliance in SCCM.
    /// </summary>
    public class PluginComplianceData
    {
        /// <summary>
        /// Name of the instance being checked for.
        /// </summary>
        public string propertyName;

        /// <summary>
        /// Expected property value of the above named setting.
        /// </summary>
        public object propertyValue;

        /// <summary>
        /// Discovering Script content for given setting
        /// </summary>
        public string discoveryContent;

        /// <summary>
        /// Remediating Script content for given setting
        /// </summary>
        public string remediationContent;

        /// <summary>
        /// The values are stored as given. Null script content is not rejected here and only
        /// surfaces once the compliance setting is created.
        /// </summary>
        public PluginComplianceData(string propertyName, object propertyValue, string discoveryContent, string remediationContent)
        {
            this.propertyName = propertyName;
            this.propertyValue = propertyValue;
            this.discoveryContent = discoveryContent;
            this.remediationContent = remediationContent;
        }
    }
    #endregion PluginComplianceData
}
