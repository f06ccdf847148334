/*
 * Raises the site's compliance settings agent script timeout to a floor, reading and writing it
 * through MIKSCCM's site control file helpers.
 */
using System;
using IXVEVO.Server.MIK.Logger;
using Microsoft.ConfigurationManagement.ManagementProvider;

namespace IXVEVO.Server.MIK.SDKCore
{
    public partial class MIKCore
    {
        /// <summary>
        /// The field starts null, and the catch below calls it, so it must be set before
        /// AdjustScriptExecutionTimeout runs.
        /// </summary>
        private static ILogger log = null;
        private static bool isLogInitialized = false;

        /// <summary>
        /// Raises the compliance settings agent's script execution timeout (seconds) in the site
        /// control file to at least iTimeout; a higher value is kept. Failures are only logged.
        /// </summary>
        private static void AdjustScriptExecutionTimeout(ConnectionManagerBase connection, MIKSCCM mikSCCM, int iTimeout)
        {
            try
            {
                // The site code goes through EscapeWqlString before it is placed inside the
                // quotes.
                string query = String.Format("SELECT * FROM SMS_SCI_ClientComp WHERE ClientComponentName = 'Configuration Management Agent' AND SiteCode = '{0}'",
                    EscapeWqlString(mikSCCM.GetSiteServerCode()));
                foreach (IResultObject component in connection.QueryProcessor.ExecuteQuery(query))
                {
                    int value = 0;
                    string value1 = "", value2 = "";
                    mikSCCM.GetScfEmbeddedProperty(component, "ScriptExecutionTimeout", ref value, ref value1, ref value2);
                    // With a current value of 60 and an iTimeout of 120, 120 is written; a current
                    // value of 600 is left as it is. value1 and value2 are written back as they
                    // were read.
                    if (value < iTimeout)
                    {
                        mikSCCM.WriteScfEmbeddedProperty(component, "ScriptExecutionTimeout", iTimeout, value1, value2);
                    }
                }
            }
            catch (Exception e)
            {
                // The error is only logged, so a failed adjustment never reaches the caller.
                log.Error("Unable to adjust the script execution timeout", e);
            }
        }
    }
}
