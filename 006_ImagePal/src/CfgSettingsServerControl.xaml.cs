/*
 * Code-behind for a server settings panel that fills the password box with a fixed string only
 * when a download password is saved.
 */
using System.Windows.Controls;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for CfgSettingsServerControl.xaml
    /// </summary>
    public partial class CfgSettingsServerControl : UserControl
    {
        public CfgSettingsServerControl()
        {
            InitializeComponent();
            if (!string.IsNullOrEmpty(ImagePal.Properties.Settings.Default.DownloadPass))
                pb.Password = "HPIA";
        }
    }
}
