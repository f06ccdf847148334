using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using IXVEVO.Server.MIK.UI.Templates.Interfaces;

namespace WPFUserControls
{
    /// <summary>
    /// The policy's settings as the plug-in sums them up, one row each.
    /// </summary>
    public partial class PluginSummaryView : UserControl
    {
        /// <summary>
        /// Raised with the setting ID of the row the user double-clicks.
        /// </summary>
        public event Action<string> EditSetting;

        public PluginSummaryView()
        {
            InitializeComponent();
        }

        public List<PluginSummaryData> SummaryDataList
        {
            get { return (List<PluginSummaryData>)summaryList.ItemsSource; }
            set { summaryList.ItemsSource = value; }
        }

        private void SummaryList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            PluginSummaryData row = summaryList.SelectedItem as PluginSummaryData;
            if (row != null)
            {
                EditSetting?.Invoke(row.SettingID);
            }
        }
    }
}
