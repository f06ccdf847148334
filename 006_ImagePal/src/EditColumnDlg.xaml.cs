/*
 * Single-instance dialog for choosing softpaq list columns and a grouping on the download-softpaqs
 * view model. GetInstance snapshots the ManageUpdate settings and arms a reset flag. OK saves the
 * configuration and disarms the flag; closing by any other route restores the columns from the
 * snapshot. The list and radio selections turn displayed header names into the property names the
 * view model groups by.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ImageInfo;
using ImagePal.ViewModel;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for EditColumnDlg.xaml
    /// </summary>
    public partial class EditColumnDlg : Window
    {
        /// <summary>
        /// Shared across calls: the open dialog, whether closing should undo column changes, and
        /// the settings captured when the dialog was last requested.
        /// </summary>
        private static EditColumnDlg instance = null;
        private static bool _needToResetColumns = true;
        private static ManageUpdateSettings _updateSettings;

        /// <summary>
        /// Private, so instances come only from GetInstance.
        /// </summary>
        private EditColumnDlg()
        {
            InitializeComponent();
            ViewModelLocator locator = new ViewModelLocator();
            DataContext = locator.WfDownloadSoftpaqsViewModel;

            Closed += new EventHandler(EditColumnDlg_Closed);
        }

        void EditColumnDlg_Closed(object sender, EventArgs e)
        {
            // Clearing the instance lets the next GetInstance build a fresh window, since a closed
            // WPF window cannot be shown again.
            instance = null;
            // This runs for Cancel and for the title-bar close button. After OK the flag is false
            // and the saved columns stay.
            if (_needToResetColumns)
            {
                ViewModelLocator locator = new ViewModelLocator();
                locator.WfDownloadSoftpaqsViewModel.SetColumnsFromSettings(_updateSettings);
            }
        }

        public static EditColumnDlg GetInstance()
        {
            // Each request takes a new snapshot, so a later cancel restores the settings as they
            // were at this call.
            _needToResetColumns = true;
            _updateSettings = Properties.Settings.Default.ManageUpdate.Clone();

            if (instance == null)
            {
                instance = new EditColumnDlg();
            }
            else
            {
                Window w = Application.Current.MainWindow;
                if (w != null)
                {
                    // An existing dialog is moved in from the main window's top-left corner by a
                    // quarter of its size. For example, a main window at Left 100 with Width 800
                    // puts the dialog at Left 300.
                    instance.Left = w.Left + (w.Width / 4);
                    instance.Top = w.Top + (w.Height / 4);
                }
            }
            return instance;
        }

        void OnOK(object sender, RoutedEventArgs e)
        {
            // The flag must be cleared before Close, because the Closed handler reads it.
            CfgSettings.Default.Save();
            _needToResetColumns = false;
            this.Close();
        }

        void OnCancel(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ViewModelLocator locator = new ViewModelLocator();
            if (e != null)
            {
                if (e.AddedItems.Count > 0)
                {
                    string selectedName = e.AddedItems[0] as string;
                    // "None" clears grouping and the release type header maps to the ReleaseType
                    // property. Any other name is used as the group name unchanged.
                    if (selectedName.Equals("None")) locator.WfDownloadSoftpaqsViewModel.SoftpaqGroupName = string.Empty;
                    else if (selectedName.Equals(HPIAResources.Strings.LIST_HDR_RELEASE_TYPE))
                    {
                        locator.WfDownloadSoftpaqsViewModel.SoftpaqGroupName = "ReleaseType";
                    }
                    else
                    {
                        locator.WfDownloadSoftpaqsViewModel.SoftpaqGroupName = selectedName;
                    }
                    
                }
            }
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            ViewModelLocator locator = new ViewModelLocator();
            if (e != null)
            {
                if (e.Source != null)
                {
                    RadioButton button = e.Source as RadioButton;
                    string selectedName = button.Content as string;

                    // This handler also maps the vendor, system ID, OS version and supported
                    // platforms headers to their property names. An empty or missing label clears
                    // grouping.
                    if (string.IsNullOrEmpty(selectedName) || selectedName.Equals("None"))
                    {
                        locator.WfDownloadSoftpaqsViewModel.SoftpaqGroupName = string.Empty;
                    }
                    else
                    {
                        if (selectedName.Equals(HPIAResources.Strings.LIST_HDR_RELEASE_TYPE))
                        {
                            locator.WfDownloadSoftpaqsViewModel.SoftpaqGroupName = "ReleaseType";
                        }
                        else if (selectedName.Equals(HPIAResources.Strings.LIST_HDR_VENDOR))
                        {
                            locator.WfDownloadSoftpaqsViewModel.SoftpaqGroupName = "Vendor";
                        }
                        else if (selectedName.Equals(HPIAResources.Strings.SYSTEM_ID))
                        {
                            locator.WfDownloadSoftpaqsViewModel.SoftpaqGroupName = "SupportedSystemIds";
                        }
                        else if (selectedName.Equals(HPIAResources.Strings.OS_VERSION))
                        {
                            locator.WfDownloadSoftpaqsViewModel.SoftpaqGroupName = "SupportedOSString";
                        }
                        else if (selectedName.Equals(HPIAResources.Strings.SUPPORTED_PLATFORMS))
                        {
                            locator.WfDownloadSoftpaqsViewModel.SoftpaqGroupName = "SupportedProducts";
                        }
                        else
                        {
                            locator.WfDownloadSoftpaqsViewModel.SoftpaqGroupName = selectedName;
                        }
                    }
                }
            }
        }
    }
}
