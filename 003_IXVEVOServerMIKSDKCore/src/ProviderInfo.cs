namespace IXVEVO.Server.MIK.SDKCore
{
    #region ProviderInfo
    /// <summary>
    /// Wrapper class to hold the ProviderInfo to distribute to the plugins.
    /// </summary>
    public class ProviderInfo
    {
        /// <summary>
        /// Fields are public and mutable, so plugins can change them after construction.
        /// </summary>
        public string sProviderNamespace; 
        public string sProviderClassName;
        public string sProviderMethodName;

        /// <summary>
        /// The arguments are stored as given, with no null or format checks.
        /// </summary>
        public ProviderInfo(string sProviderNamespace, string sProviderClassName, string sProviderMethodName)
        {
            this.sProviderNamespace = sProviderNamespace;
            this.sProviderClassName = sProviderClassName;
            this.sProviderMethodName = sProviderMethodName;
        }
    }
    #endregion ProviderInfo
}
