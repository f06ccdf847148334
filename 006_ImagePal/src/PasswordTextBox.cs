using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ImagePal
{
    /// <summary>
    /// A password box for the BIOS admin password fields. It hands itself to PasswordChangedCommand
    /// on every change, so a view model can read SecurePassword without binding the password.
    /// </summary>
    public class PasswordTextBox : UserControl
    {
        public static readonly DependencyProperty PasswordChangedCommandProperty =
            DependencyProperty.Register("PasswordChangedCommand", typeof(ICommand), typeof(PasswordTextBox));

        private readonly PasswordBox _passwordBox = new PasswordBox();

        public PasswordTextBox()
        {
            Content = _passwordBox;
            _passwordBox.PasswordChanged += (s, e) =>
            {
                if (PasswordChangedCommand != null && PasswordChangedCommand.CanExecute(this))
                {
                    PasswordChangedCommand.Execute(this);
                }
            };
        }

        public ICommand PasswordChangedCommand
        {
            get { return (ICommand)GetValue(PasswordChangedCommandProperty); }
            set { SetValue(PasswordChangedCommandProperty, value); }
        }

        public SecureString SecurePassword => _passwordBox.SecurePassword;
    }
}
