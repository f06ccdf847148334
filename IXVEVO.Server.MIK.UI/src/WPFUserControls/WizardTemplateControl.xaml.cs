/*
 * Drives a policy wizard around a NavigationController2. Assigning NavigationController fills the
 * menu with the nodes not marked Hide, hooks each PluginSummaryView's EditSetting and the
 * controller's SelectedNodeChanged, and shows the node already selected. Every move, whether from
 * the menu, Back, Next or a summary row, goes through GoTo. There, a plug-in that implements
 * ITabPageNavigationNotifier can veto the move; an accepted move only sets the controller's
 * SelectedNode and leaves the page swap to ShowNode, the SelectedNodeChanged handler. Save and
 * Close are only raised as events for the host, and StatusPanel is a plain stack of prompt,
 * details and progress bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IXVEVO.Server.MIK.UI;
using IXVEVO.Server.MIK.UI.Templates.Interfaces;

namespace WPFUserControls
{
    /// <summary>
    /// The wizard's frame: the menu of pages, the page shown, Back, Next, Save and Close, and the status of a save.
    /// Leaving a page asks the plug-in to validate it; the summary page is filled from the plug-in each time it is
    /// shown, which also brings the page's edits into the plug-in's dictionary, so Save is offered there.
    /// </summary>
    public partial class WizardTemplateControl : UserControl
    {
        private NavigationController2 navigationController;
        private PolicyState policyState;
        /// <summary>
        /// True only while ShowNode sets the menu's selection itself, so Menu_SelectionChanged does
        /// not take that change for a user's pick and call GoTo again.
        /// </summary>
        private bool selecting;

        public event Action SavePolicy;
        public event Action ClosePolicy;

        public WizardTemplateControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// May be null: then summary pages are not refilled, no page is validated, and
        /// double-clicking a summary row does nothing.
        /// </summary>
        public IPluginWizardUI PolicyUI { get; set; }
        public List<UserControl> TabPageControls { get; set; }
        public bool RevokeSupported { get; set; }
        public bool Unmange { get; set; }

        public StatusPanel StatusPanel
        {
            get { return statusPanel; }
        }

        public bool ShowBottomPanel
        {
            get { return nextButton.Visibility == Visibility.Visible; }
            // Back and Next are shown or collapsed together; the getter reads Next alone.
            set { backButton.Visibility = nextButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool CreatePolicy
        {
            // The button's caption holds the flag: setting true shows "Save" and false shows
            // "Update", and the getter compares the caption back, so any other content reads as
            // false.
            get { return (string)saveButton.Content == "Save"; }
            set { saveButton.Content = value ? "Save" : "Update"; }
        }

        public string PolicyName
        {
            get { return policyName.Text; }
            set { policyName.Text = value; }
        }

        public System.Drawing.Image PolicyIcon
        {
            // A null image clears the icon, since ToImageSource gives null for null.
            set { policyIcon.Source = Helper.ToImageSource(value); }
        }

        public PolicyState PolicyState
        {
            get { return policyState; }
            set
            {
                policyState = value;
                // NavigationController must be set first, as it is read here without a null check;
                // only pages present in it now get the state.
                foreach (PolicySaveCompletionWindow page in navigationController.PageControls.OfType<PolicySaveCompletionWindow>())
                {
                    page.PolicyState = value;
                }
            }
        }

        public NavigationController2 NavigationController
        {
            get { return navigationController; }
            set
            {
                navigationController = value;
                // The menu holds a snapshot list of the visible nodes; a Hide node can still be
                // reached by Back, Next or a summary row, but it has no menu entry.
                menu.ItemsSource = value.AllNodes.Where(node => !node.Hide).ToList();
                foreach (PluginSummaryView summaryView in value.PageControls.OfType<PluginSummaryView>())
                {
                    // Handlers are added on each assignment and never removed here, so assigning
                    // the same controller twice subscribes each page twice.
                    summaryView.EditSetting += SummaryView_EditSetting;
                }
                value.SelectedNodeChanged += ShowNode;
                // A controller that already has a selected node is shown at once; otherwise the
                // frame waits for SelectedNodeChanged.
                if (value.SelectedNode != null)
                {
                    ShowNode(value.SelectedNode);
                }
            }
        }

        private void ShowNode(NavigationNode2 node)
        {
            // Without PolicyUI, a summary page keeps whatever list it showed before.
            PluginSummaryView summaryView = node.PageControl as PluginSummaryView;
            if (summaryView != null && PolicyUI != null)
            {
                summaryView.SummaryDataList = PolicyUI.SummaryPageData;
            }
            pageHost.Content = node.PageControl;
            selecting = true;
            // A hidden node has no menu entry, so the menu's selection is cleared rather than left
            // on the page before.
            menu.SelectedItem = node.Hide ? null : node;
            selecting = false;
            // Save is offered only on a summary page: for example, Next onto a PluginSummaryView
            // enables it, and moving off that page disables it again.
            saveButton.IsEnabled = summaryView != null;
            backButton.IsEnabled = navigationController.GetPreviousNode() != null;
            // Back and Next are disabled when the controller reports no previous or no next node
            // for the page just shown.
            nextButton.IsEnabled = navigationController.GetNextNode() != null;
        }

        /// <summary>
        /// Moves to the node when the plug-in accepts the page being left and the one coming.
        /// </summary>
        private void GoTo(NavigationNode2 node)
        {
            ITabPageNavigationNotifier notifier = PolicyUI as ITabPageNavigationNotifier;
            NavigationNode2 current = navigationController.SelectedNode;
            string message;
            // A null target is ignored without asking the plug-in, such as a title from
            // GetTabPageTitleFromSettingID that matches no node.
            if (node == null)
            {
                return;
            }
            // PostValidate of the page being left runs first, and if it fails, PreInitialise of
            // the target is skipped by the short-circuit; with no current node, only PreInitialise
            // is asked. The message from PostValidate is not used here.
            if (notifier != null && ((current != null && !notifier.PostValidate(current.Title, out message)) || !notifier.PreInitialise(node.Title)))
            {
                // Showing the current page again also moves the menu's selection back to it after
                // a menu click had moved it away.
                ShowNode(current);
                return;
            }
            navigationController.SelectedNode = node;
        }

        private void Menu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips changes made by ShowNode, the cleared selection for a hidden node, and a click
            // on the page already shown.
            if (!selecting && menu.SelectedItem != null && menu.SelectedItem != navigationController.SelectedNode)
            {
                GoTo((NavigationNode2)menu.SelectedItem);
            }
        }

        private void SummaryView_EditSetting(string settingID)
        {
            ISummaryViewEditHandler editHandler = PolicyUI as ISummaryViewEditHandler;
            if (editHandler != null)
            {
                // The plug-in maps the setting to a page title, and the first node with that title
                // becomes the target, checked by the same validation as Back and Next.
                string title = editHandler.GetTabPageTitleFromSettingID(settingID);
                GoTo(navigationController.AllNodes.FirstOrDefault(node => node.Title == title));
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            GoTo(navigationController.GetPreviousNode());
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            GoTo(navigationController.GetNextNode());
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            SavePolicy?.Invoke();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            ClosePolicy?.Invoke();
        }
    }

    /// <summary>
    /// The prompt, details and progress shown while the wizard saves.
    /// </summary>
    public class StatusPanel : StackPanel
    {
        private readonly TextBlock prompt = new TextBlock { FontWeight = FontWeights.Bold };
        private readonly TextBlock details = new TextBlock { TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// The bar takes space only while Animate is on.
        /// </summary>
        private readonly ProgressBar progress = new ProgressBar { Height = 12, Visibility = Visibility.Collapsed };

        public StatusPanel()
        {
            Children.Add(prompt);
            Children.Add(details);
            Children.Add(progress);
        }

        public string Prompt
        {
            get { return prompt.Text; }
            set { prompt.Text = value; }
        }

        public string Details
        {
            get { return details.Text; }
            set { details.Text = value; }
        }

        public bool Animate
        {
            get { return progress.IsIndeterminate; }
            set
            {
                // True shows an indeterminate, looping bar and false collapses it; the panel has
                // no measured progress.
                progress.IsIndeterminate = value;
                progress.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
