/*
 * Holds the editable proxy settings (address, port, user, domain and password) for one page of the
 * configuration dialog. Revert loads them from Properties.Settings.Default in the constructor and
 * on the dialog's Revert broadcast. Save writes them back on the Save broadcast, trimmed and with
 * the port as a number. The password is kept in a SecureString, fed from a PasswordBox through the
 * PasswordChanged command, and is stored only through ProtectedString.Encrypt.
 */
using System;
using System.Security;
using System.Windows.Controls;
using System.Windows.Input;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using ImageInfo;


namespace ImagePal.ViewModel
{
    public class CfgSettingsProxyViewModel : ViewModelBase
    {
        #region Fields

        private String _ProxyURL;
        private String _ProxyPort;
        private String _ProxyUser;
        private String _ProxyDomain;
        private SecureString _ProxyPassword;
        /// <summary>
        /// This flag records that the password was assigned since construction; Save and Revert
        /// touch the stored password only when it is set.
        /// </summary>
        private Boolean _PasswordChanged;

        #endregion

        #region Constructor

        public CfgSettingsProxyViewModel()
        {
            this.RestoreDefaults     = new RelayCommand<PasswordBox>(this.OnRestoreDefaults);
            this.PasswordChanged= new RelayCommand<PasswordBox>(this.OnPasswordChanged);
            Revert();
            Messenger.Default.Register<CfgSettingsMainViewModel.NotifyAction>(
                this,
                OnNotify);
                
        }

        #endregion

        #region Properties

        public String ProxyURL
        {
            get
            {
                return _ProxyURL;
            }
            set
            {
                Set( ()=>ProxyURL, ref _ProxyURL, value );
            }
        }

        public String ProxyPort
        {
            get
            {
                return _ProxyPort;
            }
            set
            {
                Set( ()=>ProxyPort, ref _ProxyPort, value );
            }
        }

        public String ProxyUser
        {
            get
            {
                return _ProxyUser;
            }
            set
            {
                Set( ()=>ProxyUser, ref _ProxyUser, value );
            }
        }

        public SecureString ProxyPassword
        {
            get
            {
                return _ProxyPassword;
            }
            set
            {
                // The flag is set before Set and on every assignment, even an equal one, so any
                // password edit or reset marks the stored password for rewriting.
                _PasswordChanged = true;
                Set( ()=>ProxyPassword, ref _ProxyPassword, value);
            }
        }

        public String ProxyDomain
        {
            get
            {
                return _ProxyDomain;
            }
            set
            {
                Set( ()=>ProxyDomain, ref _ProxyDomain, value);
            }
        }

        public ICommand RestoreDefaults  { get; private set; }
        public ICommand PasswordChanged  { get; private set; }
        #endregion

        #region Private Methods

        /// <summary>
        /// Turns the port text into a number: null, empty or unparsable text gives 0, because
        /// TryParse leaves port at 0 on failure; "8080" gives 8080.
        /// </summary>
        private UInt32 PortToUInt( String str )
        {
            int port = 0;
            if ( !String.IsNullOrEmpty(str) )
            {
                Int32.TryParse(str, out port);
            }
            return (UInt32)port;
        }

        private void Save()
        {
            Properties.Settings.Default.ProxyURL      = _ProxyURL.Trim();
            Properties.Settings.Default.ProxyPort     = PortToUInt(_ProxyPort);
            Properties.Settings.Default.ProxyUser     = _ProxyUser.Trim();

            // When the password was touched, the stored value is cleared first, so an empty box
            // saves an empty string instead of keeping the old encrypted one.
            if ( this._PasswordChanged )
            {
                Properties.Settings.Default.ProxyPassword = String.Empty;
                if ( _ProxyPassword.Length > 0 )
                {
                    Properties.Settings.Default.ProxyPassword = ProtectedString.Encrypt(_ProxyPassword);
                }
            }
            Properties.Settings.Default.ProxyDomain   = _ProxyDomain.Trim();
        }

        private void Revert()
        {
            _ProxyURL      = Properties.Settings.Default.ProxyURL;
            // The numeric port becomes text for editing; a stored 0 shows as "0".
            _ProxyPort     = Properties.Settings.Default.ProxyPort.ToString();
            _ProxyUser     = Properties.Settings.Default.ProxyUser;
            // The password starts empty each time. The stored one is loaded only when
            // _PasswordChanged is set, which is not the case during construction.
            _ProxyPassword = new SecureString(); 

            if ( this._PasswordChanged )
            {
                if (!String.IsNullOrEmpty(Properties.Settings.Default.ProxyPassword))
                {
                    // NetworkCredential is used to turn the decrypted string into a SecureString.
                    _ProxyPassword = new System.Net.NetworkCredential(string.Empty, ProtectedString.Decrypt(Properties.Settings.Default.ProxyPassword)).SecurePassword;
                }
            }
            _ProxyDomain   = Properties.Settings.Default.ProxyDomain;
            // The view is told of every reverted field.
            RaisePropertyChanged(string.Empty);
        }

        /// <summary>
        /// Resets through the setters so the view is told of each change. The PasswordBox passed in
        /// is cleared directly as well. Assigning ProxyPassword marks the password as changed, so
        /// the next Save clears the stored one.
        /// </summary>
        private void OnRestoreDefaults(PasswordBox pb )
        {
            Properties.Settings settings = Properties.Settings.Default;
            this.ProxyURL   = settings.Properties["ProxyURL"].DefaultValue.ToString();
            this.ProxyPort  = settings.Properties["ProxyPort"].DefaultValue.ToString();
            this.ProxyUser  = settings.Properties["ProxyUser"].DefaultValue.ToString();
            this.ProxyPassword = new SecureString(); 
            pb.Password     = String.Empty;
            this.ProxyDomain = settings.Properties["ProxyDomain"].DefaultValue.ToString();
        }

        private void OnNotify(CfgSettingsMainViewModel.NotifyAction action)
        {
            switch (action)
            {
                case CfgSettingsMainViewModel.NotifyAction.Save:
                    Save();
                    break;
                case CfgSettingsMainViewModel.NotifyAction.Revert:
                    Revert();
                    break;
            }
        }

        /// <summary>
        /// A null parameter is ignored; otherwise the box's current SecurePassword becomes the
        /// working password and marks it changed.
        /// </summary>
        private void OnPasswordChanged(PasswordBox pb)
        {
            if (pb != null)
            {
                this.ProxyPassword = pb.SecurePassword;
            }
        }

        #endregion

    }
}
