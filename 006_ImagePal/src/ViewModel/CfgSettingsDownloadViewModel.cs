/*
 * Keeps an editable copy of the download settings (folder, folder layout option and product-name
 * subfolder flag) for one page of the configuration dialog, and builds a sample path from them.
 * Revert loads the values from Properties.Settings.Default in the constructor. Save writes them
 * back. Both run when CfgSettingsMainViewModel broadcasts a NotifyAction through the MvvmLight
 * messenger. Each folder change is also broadcast as a DownloadFolderChangeMessage so the unpack
 * page can follow it. Every edit raises PreviewText so the sample path stays current.
 */
using System;
using System.IO;
using System.Windows.Input;
using System.Linq.Expressions;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using ImageInfo;

using ImagePal.Common;
using HPIAResources;




namespace ImagePal.ViewModel
{
    public class CfgSettingsDownloadViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// These are working copies the page edits; they reach the stored settings only when Save
        /// runs.
        /// </summary>
        private String _DownloadFolder;
        private CfgSettings.DownloadOption _DownloadOption;
        private Boolean _DownloadFolderAppendProductName;

        #endregion

        #region Constructor

        /// <summary>
        /// Commands are built and fields loaded before the messenger registration, so the page
        /// already holds the stored values when the first Save or Revert broadcast arrives.
        /// </summary>
        public CfgSettingsDownloadViewModel()
        {
            RestoreDefaults = new RelayCommand(OnRestoreDefaults);
            Browse = new RelayCommand(OnBrowse);
            
            Revert();
            Messenger.Default.Register<CfgSettingsMainViewModel.NotifyAction>(
                this,
                OnNotify);
        }

        #endregion

        #region Properties
        
        /// <summary>
        /// Builds the sample folder by appending fixed parts to the chosen folder. With folder
        /// D:\Files, the flag on and SeparateFoldersByNames chosen, the result is D:\Files\Product
        /// Name followed by Strings.SOFTPAQ_NAME. With SingleFolder and the flag off it is D:\Files
        /// unchanged.
        /// </summary>
        public String DownloadFolderPreview
        {
            get
            {
                String folder = _DownloadFolder;

                if ( _DownloadFolderAppendProductName )
                {
                    folder = Path.Combine(folder, "Product Name"); 
                }

                if (_DownloadOption == CfgSettings.DownloadOption.SeparateFoldersByNames)
                {
                    folder = Path.Combine( folder, Strings.SOFTPAQ_NAME) ;
                }

                return folder;
            }
        }

        public String DownloadFolder 
        {
            get
            {
                return _DownloadFolder;
            }
            set
            {
                // The change message is sent on every assignment, even when Set finds the value
                // equal and raises nothing. It carries the bare folder, without the parts the
                // preview adds.
                Set(() => DownloadFolder, ref _DownloadFolder, value);
                DownloadFolderChangeMessage msg = new DownloadFolderChangeMessage(_DownloadFolder);
                Messenger.Default.Send<DownloadFolderChangeMessage>(msg);
                RaisePropertyChanged(()=>PreviewText);
            }
        }

        public Boolean DownloadOptionSingleFolder
        {
            get
            {
                return _DownloadOption == CfgSettings.DownloadOption.SingleFolder;
            }
            set
            {
                // Only true is acted on, so assigning false leaves the option as it is; the other
                // option's getter reads the same field and turns false once this one is chosen.
                if ( value )
                {
                    _DownloadOption = CfgSettings.DownloadOption.SingleFolder;
                    RaisePropertyChanged(() => DownloadOptionSingleFolder);
                    // The notification carries the recomputed preview folder as its text.
                    Messenger.Default.Send(new NotificationMessage(DownloadFolderPreview));
                    RaisePropertyChanged(()=>PreviewText);
                }
            }
        }

        public Boolean DownloadOptionSeparateFoldersByNames
        {
            get
            {
                return _DownloadOption == CfgSettings.DownloadOption.SeparateFoldersByNames;
            }
            set
            {
                if (value)
                {
                    _DownloadOption = CfgSettings.DownloadOption.SeparateFoldersByNames;
                    RaisePropertyChanged(() => DownloadOptionSeparateFoldersByNames);
                    Messenger.Default.Send(new NotificationMessage(DownloadFolderPreview));
                    RaisePropertyChanged(()=>PreviewText);
                }
            }
        }

        public Boolean DownloadFolderAppendProductName
        {
            get
            {
                return _DownloadFolderAppendProductName;
            }
            set
            {
                Set(()=>DownloadFolderAppendProductName, ref _DownloadFolderAppendProductName, value);
                Messenger.Default.Send(new NotificationMessage(DownloadFolderPreview));
                RaisePropertyChanged(()=>PreviewText);
            }
        }

        public String PreviewText
        {
            get
            {
                // Adds a fixed sample file name; for example, D:\Files gives D:\Files\spXXXXX.exe.
                return Path.Combine(DownloadFolderPreview, "spXXXXX.exe");
            }
        }

        public ICommand RestoreDefaults { get; private set; }
        public ICommand Browse { get; private set; }

        #endregion

        #region Private Methods

        /// <summary>
        /// Copies the working fields into the settings object, storing the enum as its unsigned
        /// number. Nothing here calls a save; CfgSettingsMainViewModel calls
        /// CfgSettings.Default.Save after the broadcast.
        /// </summary>
        private void Save()
        {
            Properties.Settings.Default.DownloadFolder = _DownloadFolder;

            Properties.Settings.Default.DownloadOption = (uint)_DownloadOption;

            Properties.Settings.Default.DownloadFolderAppendProductName = _DownloadFolderAppendProductName;
        }

        private void Revert()
        {
            _DownloadFolder = Properties.Settings.Default.DownloadFolder;

            _DownloadOption = (CfgSettings.DownloadOption)(int)Properties.Settings.Default.DownloadOption;
            // A stored number greater than SeparateFoldersByNames is out of range for this page
            // and falls back to SingleFolder.
            if ((int)(_DownloadOption) >= (int)(CfgSettings.DownloadOption.SeparateFoldersByNames + 1))
            {
                _DownloadOption = CfgSettings.DownloadOption.SingleFolder;
            }

            _DownloadFolderAppendProductName = Properties.Settings.Default.DownloadFolderAppendProductName;
            // The view is told of every reverted field.
            RaisePropertyChanged(string.Empty);
        }

        private void OnRestoreDefaults()
        {
            // Goes through the public setters, so the change message, the option notification and
            // the preview updates all fire as if the user had made these edits. The folder default
            // comes from the settings metadata, not from the saved value.
            DownloadFolder = Properties.Settings.Default.Properties["DownloadFolder"].DefaultValue.ToString();
            DownloadOptionSingleFolder = true;
            DownloadFolderAppendProductName = false;
        }

        private void OnBrowse()
        {
            String folder = FileDialog.GetSaveFolder("Download Folder");
            
            // A null or empty result leaves the current folder as it was.
            if ( !String.IsNullOrEmpty(folder) )
            {
                DownloadFolder = folder;
            }
        }

        /// <summary>
        /// Receives the dialog-wide Save and Revert broadcasts; any other value is ignored.
        /// </summary>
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
