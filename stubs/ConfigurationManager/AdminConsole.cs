// Stand-in for the systems-management server's admin console: the base of the custom dialogs the
// console opens for a plug-in, not the real product. The console sets the dialog's connection to
// the site and the custom data of the console action before it shows the dialog.
using System.Windows.Forms;
using Microsoft.ConfigurationManagement.ManagementProvider;

namespace Microsoft.ConfigurationManagement.AdminConsole
{
    public class SmsCustomDialog : Form
    {
        public ConnectionManagerBase ConnectionManager { get; set; }

        /// <summary>The custom data of the console action, for example "BIOS Password,Create".</summary>
        public string CustomFormData { get; set; }
    }
}
