/*
 * Lets the configuration dialog edit the number of parallel downloads, offering the fixed choices
 * in ThreadSelections and keeping the value between 1 and MAX_THREAD_COUNT. It loads the value on
 * construction and on the Revert broadcast from CfgSettingsMainViewModel, and writes it back on
 * the Save broadcast.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

using GalaSoft.MvvmLight.Messaging;





namespace ImagePal.ViewModel
{
	public class CfgSettingsThreadViewModel : ViewModelBase
	{
        /// <summary>
        /// Upper bound for every clamp below, taken from ImageInfo.WebDownloadJob.ConnectionLimit.
        /// </summary>
        public static readonly UInt32   MAX_THREAD_COUNT = ImageInfo.WebDownloadJob.ConnectionLimit;
        private static readonly UInt32[] _ThreadSelections = new UInt32[] {1,2,3,4,5};

        #region Fields

        private UInt32    _MaxDownloadNum;

        #endregion

        #region Constructor

        public CfgSettingsThreadViewModel()
        {
            this.RestoreDefaults     = new RelayCommand(this.OnRestoreDefaults);
            Revert();
            Messenger.Default.Register<CfgSettingsMainViewModel.NotifyAction>(
                this,
                OnNotify);
        }

        #endregion

        #region Properties

        public UInt32 MaxDownloadNum
        {
            get
            {
                return _MaxDownloadNum;
            }
            set
            {
                Set(()=>MaxDownloadNum, ref _MaxDownloadNum, value);
            }
        }

        public UInt32[] ThreadSelections
        {
            get { return _ThreadSelections; }
        }

        public ICommand RestoreDefaults  { get; private set; }
        #endregion

        #region Private Methods

        private void Save()
        {
            // Clamps into the range 1 to MAX_THREAD_COUNT: if that limit were 4, a value of 0 is
            // saved as 1 and 7 is saved as 4.
            Properties.Settings.Default.MaxDownloadNum = Math.Max( 1, Math.Min(_MaxDownloadNum, MAX_THREAD_COUNT) );
        }

        private void Revert()
        {
            // Revert uses the property setter instead of the field, so the view is told when the
            // value changes.
            MaxDownloadNum = Math.Max(1, Math.Min(Properties.Settings.Default.MaxDownloadNum, MAX_THREAD_COUNT) );
        }

        private void OnRestoreDefaults()
        {
            // The value is set to 1 first, so an unparsable default, or a default of 0 or 1,
            // leaves it at 1. A parsable default above 1 is capped at MAX_THREAD_COUNT; for
            // example, "3" gives 3 when the limit allows it.
            MaxDownloadNum = 1;
            String maxDownloadNum = Properties.Settings.Default.Properties["MaxDownloadNum"].DefaultValue.ToString();
            UInt32 uiVal;
            if ( UInt32.TryParse(maxDownloadNum, out uiVal) )
            {
                if ( uiVal > 1 )
                {
                    MaxDownloadNum = Math.Min( uiVal, MAX_THREAD_COUNT );
                }
            }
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

        #endregion
    }
}
