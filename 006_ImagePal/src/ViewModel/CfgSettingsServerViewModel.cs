/*
 * Holds the editable download server settings for one page of the configuration dialog: the chosen
 * server option, the logon type, and the address, user and password used with them. Revert fills
 * the fields from Properties.Settings.Default in the constructor and on the dialog's Revert
 * broadcast; Save writes them back on the Save broadcast. Three boolean properties share the
 * single _ServerOption field. Three Visibility properties, derived from that field and from
 * _LogonType, decide which parts of the page are shown, so each setter raises them again. The
 * password uses a SecureString fed from a PasswordBox and is stored only through
 * ProtectedString.Encrypt.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using ImageInfo;
using HPIAResources;



namespace ImagePal.ViewModel
{
    public class CfgSettingsServerViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Fixed captions for the two logon types, shared by every instance and offered to the view
        /// through LogonTypeCaptions.
        /// </summary>
        private static readonly Dictionary<CfgSettings.LogonType, String> _LogonTypeMapping = new Dictionary<CfgSettings.LogonType, String>() {
          {CfgSettings.LogonType.Anonymous, Strings.ANONYMOUS},  
          {CfgSettings.LogonType.Normal,    Strings.LOGON_TYPE_NORMAL},  
        };

        private string _DownloadURL;
        private string _DownloadUser;
        private SecureString _DownloadPass;

        private CfgSettings.ServerOption _ServerOption;
        private CfgSettings.LogonType    _LogonType;
        /// <summary>
        /// Set by any DownloadPass assignment; it gates both writing and loading of the stored
        /// password.
        /// </summary>
        private Boolean _PasswordChanged;

        #endregion

        #region Constructor

        public CfgSettingsServerViewModel()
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

        public Dictionary<CfgSettings.LogonType, String> LogonTypeCaptions
        {
            get { return _LogonTypeMapping; }
        }

        public String DownloadURL
        {
            get
            {
                return _DownloadURL;
            }
            set
            {
                Set( ()=>DownloadURL, ref _DownloadURL, value );
            }
        }

        public String DownloadUser
        {
            get
            {
                return _DownloadUser;
            }
            set
            {
                Set( ()=>DownloadUser, ref _DownloadUser, value );
            }
        }

        public SecureString DownloadPass
        {
            get
            {
                return _DownloadPass;
            }
            set
            {
                // The flag is set before Set, so even an unchanged value counts as an edit.
                _PasswordChanged = true;
                Set( ()=>DownloadPass, ref _DownloadPass, value);
            }
        }

        public Boolean ServerOptionHP
        {
            get
            {
                return _ServerOption == CfgSettings.ServerOption.HPFTPSite;
            }
            set
            {
                // Each of the three option setters acts only on true: it stores its option in
                // _ServerOption and raises its own flag plus the three Visibility properties that
                // depend on the option.
                if ( value )
                {
                    _ServerOption = CfgSettings.ServerOption.HPFTPSite;
                    RaisePropertyChanged(()=>ServerOptionHP);
                    RaisePropertyChanged(()=>ShowCustomSettings);
                    RaisePropertyChanged(()=>ShowLogonType);
                    RaisePropertyChanged(()=>ShowUserCredential);
                }
            }
        }

        public Boolean ServerOptionCustom
        {
            get
            {
                return _ServerOption == CfgSettings.ServerOption.CustomServer;
            }
            set
            {
                if ( value )
                {
                    _ServerOption = CfgSettings.ServerOption.CustomServer;
                    RaisePropertyChanged(()=>ServerOptionCustom);
                    RaisePropertyChanged(()=>ShowCustomSettings);
                    RaisePropertyChanged(()=>ShowLogonType);
                    RaisePropertyChanged(()=>ShowUserCredential);
                }
            }
        }

        public Boolean ServerOptionFileShare
        {
            get
            {
                return _ServerOption == CfgSettings.ServerOption.FileShareServer;
            }
            set
            {
                if ( value )
                {
                    _ServerOption = CfgSettings.ServerOption.FileShareServer;
                    RaisePropertyChanged(()=>ServerOptionFileShare);
                    RaisePropertyChanged(()=>ShowCustomSettings);
                    RaisePropertyChanged(()=>ShowLogonType);
                    RaisePropertyChanged(()=>ShowUserCredential);
                }
            }
        }

        public CfgSettings.LogonType LogonType
        {
            get
            {
                return _LogonType;
            }
            set
            {
                Set(()=>LogonType, ref _LogonType, value);
                // ShowUserCredential depends on the logon type, so it is raised after Set even
                // when Set finds no change.
                RaisePropertyChanged(()=>ShowUserCredential);
            }
        }

        public Visibility ShowUserCredential
        {
            get
            {
                // Credentials are shown only for the Normal logon type; Anonymous collapses them,
                // whatever the server option is.
                return ( _LogonType == CfgSettings.LogonType.Normal ) 
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public Visibility ShowLogonType
        {
            // The logon type choice appears only for CustomServer.
            get { return ( _ServerOption == CfgSettings.ServerOption.CustomServer ) ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility ShowCustomSettings
        {
            // Custom settings are hidden only when ServerOptionHP is true, so both CustomServer
            // and FileShareServer show them.
            get { return ( _ServerOption != CfgSettings.ServerOption.HPFTPSite ) ? Visibility.Visible : Visibility.Collapsed; }
        }

        public ICommand RestoreDefaults  { get; private set; }
        public ICommand PasswordChanged  { get; private set; }

        #endregion

        #region Private Methods

        private void Save()
        {
            Properties.Settings.Default.DownloadURL   = _DownloadURL.Trim();
            Properties.Settings.Default.DownloadUser  = _DownloadUser.Trim();

            // When the password was touched, the stored value is cleared first, so an empty box
            // saves an empty string; otherwise the stored encrypted password is left as it is.
            if ( this._PasswordChanged )
            {
                Properties.Settings.Default.DownloadPass = String.Empty;
                if ( _DownloadPass.Length > 0 )
                {
                    Properties.Settings.Default.DownloadPass = ProtectedString.Encrypt(_DownloadPass);
                }
            }
            // The options are stored as their unsigned enum numbers.
            Properties.Settings.Default.ServerOption = (uint)_ServerOption;
            Properties.Settings.Default.LogonType    = (uint)_LogonType;
        }

        private void Revert()
        {
          _DownloadURL      = Properties.Settings.Default.DownloadURL;
            _DownloadUser     = Properties.Settings.Default.DownloadUser;
            // The password starts empty. The stored one is decrypted only when _PasswordChanged is
            // set, which it is not during construction.
            _DownloadPass = new SecureString();

            if ( this._PasswordChanged )
            {
                if (!String.IsNullOrEmpty(Properties.Settings.Default.DownloadPass))
                {
                    // NetworkCredential converts the decrypted string into a SecureString.
                    _DownloadPass = new System.Net.NetworkCredential(string.Empty, ProtectedString.Decrypt(Properties.Settings.Default.DownloadPass)).SecurePassword;
                }
            }

            _ServerOption = (CfgSettings.ServerOption)Properties.Settings.Default.ServerOption;
            _LogonType    = (CfgSettings.LogonType)Properties.Settings.Default.LogonType;

            // The fields were set directly, bypassing the setters, so each dependent property is
            // raised here by name, including the three option flags and the three Visibility
            // values.
            RaisePropertyChanged(()=>DownloadURL);
            RaisePropertyChanged(()=>DownloadUser);
            RaisePropertyChanged(()=>DownloadPass);
            RaisePropertyChanged(()=>ServerOptionHP);
            RaisePropertyChanged(()=>ServerOptionCustom);
            RaisePropertyChanged(()=>ServerOptionFileShare);
            RaisePropertyChanged(()=>LogonType);
            RaisePropertyChanged(()=>ShowCustomSettings);
            RaisePropertyChanged(()=>ShowLogonType);
            RaisePropertyChanged(()=>ShowUserCredential);
        }

        /// <summary>
        /// Resets through the setters so the view refreshes. The address and user get their
        /// defaults from the settings metadata. The password becomes empty, which marks it changed,
        /// and the PasswordBox is cleared. The option selected by ServerOptionHP is chosen, and
        /// Anonymous logon hides the credentials.
        /// </summary>
        private void OnRestoreDefaults(PasswordBox pb)
        {
            Properties.Settings settings = Properties.Settings.Default;
          DownloadURL   = settings.Properties["DownloadURL"].DefaultValue.ToString();
            DownloadUser  = settings.Properties["DownloadUser"].DefaultValue.ToString();
            DownloadPass = new SecureString();
            pb.Password    = String.Empty;
            ServerOptionHP = true;
            LogonType      = CfgSettings.LogonType.Anonymous;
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
        /// A null parameter is ignored; otherwise the box's SecurePassword becomes the working
        /// password.
        /// </summary>
        private void OnPasswordChanged(PasswordBox pb)
        {
            if (pb != null)
            {
                this.DownloadPass = pb.SecurePassword;
            }
        }

        #endregion
    }
}
