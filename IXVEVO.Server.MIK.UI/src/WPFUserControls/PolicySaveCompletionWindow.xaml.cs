/*
 * Shows how far a policy's save has come and offers deployment once it is done. Setting
 * PolicyState rewrites the status text, and it enables the deploy button only in the Deploying
 * state. Clicking the button raises DeployPolicy for the host to act on. The wizard frame pushes
 * its own PolicyState down to this page. HideDeployButton only collapses the button, so a hidden
 * button still follows the state's enabling.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace WPFUserControls
{
    /// <summary>
    /// The last page: the state of the save, and the button that deploys the saved policy.
    /// </summary>
    public partial class PolicySaveCompletionWindow : UserControl
    {
        private PolicyState policyState;

        public event Action DeployPolicy;

        public PolicySaveCompletionWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hidden when the console deploys the baseline itself.
        /// </summary>
        public bool HideDeployButton
        {
            get { return deployButton.Visibility != Visibility.Visible; }
            set { deployButton.Visibility = value ? Visibility.Collapsed : Visibility.Visible; }
        }

        public PolicyState PolicyState
        {
            get { return policyState; }
            set
            {
                policyState = value;
                switch (value)
                {
                    case PolicyState.Saving: stateText.Text = "Saving the policy..."; break;
                    case PolicyState.Updating: stateText.Text = "Updating the policy..."; break;
                    case PolicyState.Deploying: stateText.Text = "The policy is saved. Deploy it to a collection, or close the wizard."; break;
                    // Creating is the one state not named above, so it lands here, as does any int
                    // cast to PolicyState outside the enum.
                    default: stateText.Text = "The policy is not saved yet."; break;
                }
                deployButton.IsEnabled = value == PolicyState.Deploying;
            }
        }

        private void Deploy_Click(object sender, RoutedEventArgs e)
        {
            DeployPolicy?.Invoke();
        }
    }
}
