/*
 * Shows noninteractive-mode progress in a window that the user cannot close. Its view model comes
 * from a new ViewModelLocator and is exposed again through the ViewModel property. Once the native
 * handle exists, the system-menu style bit is cleared, which removes the title-bar close button.
 * After that, every Closing event is cancelled.
 */
using System;
using System.Runtime.InteropServices;
using Controls = System.Windows.Controls;
using System.Windows;
using ViewModel = ImagePal.ViewModel;
using System.ComponentModel;

namespace ImagePal
{
    /// <summary>
    /// Window class to represent content processing for NI mode
    /// </summary>
    public partial class NoninteractiveProgressWindow
    {
        //This setting to Close Button Disable
        private const Int32 GWL_STYLE = -16;
        /// <summary>
        /// The window style bit for the system menu; without it, the title bar shows no close box.
        /// </summary>
        private const Int32 WS_SYSMENU = 0x80000;
        [DllImport("user32", SetLastError = true)]
        static extern Int32 GetWindowLong(IntPtr hWnd, Int32 nIndex);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
         

        public NoninteractiveProgressWindow()
        {
            InitializeComponent();

            var vm = new ViewModel.ViewModelLocator();
            DataContext = vm.NoninteractiveProgressWindowViewModel;

            // Progress values are read on a 0 to 100 scale.
            ProgressBarControl.Maximum = 100.0;
            
            // The native window handle does not exist until SourceInitialized, so the style change
            // has to wait for it.
            this.SourceInitialized += DisableCloseWindow;
        }

        // cancel close window from upper right corner
        private void IgnoreWindowClosing(object sender, CancelEventArgs e)
        {
           // This cancels every close, including Close called from code, not only the title-bar
           // button.
           e.Cancel = true;
        }

        // NOT the best way, but IgnoreWindowClosing disables Close button
        private void DisableCloseWindow(object sender, EventArgs e)
        {
            var hWnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Read-modify-write: only the system-menu bit is cleared, and all other style bits
            // keep their current values.
            SetWindowLong(hWnd, GWL_STYLE, GetWindowLong(hWnd, GWL_STYLE) & ~WS_SYSMENU);

            this.Closing += IgnoreWindowClosing;
        }

        public ViewModel.NoninteractiveProgressWindowViewModel ViewModel
        {
            get
            {
                // The cast throws if DataContext has been replaced with another type, and returns
                // null if it is null.
                return (ViewModel.NoninteractiveProgressWindowViewModel)DataContext;
            }
        }
    }
}
