/*
 * Base for solution dialogs that close when their view model sends a close notification through
 * the MVVM Light messenger. In silent mode they run the OK command instead of showing.
 */
using System;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using ImagePal.ViewModel;

namespace ImagePal
{
    internal class GetSolutionBaseWnd : Window
    {
        protected static ViewModelLocator Locator = new ViewModelLocator();

        public GetSolutionBaseWnd()
        {
            Messenger.Default.Register<GetSolutionBaseViewModel>(this, GetSolutionBaseViewModel.CloseWindowNotificationToken, vm => Close(), false);
            Closed += new EventHandler(OnClosed);
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // This drops the messenger registration made in the constructor, and clearing
            // DataContext detaches the view model.
            Messenger.Default.Unregister<GetSolutionBaseViewModel>(this, GetSolutionBaseViewModel.CloseWindowNotificationToken);
            DataContext = null;
        }

        public new bool? ShowDialog()
        {
            // In silent mode the dialog never appears: OkCommand runs at once and true is
            // returned. DataContext must therefore be set before this call.
            if (Properties.Settings.Default.Silent && DataContext != null)
            {
                if (DataContext is GetSolutionBaseViewModel viewModel)
                {
                    viewModel.OkCommand.Execute(null);
                    return true;
                }
            }
            return base.ShowDialog();
        }
    }
}
