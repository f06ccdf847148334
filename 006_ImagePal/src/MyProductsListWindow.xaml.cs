/*
 * Hosts the products-list editing view model and ties the window's lifetime to it: Loaded calls
 * its OnLoaded and OnClosed calls its OnClose. The window closes itself when a NotificationMessage
 * with the "CloseMyProductsListWindow" token arrives on the default messenger. Combo box choices
 * of an OSInfo are rebroadcast as OSFilterSelectionMessage.
 */
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using ImagePal.ViewModel;

namespace ImagePal
{
    /// <summary>
    /// Window for showing/editing offline content selections.
    /// </summary>
    public partial class MyProductsListWindow : Window
    {
        /// <summary>
        /// Static, so every instance of this window takes its view model from this one locator.
        /// </summary>
        static ViewModelLocator viewModelLocator = new ViewModelLocator();

        public MyProductsListWindow()
        {
            InitializeComponent();
            this.DataContext = viewModelLocator.EditMyProductsViewModel;

            // The token limits this to messages sent with the same token. Other notification
            // messages do not close the window.
            Messenger.Default.Register<GalaSoft.MvvmLight.Messaging.NotificationMessage>(this, "CloseMyProductsListWindow", OnCloseMyProductsListWindow);

            this.Loaded += MyProductsListWindow_Loaded;
        }

        void MyProductsListWindow_Loaded(object sender, RoutedEventArgs e)
        {
            viewModelLocator.EditMyProductsViewModel.OnLoaded();
        }

        private void OnCloseMyProductsListWindow(GalaSoft.MvvmLight.Messaging.NotificationMessage obj)
        {
            this.Close();
        }

        /// <summary>
        /// Marking the request handled stops it from bubbling to an enclosing ScrollViewer, so the
        /// view does not jump to bring a focused element into view.
        /// </summary>
        private void OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            e.Handled = true;
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var message = new OSFilterSelectionMessage();

            // Nothing is sent unless the source is a ComboBox and its selected item is an OSInfo.
            // This means a cleared selection, which is null, sends no message.
            var combo = e.Source as ComboBox;
            if (combo != null)
            {
                var selectedItem = combo.SelectedItem as OSInfo;
                if (selectedItem != null)
                {
                    // The DataContext is passed as Target so that receivers can tell which view
                    // model the selection belongs to.
                    message.Target = this.DataContext;
                    message.SelectedOS = selectedItem;
                    message.SelectedIndex = combo.SelectedIndex;
                    message.ShowDPBCompliantPlatforms = true;

                    Messenger.Default.Send(message);
                }
            }
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // The base close handling runs before the view model is told to close.
            base.OnClosed(e);

            viewModelLocator.EditMyProductsViewModel.OnClose();
        }
    }
}
