/*
 * Drives the configuration dialog: OK and Cancel broadcast NotifyAction.Save or
 * NotifyAction.Revert through the MvvmLight messenger to each page view model registered for it,
 * then close the window given as the command parameter.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

using GalaSoft.MvvmLight.Messaging;


namespace ImagePal.ViewModel
{
    public class CfgSettingsMainViewModel : ViewModelBase
    {
        #region Properties

        public String Title
        {
            get { return "Configuration Options"; }
        }

        public ICommand OK { get; private set; }
        public ICommand Cancel { get; private set; }
        public ICommand Closing { get; private set; }
        #endregion

        #region Constructor

        public CfgSettingsMainViewModel()
        {
            OK     = new RelayCommand<Object>(OnOK);
            Cancel = new RelayCommand<Object>(OnCancel);
            Closing= new RelayCommand<CancelEventArgs>(OnClosing);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The Save broadcast comes first, so every page has copied its fields into the settings
        /// before CfgSettings.Default.Save runs; a parameter that is not a Window just skips
        /// closing.
        /// </summary>
        private void OnOK( Object obj )
        {
            Messenger.Default.Send(NotifyAction.Save);

            CfgSettings.Default.Save();
            if ( obj is Window )
            {
                (obj as Window).Close();
            }
        }

        private void OnCancel( Object obj )
        {
            Messenger.Default.Send(NotifyAction.Revert);

            if ( obj is Window )
            {
                (obj as Window).Close();
            }
        }

        private void OnClosing( CancelEventArgs e )
        {
            // This view model is not a Window, so only the Revert broadcast happens and no second
            // Close is called; setting e.Cancel to false lets the close go ahead.
            OnCancel(this);
            e.Cancel = false;
        }

        #endregion

        #region Enum Types

        public enum NotifyAction
        {
            Save,
            Revert,
        }

        #endregion
    }
}
