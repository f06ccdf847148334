/*
 * Builds the analyze-image solution window: after loading its XAML it takes the
 * GetSolutionAnalyzeImage view model from Locator and makes it both the binding source and the
 * ViewModel property. It then passes the install flag, the BIOS admin password usage and the
 * download path to that view model's Initialize.
 */
using GalaSoft.MvvmLight.Ioc;
using ImageInfo;
using System.Windows;
using System.Windows.Controls;

using ImagePal.Properties;
using ImagePal.Common;
using ImagePal.ViewModel;
using HPIAResources;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for GetSolutionAnalyzeImageWnd.xaml
    /// </summary>
    internal partial class GetSolutionAnalyzeImageWnd : GetSolutionBaseWnd
    {
        public GetSolutionAnalyzeImageViewModel ViewModel { get; }

        public GetSolutionAnalyzeImageWnd(string downloadPath, bool allowInstall, PasswordBIOSAdmin.Usage biosAdminPasswordUsage) : base()
        {
            InitializeComponent();

            DataContext = ViewModel = Locator.GetSolutionAnalyzeImage;
            ViewModel.Initialize(allowInstall, biosAdminPasswordUsage, downloadPath);

        }
    }
}
