/*
 * Code-behind for a proxy settings panel: when a proxy password is saved, the password box is
 * filled with a fixed string so it shows masked characters, and text input containing any
 * non-digit is rejected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for CfgSettingsProxyControl.xaml
    /// </summary>
    public partial class CfgSettingsProxyControl : UserControl
    {
        public CfgSettingsProxyControl()
        {
            InitializeComponent();
            // The stored password is never loaded into the box; only its presence is shown.
            if (!String.IsNullOrEmpty(ImagePal.Properties.Settings.Default.ProxyPassword))
                pb.Password = "HPIA";
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // The pattern matches any single non-digit, so "5" is accepted while "a" or "5a" is
            // blocked by setting Handled.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9]");
            e.Handled = regex.IsMatch(e.Text);
        }

    }
}
