namespace ImagePal
{
    using System.Windows;
    using System.Windows.Controls;
    using ImageInfo;

    /// <summary>
    /// Interaction logic for TabSummaryAnalysis.xaml
    /// </summary>
    public partial class TabSummaryAnalysis : TabSummary
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TabSummaryAnalysis" /> class.
        /// </summary>
        public TabSummaryAnalysis()
        {
            // InitializeComponent must run first so the named elements and the click handlers from
            // the markup are wired before the view model and main window are assigned.
            this.InitializeComponent();
            // The cast assumes the application's main window is a MainWindow; another window type
            // throws an InvalidCastException here.
            this.MainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
            // The view model comes from the locator shared by all summary tabs, so every instance
            // of this tab works against the same summary view model.
            this.ViewModel = ViewModelLocator.SummaryAnalyzeImage;
        }

        /// <summary>
        /// Handles the click on the missing and out-of-date software entries.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="routedEventArgs">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void OnClickMissingAndOutOfDateSoftware(object sender, RoutedEventArgs routedEventArgs)
        {
            // When the reference image reports FromHP, clicks go to the recommendations list
            // instead of the per-category analysis view, and the early return keeps both from
            // running.
            if (TRService.Default.ReferenceGeneralInfo.FromHP)
            {
                ViewModelLocator.RecommendationsAnalyzeImage.SelectFirstItemInCategoryFunc(RecommendationCategory.Software);
                return;
            }

            // Passing null selects no particular item; the analysis view decides what that means.
            ViewModelLocator.AnalyzeImageSoftware.SelectItem(null);
        }

        /// <summary>
        /// Handles the click on the missing and out-of-date driver entries.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="routedEventArgs">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void OnClickMissingAndOutOfDateDrivers(object sender, RoutedEventArgs routedEventArgs)
        {
            // Same branching as the software handler: the recommendations category for FromHP
            // references, otherwise the drivers analysis view.
            if (TRService.Default.ReferenceGeneralInfo.FromHP)
            {
                ViewModelLocator.RecommendationsAnalyzeImage.SelectFirstItemInCategoryFunc(RecommendationCategory.Drivers);
                return;
            }

            // Both the "Missing drivers" and "Out-of-date drivers" rows end here, so the two lists
            // share one destination.
            ViewModelLocator.AnalyzeImageDrivers.SelectItem(null);
        }

        /// <summary>
        /// Handles the click on the BIOS out-of-date entries.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="routedEventArgs">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void OnClickBiosOutOfDate(object sender, RoutedEventArgs routedEventArgs)
        {
            // The BIOS settings view is reached through the BiosAttribute recommendation category
            // when the reference is FromHP.
            if (TRService.Default.ReferenceGeneralInfo.FromHP)
            {
                ViewModelLocator.RecommendationsAnalyzeImage.SelectFirstItemInCategoryFunc(RecommendationCategory.BIOS);
                return;
            }

            // The second argument is passed only for BIOS settings; the other analysis views take
            // just the item.
            ViewModelLocator.AnalyzeImageBiosSettings.SelectItem(null, true);
        }

        /// <summary>
        /// Handles the click on the missing QFEs entry.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="routedEventArgs">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void OnClickMissingQfes(object sender, RoutedEventArgs routedEventArgs)
        {
            // This entry is a TextBlock with MouseUp only, so it has no keyboard-reachable button
            // unlike the other rows.
            if (TRService.Default.ReferenceGeneralInfo.FromHP)
            {
                ViewModelLocator.RecommendationsAnalyzeImage.SelectFirstItemInCategoryFunc(RecommendationCategory.QFEs);
                return;
            }

            ViewModelLocator.AnalyzeImageQfes.SelectItem(null);
        }

        /// <summary>
        /// Handles the click on the BIOS setup password not set entry.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="routedEventArgs">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void OnClickBiosSetupPasswordNotSet(object sender, RoutedEventArgs routedEventArgs)
        {
            // Without FromHP this handler does nothing, so the password button has no effect for
            // other reference images.
            if (TRService.Default.ReferenceGeneralInfo.FromHP)
            {
                ViewModelLocator.RecommendationsAnalyzeImage.SelectFirstItemInCategoryFunc(RecommendationCategory.BIOSPassword);
            }
        }

        /// <summary>
        /// Handles the click on the out-of-date firmware entries.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="routedEventArgs">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void OnClickOutOfDateFirmware(object sender, RoutedEventArgs routedEventArgs)
        {
            // Firmware follows the same rule: the recommendations category for FromHP references,
            // otherwise the firmware analysis view.
            if (TRService.Default.ReferenceGeneralInfo.FromHP)
            {
                ViewModelLocator.RecommendationsAnalyzeImage.SelectFirstItemInCategoryFunc(RecommendationCategory.Firmware);
                return;
            }

            ViewModelLocator.AnalyzeImageFirmware.SelectItem(null);
        }
    }
}
