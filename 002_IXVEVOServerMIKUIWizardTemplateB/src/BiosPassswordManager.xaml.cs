using System.Windows;
using System.Windows.Controls;
using IXVEVO.Server.MIK.SDKCore;
using IXVEVO.Server.MIK.UI.Templates.Interfaces;

namespace IXVEVO.Server.MIK.UIWizardTemplate.BiosPasswordPlugin
{
    /// <summary>
    /// The BIOS password page: the current password, and whether to set, remove or change it. Its values go to and
    /// from the page's dictionary as BCUData; ApplyNewPassword is "True" when a new password is applied, and a
    /// removal applies an empty one.
    /// </summary>
    public partial class BiosPassswordManager : UserControl
    {
        public BiosPassswordManager(MIKCore mikCore, bool isEditPolicy)
        {
            InitializeComponent();
        }

        private static BCUData Data(string value)
        {
            return new BCUData { propertyAccessMode = PropertyAccessMode.ReadWrite, propertyEnforcement = true, propertyValue = value };
        }

        public BCUData CurrentPassword
        {
            get { return Data(curPassBox.Password); }
            set { curPassBox.Password = value.propertyValue; }
        }

        public string CurrentPasswordText
        {
            get { return curPassBox.Password; }
            set { curPassBox.Password = value; }
        }

        public BCUData NewPassword
        {
            get { return Data(remPassCB.IsChecked.Value ? "" : newPassBox.Password); }
            set { newPassBox.Password = value.propertyValue; }
        }

        public BCUData ConfirmNewPassword
        {
            get { return Data(confPassBox.Password); }
            set { confPassBox.Password = value.propertyValue; }
        }

        public string NewPasswordText
        {
            get { return NewPassword.propertyValue; }
            set { newPassBox.Password = value; }
        }

        /// <summary>
        /// A stored policy keeps no action, so setting this after the passwords picks it from them: an empty new
        /// password is a removal, no current password a first set, and both a change.
        /// </summary>
        public BCUData ApplyNewPassword
        {
            get { return Data(passwordOptionCB.IsChecked.Value.ToString()); }
            set
            {
                bool apply = value.propertyValue == true.ToString();
                passwordOptionCB.IsChecked = apply;
                setPassCB.IsChecked = apply && curPassBox.Password.Length == 0 && newPassBox.Password.Length > 0;
                remPassCB.IsChecked = apply && newPassBox.Password.Length == 0;
                changePassCB.IsChecked = apply && curPassBox.Password.Length > 0 && newPassBox.Password.Length > 0;
            }
        }

        /// <summary>
        /// False with the message when the input can't make a policy.
        /// </summary>
        public bool PreSavePolicyErrorCheck(out string message)
        {
            message = "";
            if (passwordOptionCB.IsChecked.Value)
            {
                if (!setPassCB.IsChecked.Value && !remPassCB.IsChecked.Value && !changePassCB.IsChecked.Value)
                    message = "Choose whether to set, remove or change the BIOS password.";
                else if (!setPassCB.IsChecked.Value && curPassBox.Password.Length == 0)
                    message = "Enter the current BIOS password.";
                else if (!remPassCB.IsChecked.Value && newPassBox.Password.Length == 0)
                    message = "Enter the new BIOS password.";
                else if (!remPassCB.IsChecked.Value && newPassBox.Password != confPassBox.Password)
                    message = "The new password and its confirmation differ.";
            }
            return message.Length == 0;
        }

        /// <summary>
        /// A message when the policy may not be what the user means; empty otherwise.
        /// </summary>
        public void PreSavePolicyWarning(out string message)
        {
            message = "";
            if (!passwordOptionCB.IsChecked.Value && curPassBox.Password.Length == 0)
                message = "No current BIOS password is given, so the policy takes the clients as having none.";
            else if (passwordOptionCB.IsChecked.Value && remPassCB.IsChecked.Value)
                message = "The policy removes the BIOS password from the clients.";
        }

        private void Option_Changed(object sender, RoutedEventArgs e)
        {
            optionPanel.IsEnabled = passwordOptionCB.IsChecked.Value;
        }

        /// <summary>
        /// The three actions exclude each other.
        /// </summary>
        private void Action_Checked(object sender, RoutedEventArgs e)
        {
            foreach (CheckBox action in new[] { setPassCB, remPassCB, changePassCB })
            {
                if (action != sender)
                    action.IsChecked = false;
            }
        }
    }
}
