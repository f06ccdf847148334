/*
 * Holds the editable unpack settings for one page of the configuration dialog: the unpack folder
 * and the folder layout option, with a sample path in PreviewText. Under the Legacy option the
 * shown folder and the preview are built from the download folder instead. The page therefore
 * tracks that folder, first from the download page's preview at construction and then from each
 * DownloadFolderChangeMessage. Revert loads and Save writes Properties.Settings.Default when
 * CfgSettingsMainViewModel broadcasts NotifyAction.
 */
using System;
using System.IO;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using ImageInfo;

using ImagePal.Common;
using HPIAResources;



namespace ImagePal.ViewModel
{
    public class CfgSettingsUnpackViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// This is the download folder as known to this page; it is never saved here, only shown
        /// under the Legacy option.
        /// </summary>
        private String _DownloadFolder;
        private String _UnpackFolder;
        private CfgSettings.UnpackOption _UnpackOption;

        #endregion

        #region Constructor

        public CfgSettingsUnpackViewModel()
        {
            // Seeded from the stored setting so the field holds a folder before the download page
            // is asked below.
            _DownloadFolder = Properties.Settings.Default.DownloadFolder;
            RestoreDefaults = new RelayCommand(OnRestoreDefaults);
            Browse = new RelayCommand(OnBrowse);
            Revert();
            Messenger.Default.Register<CfgSettingsMainViewModel.NotifyAction>(
                this,
                OnNotify);

            Messenger.Default.Register<DownloadFolderChangeMessage>(
                this,
                OnNewDownloadFolder);
            
            // The download page view model comes from the service locator, and its
            // DownloadFolderPreview replaces the seeded folder. This preview may include the
            // appended subfolders, while later messages carry the bare folder.
            CfgSettingsDownloadViewModel dwnldVM = CommonServiceLocator.ServiceLocator.Current.GetInstance<CfgSettingsDownloadViewModel>();
            OnNewDownloadFolder(new DownloadFolderChangeMessage(dwnldVM.DownloadFolderPreview));
        }

        #endregion

        #region Properties

        public String UnpackFolder
        {
            get
            {
                // Under Legacy the getter returns the download folder, while the setter still
                // writes _UnpackFolder, so the separate folder is kept and saved whichever option
                // is shown.
                return ( _UnpackOption == CfgSettings.UnpackOption.Legacy) ? _DownloadFolder : _UnpackFolder;
            }
            set
            {
                Set( () => UnpackFolder, ref _UnpackFolder, value);
                RaisePropertyChanged(()=>PreviewText);
            }
        }

        public Boolean IsBrowseEnable
        {
            // Browsing is enabled only when the folder is not taken from the download folder.
            get { return _UnpackOption != CfgSettings.UnpackOption.Legacy; }
        }

        public Boolean UnpackOptionLegacy
        {
            get 
            { 
                return _UnpackOption == CfgSettings.UnpackOption.Legacy; 
            }
            set  
            { 
                // Each of the three option setters acts only on true and raises every property
                // that depends on _UnpackOption.
                if ( value )
                {
                    _UnpackOption = CfgSettings.UnpackOption.Legacy;
                    RaisePropertyChanged(() => UnpackOptionLegacy);
                    RaisePropertyChanged(() => IsBrowseEnable);
                    RaisePropertyChanged(() => UnpackFolder);
                    RaisePropertyChanged(()=>PreviewText);
                }
            }
        }

        public Boolean UnpackOptionSeparateBySoftpaqIDs
        {
            get 
            { 
                return _UnpackOption == CfgSettings.UnpackOption.SeparateBySoftpaqIDs; 
            }
            set  
            { 
                if ( value )
                {
                    _UnpackOption = CfgSettings.UnpackOption.SeparateBySoftpaqIDs;
                    RaisePropertyChanged(() => UnpackOptionSeparateBySoftpaqIDs);
                    RaisePropertyChanged(() => IsBrowseEnable);
                    RaisePropertyChanged(() => UnpackFolder);
                    RaisePropertyChanged(()=>PreviewText);
                }
            }
        }

        public Boolean UnpackOptionSeparateBySoftpaqNames
        {
            get 
            { 
                return _UnpackOption == CfgSettings.UnpackOption.SeparateFoldersBySoftpaqNames; 
            }
            set  
            { 
                if ( value )
                {
                    _UnpackOption = CfgSettings.UnpackOption.SeparateFoldersBySoftpaqNames;
                    RaisePropertyChanged(() => UnpackOptionSeparateBySoftpaqNames);
                    RaisePropertyChanged(() => IsBrowseEnable);
                    RaisePropertyChanged(() => UnpackFolder);
                    RaisePropertyChanged(()=>PreviewText);
                }
            }
        }

        public String PreviewText
        {
            get
            {
                // With download folder D:\Files and unpack folder E:\Out, Legacy gives
                // D:\Files\spXXXXX. SeparateBySoftpaqIDs gives E:\Out, then Strings.CATEGORY, then
                // spXXXXX. The last option adds Strings.SOFTPAQ_NAME before spXXXXX.
                if (_UnpackOption == CfgSettings.UnpackOption.Legacy)
                    return Path.Combine(_DownloadFolder, "spXXXXX");
                else if (_UnpackOption == CfgSettings.UnpackOption.SeparateBySoftpaqIDs)
                    return Path.Combine(_UnpackFolder, Strings.CATEGORY, @"spXXXXX");
                else
                    return Path.Combine(_UnpackFolder, Strings.CATEGORY, Strings.SOFTPAQ_NAME, "spXXXXX");
            }
        }

        public ICommand RestoreDefaults { get; private set; }
        public ICommand Browse { get; private set; }

        #endregion

        #region Private Methods

        /// <summary>
        /// Only the unpack folder and option are written; the download folder is saved by the
        /// download page.
        /// </summary>
        private void Save()
        {
            Properties.Settings.Default.UnpackFolder = _UnpackFolder;
            Properties.Settings.Default.UnpackOption = (uint)_UnpackOption;
        }

        private void Revert()
        {
            _UnpackFolder = Properties.Settings.Default.UnpackFolder;
            _UnpackOption = (CfgSettings.UnpackOption)(int)Properties.Settings.Default.UnpackOption;
            // A stored number greater than SeparateFoldersBySoftpaqNames falls back to Legacy.
            if ((int)(_UnpackOption) >= (int)(CfgSettings.UnpackOption.SeparateFoldersBySoftpaqNames + 1))
            {
                _UnpackOption = CfgSettings.UnpackOption.Legacy;
            }
            // The view is told of every reverted field.
            RaisePropertyChanged(string.Empty);
        }

        private void OnRestoreDefaults()
        {
            // Uses the setters so the folder, the option flags, the browse state and the preview
            // all refresh.
            UnpackFolder = Properties.Settings.Default.Properties["UnpackFolder"].DefaultValue.ToString();
            UnpackOptionLegacy = true;
        }

        private void OnBrowse()
        {
            String folder = FileDialog.GetSaveFolder(Strings.UNPACK_DIRECTORY);
            // A null or empty result leaves the folder as it was.
            if ( !String.IsNullOrEmpty(folder) )
            {
                UnpackFolder = folder;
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

        /// <summary>
        /// Only the download folder changes here. UnpackFolder and PreviewText are raised because
        /// both read it under Legacy.
        /// </summary>
        private void OnNewDownloadFolder(DownloadFolderChangeMessage msg)
        {
            _DownloadFolder = msg.FolderName;
            RaisePropertyChanged(()=>UnpackFolder);
            RaisePropertyChanged(()=>PreviewText);
        }
                
        #endregion
    }
}
