/*
 * Reports whether the current process runs as an administrator by testing its Windows identity
 * against the built-in Administrators role, disposing the identity afterwards.
 */
using System.Security.Principal;

namespace ImageInfo
{
    public static class UACHelper
    {
        /// <summary>Whether the app runs with administrator rights.</summary>
        public static bool IsProcessElevated
        {
            get
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }
    }
}
