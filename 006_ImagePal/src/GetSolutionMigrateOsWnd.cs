using System.Windows.Controls;
using ImageInfo;
using ImagePal.ViewModel;

namespace ImagePal
{
    /// <summary>
    /// GetSolutionMigrateOsWnd.xaml : Boot into HPIA tool script
    /// </summary>
    internal partial class GetSolutionMigrateOsWnd : GetSolutionBaseWnd
    {
        public GetSolutionMigrateOsViewModel ViewModel { get; }

        /// <summary>
        /// Boot into HPIA  tool constructor
        /// </summary>
        public GetSolutionMigrateOsWnd(string downloadPath, PasswordBIOSAdmin.Usage biosAdminPasswordUsage)
        {
            // The view model comes from the shared locator, so each new window reinitializes it
            // with the BIOS password usage and download path.
            InitializeComponent();
            DataContext = ViewModel = Locator.GetSolutionMigrateOs;
            ViewModel.Initialize(biosAdminPasswordUsage, downloadPath);
        }
    }
}
