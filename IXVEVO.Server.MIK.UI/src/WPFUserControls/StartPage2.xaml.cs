using System;
using System.Windows;
using System.Windows.Controls;

namespace WPFUserControls
{
    /// <summary>
    /// The first page of a policy: what it is, and a button that starts it.
    /// </summary>
    public partial class StartPage2 : UserControl
    {
        private Helper.PageHeaderInfo pageHeader;

        public event Action StartPolicyHandler;

        public StartPage2()
        {
            InitializeComponent();
        }

        public Helper.PageHeaderInfo PageHeader
        {
            get { return pageHeader; }
            set
            {
                pageHeader = value;
                headerImage.Source = value.ImageSource;
                titleText.Text = value.Title;
                infoText.Text = value.Info;
            }
        }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            StartPolicyHandler?.Invoke();
        }
    }
}
