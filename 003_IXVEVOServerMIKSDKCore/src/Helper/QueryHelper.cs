/*
 * Deletes a task sequence package by its ID through the site connection, and returns false instead
 * of throwing when the provider fails.
 */
using System;
using Microsoft.ConfigurationManagement.ManagementProvider;

namespace IXVEVO.Server.MIK.SDKCore.Helper
{
    public static class QueryHelper
    {
        /// <summary>Deletes the task sequence package; false when it cannot be found or deleted.</summary>
        public static bool DeleteSingleTaskSequence(MIKSCCM mikSCCM, string packageID)
        {
            try
            {
                // Backslashes are doubled before quotes are escaped, so the backslash added before
                // a quote is not doubled again: "AB'1" becomes "AB\'1".
                IResultObject package = mikSCCM.GetConnectionObject().GetInstance(
                    String.Format("SMS_TaskSequencePackage.PackageID='{0}'", packageID.Replace("\\", "\\\\").Replace("'", "\\'")));
                package.Delete();
                return true;
            }
            catch (SmsException)
            {
                return false;
            }
        }
    }
}
