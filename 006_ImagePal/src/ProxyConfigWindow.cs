/*
 * Lets the user edit the proxy address, port, user name, password and domain, and writes them back
 * to the application settings and to a config file. The constructor copies the stored settings
 * into the boxes, the change handlers set two flags, and Save copies the boxes back only if
 * something was edited, encrypting a newly typed password. UserSettings.Save then writes the
 * settings block as XML beside the executing assembly. It returns an error message instead of
 * throwing, and Save shows that message in a popup before the window closes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using HPIAResources;
using ImageInfo;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for ProxyConfigWindow.xaml
    /// </summary>
    public partial class ProxyConfigWindow : Window
    {
        /// <summary>
        /// Set by OnPasswordChanged. Save rewrites the stored password only when this is true, so
        /// an untouched box never overwrites the stored password with the PASSWD text.
        /// </summary>
        private bool _PasswordChanged = false;
        /// <summary>
        /// Set by any edit. When it is false, Save writes nothing and just closes.
        /// </summary>
        private bool _Changed = false;

        public ProxyConfigWindow()
        {
            InitializeComponent();

            // load stored settings
            tbAddress.Text = Properties.Settings.Default.ProxyURL;
            tbPort.Text = Properties.Settings.Default.ProxyPort.ToString();
            tbUsername.Text = Properties.Settings.Default.ProxyUser;

            // The stored password is never put in the box. If one exists, the box gets the PASSWD
            // constant; otherwise the box is left empty.
            if(String.IsNullOrEmpty(Properties.Settings.Default.ProxyPassword))
            {
                tbPassword.Password = String.Empty;
            }
            else
            {
                tbPassword.Password = PASSWD;
            }
            tbDomain.Text = Properties.Settings.Default.ProxyDomain;
            // Both flags are cleared after the boxes are filled, so that if change handlers fired
            // during loading, Save still treats the form as unedited.
            _PasswordChanged = false;
            _Changed = false;

            tbAddress.Focus();
        }

        /// <summary>
        /// Despite the name, this returns true when the string holds any character outside 0-9. For
        /// example, "80" gives false and "8a" gives true.
        /// </summary>
        private static bool IsTextNumeric(string str)
        {
            Regex reg = new Regex("[^0-9]");
            return reg.IsMatch(str);
        }

        /// <summary>
        /// Marking the input as handled when it contains a non-digit keeps that text out of the
        /// box.
        /// </summary>
        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            e.Handled = IsTextNumeric(e.Text);
        }

        /// <summary>
        /// A password edit also counts as a general change, so that Save does any work at all.
        /// </summary>
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            _PasswordChanged = true;
            OnAnyChanged(sender, e);
        }

        private void OnAnyChanged(object sender, RoutedEventArgs e)
        {
            _Changed = true;
        }

        private const string PASSWD = "HPIA";

        private void Save(object sender, RoutedEventArgs e)
        {
            if(_Changed)
            {
                Properties.Settings.Default.ProxyURL = tbAddress.Text;
                uint port = 0;
                // A port that is empty, non-numeric, negative or above 4294967295 fails to parse
                // and is stored as 0. "8080" is stored as 8080.
                if(UInt32.TryParse(tbPort.Text, out port))
                {
                    Properties.Settings.Default.ProxyPort = port;
                }
                else
                {
                    Properties.Settings.Default.ProxyPort = 0;
                }
                Properties.Settings.Default.ProxyUser = tbUsername.Text;
                Properties.Settings.Default.ProxyDomain = tbDomain.Text;
                // If the edited box is empty, the stored password is cleared. Otherwise the secure
                // password is passed to ProtectedString.Encrypt and the result is stored.
                if(_PasswordChanged)
                {
                    if(String.IsNullOrEmpty(tbPassword.Password))
                    {
                        Properties.Settings.Default.ProxyPassword = String.Empty;
                    }
                    else
                    {
                        Properties.Settings.Default.ProxyPassword = ProtectedString.Encrypt(tbPassword.SecurePassword);
                    }
                }
                // UserSettings.Save returns null on success or the exception message on failure.
                // The window closes after the popup either way.
                string err = UserSettings.Save(Properties.Settings.Default);
                if(!String.IsNullOrEmpty(err))
                {
                    PopupMsg.Show(String.Format(Strings.ERR_PROXY_CONFIG_SAVE_FMT, err), Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        /// <summary>
        /// Gives the five b* elements the width of the widest one, so widths of 60, 80 and 50 all
        /// become 80. ActualWidth is only measured once layout has run, so this is done at load
        /// rather than in the constructor.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            double wMax = bAddress.ActualWidth;
            if (bPort.ActualWidth > wMax)
                wMax = bPort.ActualWidth;
            if (bUsername.ActualWidth > wMax)
                wMax = bUsername.ActualWidth;
            if (bPassword.ActualWidth > wMax)
                wMax = bPassword.ActualWidth;
            if (bDomain.ActualWidth > wMax)
                wMax = bDomain.ActualWidth;

            bAddress.Width = wMax;
            bPort.Width = wMax;
            bUsername.Width = wMax;
            bPassword.Width = wMax;
            bDomain.Width = wMax;
        }
    }

    class UserSettings
    {
        const string FILENAME = "HPImageAssistant.dll.config";

        internal static string Save(ImagePal.Properties.Settings s)
        {
            try
            {
                // The file sits in the folder of the executing assembly and is overwritten on each
                // save. Failures, such as a folder that cannot be written, end in the catch.
                string settingsPath = Path.Combine(Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName, FILENAME);

                using (XmlTextWriter writer = new XmlTextWriter(settingsPath, Encoding.UTF8))
                {
                    writer.Formatting = Formatting.Indented;
                    writer.WriteStartDocument();
                    writer.WriteStartElement("configuration");
                    UserSettings.WriteConfigSections(writer);
                    writer.WriteStartElement("userSettings");
                    writer.WriteStartElement("ImagePal.Properties.Settings");
                    UserSettings.WriteValue(writer, "ProxyURL", s.ProxyURL);
                    UserSettings.WriteValue(writer, "ProxyPort", s.ProxyPort.ToString());
                    UserSettings.WriteValue(writer, "ProxyUser", s.ProxyUser);
                    UserSettings.WriteValue(writer, "ProxyPassword", s.ProxyPassword);
                    UserSettings.WriteValue(writer, "ProxyDomain", s.ProxyDomain);
                    // DownloadFolder is left out when it is empty, while the proxy values are
                    // always written, even when they are empty.
                    if (!String.IsNullOrEmpty(s.DownloadFolder))
                    {
                        UserSettings.WriteValue(writer, "DownloadFolder", s.DownloadFolder);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including the path lookup, is reported as a message rather than
                // thrown, so the caller decides how to show it.
                return e.Message;
            }
            return null;
        }

        /// <summary>
        /// Declares the userSettings section group and its ImagePal.Properties.Settings section, so
        /// that the configuration system can read the block written after it. The three end calls
        /// close section, sectionGroup and configSections, in that order.
        /// </summary>
        private static void WriteConfigSections(XmlTextWriter x)
        {
            x.WriteStartElement("configSections");
            x.WriteStartElement("sectionGroup");
            x.WriteAttributeString("name", "userSettings");
            x.WriteAttributeString("type", "System.Configuration.UserSettingsGroup, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            x.WriteStartElement("section");
            x.WriteAttributeString("name", "ImagePal.Properties.Settings");
            x.WriteAttributeString("type", "System.Configuration.ClientSettingsSection, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            x.WriteAttributeString("allowExeDefinition", "MachineToLocalUser");
            x.WriteAttributeString("requirePermission", "false");
            x.WriteEndElement();
            x.WriteEndElement();
            x.WriteEndElement();
        }

        /// <summary>
        /// Emits one setting as a setting element with name and serializeAs attributes, wrapping a
        /// value element that holds the text. Every caller uses the default "String".
        /// </summary>
        private static void WriteValue(XmlTextWriter x, string name, string value, string serializedAs = "String")
        {
            x.WriteStartElement("setting");
            x.WriteAttributeString("name", name);
            x.WriteAttributeString("serializeAs", serializedAs);
            x.WriteStartElement("value");
            x.WriteValue(value);
            x.WriteEndElement();
            x.WriteEndElement();
        }
    }
}
