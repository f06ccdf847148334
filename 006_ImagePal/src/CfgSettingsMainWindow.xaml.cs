using System.Windows;
using CommonServiceLocator;
using ImagePal.ViewModel;

namespace ImagePal
{
    /// <summary>
    /// The settings dialog: one tab a settings page. OK and Cancel broadcast Save or Revert to the
    /// pages through CfgSettingsMainViewModel; closing the window by other means reverts.
    /// </summary>
    public partial class CfgSettingsMainWindow : Window
    {
        public CfgSettingsMainWindow()
        {
            InitializeComponent();
            var main = new CfgSettingsMainViewModel();
            DataContext = main;
            Closing += (s, e) => main.Closing.Execute(e);

            tabDownload.DataContext = ServiceLocator.Current.GetInstance<CfgSettingsDownloadViewModel>();
            tabUnpack.DataContext = ServiceLocator.Current.GetInstance<CfgSettingsUnpackViewModel>();
            tabThread.DataContext = new CfgSettingsThreadViewModel();

            var server = new CfgSettingsServerViewModel();
            serverControl.DataContext = server;
            serverControl.pb.PasswordChanged += (s, e) => server.PasswordChanged.Execute(serverControl.pb);

            var proxy = new CfgSettingsProxyViewModel();
            proxyControl.DataContext = proxy;
            proxyControl.pb.PasswordChanged += (s, e) => proxy.PasswordChanged.Execute(proxyControl.pb);
        }
    }
}
