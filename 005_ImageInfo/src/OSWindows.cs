using System;

namespace ImageInfo
{
    /// <summary>
    /// Base of the Windows versions; the values a configuration gives for the OS.
    /// </summary>
    public class OSWindows
    {
        public const string ARCHITECTURE_32 = "32-bit";
        public const string ARCHITECTURE_64 = "64-bit";
        public const string BRANCH_EMBEDDED = "Embedded";

        /// <summary>
        /// BRANCH_EMBEDDED for an embedded or IoT edition, otherwise empty.
        /// </summary>
        public static string BranchFromDescription(string osDescription)
        {
            if (!string.IsNullOrEmpty(osDescription) &&
                (osDescription.IndexOf("Embedded", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 osDescription.IndexOf("IoT", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return BRANCH_EMBEDDED;
            }
            return string.Empty;
        }
    }
}
