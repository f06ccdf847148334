using System.Data;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using ImageInfo;

namespace ImagePal.ViewModel
{
    /// <summary>
    /// Base of the result tabs' view models: whether the tab and its content show, whether it has
    /// data, the compare filter and search text its grid is filtered by, its CSV export, and the
    /// row another view asks it to select.
    /// </summary>
    public abstract class TRBaseViewModel : ViewModelBase
    {
        /// <summary>
        /// Token of the message that asks the current workflow to rebuild the filtered grids.
        /// </summary>
        public static readonly object FilterChangeNotificationToken = new object();

        /// <summary>
        /// Tokens of the messages a result view model sends to its view.
        /// </summary>
        public static class MessageType
        {
            public static readonly object SelectItem = new object();
        }

        private Visibility _uiVisibility = Visibility.Collapsed;
        private Visibility _contentVisibility = Visibility.Collapsed;
        private bool _hasData;
        private bool _isSelected;
        private string _lastSearchText = string.Empty;
        private CompareFilter _filter;

        /// <summary>
        /// A view model that can't export (canExport false) has no ExportToCsvCommand, so the main
        /// window's export stays off while its tab is selected.
        /// </summary>
        protected TRBaseViewModel(bool canExport)
        {
            if (canExport)
            {
                ExportToCsvCommand = new RelayCommand(OnExportToCsv, () => HasData);
            }
            SearchCommand = new RelayCommand<string>(OnSearch);
        }

        public RelayCommand ExportToCsvCommand { get; }

        public RelayCommand<string> SearchCommand { get; }

        public Visibility UiVisibility
        {
            get { return _uiVisibility; }
            set { Set(() => UiVisibility, ref _uiVisibility, value); }
        }

        public Visibility ContentVisibility
        {
            get { return _contentVisibility; }
            set { Set(() => ContentVisibility, ref _contentVisibility, value); }
        }

        public bool HasData
        {
            get { return _hasData; }
            set { Set(() => HasData, ref _hasData, value); }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { Set(() => IsSelected, ref _isSelected, value); }
        }

        /// <summary>
        /// Raised on every set, also of the same filter, so that the tab's filter check boxes
        /// re-read flags changed in code before SetCompareFilterDataContext hands it on again.
        /// </summary>
        public CompareFilter Filter
        {
            get { return _filter; }
            set { _filter = value; RaisePropertyChanged(() => Filter); }
        }

        /// <summary>
        /// The text the grid is searched for; empty shows every row the filter lets through.
        /// </summary>
        public string LastSearchText
        {
            get { return _lastSearchText; }
            set { Set(() => LastSearchText, ref _lastSearchText, value ?? string.Empty); }
        }

        /// <summary>
        /// True when a search refilters this view model alone, false when it goes to the workflow,
        /// which refilters all of its grids with the shared compare filter.
        /// </summary>
        protected bool UseFilterChangedOnSearch { get; set; }

        /// <summary>
        /// The row a SelectItem message asks the view to select; null selects none.
        /// </summary>
        public DataRow SelectItemTarget { get; protected set; }

        public abstract void SetDisplayData(string filters);

        public abstract void OnExportToCsv();

        protected virtual void OnFilterChanged()
        {
            SetDisplayData(null);
        }

        private void OnSearch(string text)
        {
            LastSearchText = text;
            if (UseFilterChangedOnSearch)
            {
                OnFilterChanged();
            }
            else
            {
                Messenger.Default.Send(new NotificationMessage(this, string.Empty), FilterChangeNotificationToken);
            }
        }
    }
}
