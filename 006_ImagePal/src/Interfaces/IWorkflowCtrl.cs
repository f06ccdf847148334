/*
 * Declares the contract for one workflow in the application. Callers can reach its category view
 * models, compare filter, main window, expander control and target information, and read the most
 * recent target and reference XML as in-memory streams. It also offers operations to run the
 * analysis, refresh the compare filter, name a report, switch tab visibility and displayed data,
 * react to expand, collapse and select events, and save images to a zip file.
 */
using System.Windows;
using System.Windows.Controls;
using ImageInfo;
using ImagePal.ViewModel;

namespace ImagePal.Interfaces
{
    public interface IWorkflowCtrl
    {
        /// <summary>
        /// Summary and recommendations are get-only here, while the category view models below also
        /// expose setters for callers.
        /// </summary>
        SummaryBaseViewModel    SummaryViewModel        { get; }
        RecommendationsBaseViewModel RecommendationsViewModel { get; }

        AdvisoriesViewModel     AdvisoriesViewModel     { get; set; }
        DriversViewModel        DriversViewModel        { get; set; }
        SecurityViewModel       SecurityViewModel       { get; set; }
        FirmwareViewModel       FirmwareViewModel       { get; set; }
        BiosSettingsViewModel   BiosSettingsViewModel   { get; set; }
        QfeViewModel            QfeViewModel            { get; set; }
        SoftwareViewModel       SoftwareViewModel       { get; set; }
        CompareFilter           CmpFilter               { get; }
        MainWindow              MainWnd                 { get; }

        System.IO.MemoryStream  LastXmlTarget           { get; }
        System.IO.MemoryStream  LastXmlReference        { get; }
        System.IO.MemoryStream  LastXmlReferenceCDS     { get; }

        bool                    TargetIsThisComputer    { get; }

        TargetInformation       TargetInfo              { get; set; }

        Expander                ExpanderCtrl            { get; }

        WorkFlow                WorkFlow                { get; }

        bool                    AnalysisCompleted       { get; }

        void                    Analyze();
        void                    SetCompareFilterDataContext();
        /// <summary>
        /// The sender defaults to null, so callers can invoke this without an event source.
        /// </summary>
        void                    UpdateCompareFilterViews(object sender = null);
        string                  DefaultReportName();
        /// <summary>
        /// Because of params, callers may pass any number of view models, including none.
        /// </summary>
        void                    SetTabsVisibility(Visibility visibility, params TRBaseViewModel[] applyToViewModels);
        /// <summary>
        /// With the default of true, a call without arguments asks for the data to be shown.
        /// </summary>
        void                    SetDisplayData(bool showData = true);
        void                    AdditionalDownloads();
        void                    OnCollapsed();
        void                    OnExpanded();
        void                    OnSelected(bool show = true);
        void                    SaveMyImageAndGoldenImageToZip(string filename);
    }
}
