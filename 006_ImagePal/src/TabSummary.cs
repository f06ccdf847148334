/*
 * Base control for summary tabs. Subclasses set ViewModel and MainWindow and may override the
 * empty display and save hooks.
 */
using ImagePal.ViewModel;

namespace ImagePal
{
    public abstract class TabSummary : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// This single static locator is shared by every tab.
        /// </summary>
        protected static ViewModelLocator ViewModelLocator = new ViewModelLocator();

        public SummaryBaseViewModel ViewModel { get; protected set; }

        public MainWindow MainWindow { get; protected set; }

        public virtual void SetDisplayData(bool showData = true) { }

        public virtual void SaveResults(ImageInfo.ResultsHTML s, string targetConfig, string baseConfig) { }
    }
}
