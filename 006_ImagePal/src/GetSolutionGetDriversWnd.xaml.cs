/*
 * Driver dialog that binds to the get-drivers solution view model and initializes it with the
 * driver count passed in.
 */
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using ImagePal.ViewModel;

namespace ImagePal
{
    internal partial class GetSolutionGetDriversWnd : GetSolutionBaseWnd
    {
        public GetSolutionGetDriversViewModel ViewModel { get; }

        public GetSolutionGetDriversWnd(int dpbDriverCount)
            : base()
        {
            InitializeComponent();
            // DataContext is set here, before any ShowDialog call, so silent mode finds the view
            // model.
            DataContext = ViewModel = Locator.GetSolutionGetDrivers;
            ViewModel.Initialize(dpbDriverCount);
        }
    }
}
