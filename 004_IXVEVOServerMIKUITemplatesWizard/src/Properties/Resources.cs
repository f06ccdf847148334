/*
 * Fixed English texts for the wizard's messages and titles, plus the Summary image read from the
 * assembly's embedded resources.
 */
using System.Drawing;

namespace IXVEVO.Server.MIK.UI.Templates.WizardTemplate.Properties
{
    /// <summary>
    /// The wizard's strings, and its images embedded from src/Resources (blank placeholders).
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Each text is returned exactly as written; no culture lookup is done.
        /// </summary>
        internal static string Error { get { return "Error"; } }
        internal static string PolicyNotImplementedMessage { get { return "This policy is not available in the wizard."; } }
        /// <summary>{0}: the policy's name, {1}: the baseline's name.</summary>
        internal static string PolicyDoesNotExistFormatMessage { get { return "There is no {0} policy in the baseline \"{1}\"."; } }
        /// <summary>{0}: the baseline's name.</summary>
        internal static string BiosPasswordNeeded_FormatMessage { get { return "The baseline \"{0}\" has no BIOS password policy. Create one first: this policy needs the BIOS password."; } }
        internal static string SavingPolicy { get { return "Saving the policy..."; } }
        internal static string UpdatingPolicy { get { return "Updating the policy..."; } }
        internal static string UnableToSavePolicy { get { return "Unable to save the policy."; } }
        internal static string FailedPolicies { get { return "These policies were not saved:"; } }
        internal static string UnsavedData { get { return "Unsaved changes"; } }
        internal static string UnsavedDataAlert { get { return "The policy has changes that are not saved. Close the wizard without saving them?"; } }

        internal static Bitmap Summary
        {
            // The resource name is the class's namespace plus ".Summary.png". Renaming the
            // namespace or the file breaks the lookup: GetManifestResourceStream then returns null
            // and building the Bitmap fails. Each get creates a new Bitmap, which the caller must
            // dispose.
            get { return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream(typeof(Resources).Namespace + ".Summary.png")); }
        }
    }
}
