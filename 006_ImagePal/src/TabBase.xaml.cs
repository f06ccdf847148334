/*
 * Tab item base that lets each tab expose an ExportToCSV handler, shaped like a routed-event
 * handler, for callers to invoke.
 */
using System.Windows;

namespace ImagePal
{
    public class TabBase : CloseableTabItem
    {
        #region Properties

        public delegate void ExportToCSV(object sender, RoutedEventArgs e);
        public ExportToCSV ExportToCSVMethod { get; set; }

        #endregion

        /// <summary>
        /// Default constructor
        /// </summary>
        public TabBase()
        {
        }
    }
}
