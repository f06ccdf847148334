/*
 * Compares a target configuration with a reference configuration. Each side can be a file path,
 * this computer captured through a modal progress window, or a reference obtained through
 * GetConfigFromHP. The comparison runs area by area on a worker thread, and the class then builds
 * recommendations and shows the result tabs. The intended order is LoadTargetBaseConfigs to obtain
 * StreamReaders, then a DoAnalysis overload, which brackets the work with AnalysisBegin and
 * AnalysisEnd. Analyze sets the static TRBase.WorkFlow, which GetConfigFromHP reads when it checks
 * platform support, so Analyze must run before any reference is fetched. Most failures are
 * reported through PopupMsg with an exit code rather than thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using HPIAResources;
using ImageInfo;
using ImagePal.Common;
using ImagePal.Interfaces;
using ImagePal.Properties;
using ImagePal.ViewModel;

namespace ImagePal
{
    /// <summary>
    /// Abstract base for a workflow. The per-area view model properties must be assigned before any
    /// comparison or recommendation step, because most of them are dereferenced without null
    /// checks.
    /// </summary>
    public abstract class WorkFlowCtrl : ViewModelBase, IWorkflowCtrl
    {
        public WfBaseViewModel WorkflowViewModel { get; protected set; }
        public AdvisoriesViewModel AdvisoriesViewModel { get; set; }
        public DriversViewModel DriversViewModel { get; set; }
        public SecurityViewModel SecurityViewModel { get; set; }
        public FirmwareViewModel FirmwareViewModel { get; set; }
        public BiosSettingsViewModel BiosSettingsViewModel { get; set; }
        public QfeViewModel QfeViewModel { get; set; }
        public SoftwareViewModel SoftwareViewModel { get; set; }
        public RecommendationsBaseViewModel RecommendationsViewModel { get; set; }
        public SummaryBaseViewModel SummaryViewModel { get; set; }
        /// <summary>
        /// Result-tab view models that SetTabsVisibility walks. This class only reads the list.
        /// </summary>
        protected List<TRBaseViewModel> _resultTabsViewModels = new List<TRBaseViewModel>();
        protected List<TabItem> TabItems = new List<TabItem>();
        protected TabItem LastSelectedTab { get; private set; }
        public CompareFilter CmpFilter { get; private set; }
        public MainWindow MainWnd { get; private set; }
        /// <summary>
        /// UTF-8 copies of the last single-pair analysis, owned by this instance.
        /// SaveLastTargetReferenceXmls disposes the previous copy before replacing it, and
        /// SaveMyImageAndGoldenImageToZip writes these streams into a zip.
        /// </summary>
        public MemoryStream LastXmlTarget { get; private set; }
        public MemoryStream LastXmlReference { get; private set; }
        public MemoryStream LastXmlReferenceCDS { get; private set; }
        public bool TargetIsThisComputer { get; private set; }
        public TargetInformation TargetInfo { get; set; }
        /// <summary>
        /// Static, so one locator is shared by every workflow instance. AnalysisEnd broadcasts its
        /// Main view model.
        /// </summary>
        protected static readonly ViewModelLocator Locator = new ViewModelLocator();
        public Expander ExpanderCtrl { get; protected set; } = null;
        public Grid GridSelections { get; protected set; } = null;
        public Grid GridSelectionsSummary { get; protected set; } = null;
        public ImageInfo.WorkFlow WorkFlow { get; private set; }
        public bool AnalysisCompleted { get; private set; }
        public WebRequestParam RequestParam { get; private set; }
        /// <summary>
        /// Index of the target/reference pair that the array overload of DoAnalysis is currently
        /// comparing. After the loop it keeps the last index it reached.
        /// </summary>
        public int MultiRefsCurrentIdx { get; protected set; } = 0;

        /// <summary>
        /// Only stores collaborators. TargetIsThisComputer stays false until
        /// GetRecommendations(StreamReader, …) decides it from the target text.
        /// </summary>
        protected WorkFlowCtrl(ImageInfo.WorkFlow workFlow, MainWindow mainWnd)
        {
            WorkFlow = workFlow;
            CmpFilter = new CompareFilter();
            RequestParam = new WebRequestParam(WorkFlow, false);
            MainWnd = mainWnd;
            TargetIsThisComputer = false;
        }

        /// <summary>
        /// Clears the completed flag and publishes this workflow in the static TRBase.WorkFlow.
        /// Overrides should call this first, since GetConfigFromHP passes that static to
        /// SupportedPlatforms.IsSupported.
        /// </summary>
        public virtual void Analyze()
        {
            AnalysisCompleted = false;
            TRBase.WorkFlow = WorkFlow;
        }
        internal virtual void TargetReferenceKey(TRKey targetRefKey) { }
        public virtual void ContentRendered() { }

        public virtual void AppUpdateDownloadCompleted() { }

        public virtual string DefaultReportName()
        {
            // Empty until GetRecommendations(StreamReader, …) has built TargetInfo; after that it
            // is the product name of the analysed target.
            return TargetInfo == null ? string.Empty : TargetInfo.ProductName;
        }

        protected virtual void OnGetDataView(TRBase TR, DataView dvTarget, DataView dvReference) { }
        public virtual void OnTargetConfigurationChanged() { }


        // utility function to change the visibility of the result tabs for all recommendation types view models within this work flow
        public void SetTabsVisibility(Visibility visibility, params TRBaseViewModel[] applyToViewModels)
        {
            foreach (var ti in _resultTabsViewModels)
            {
                // An empty argument list means every result tab. Otherwise only the tabs found in
                // the argument list change, and the rest keep their visibility.
                if (applyToViewModels.Length <1 || Array.Find(applyToViewModels, (eti => eti == ti)) != null)
                {
                    ti.UiVisibility = visibility;
                    ti.ContentVisibility = visibility;
                }
            }
        }

        public virtual void OnSelected(bool show = true)
        {
            // Before an analysis has completed, selecting the workflow hides every result tab. The
            // summary tab header stays visible with its content collapsed, so there is still
            // something to select.
            if (show && !WorkflowViewModel.IsAnalysisCompleted)
            {
                SetTabsVisibility(Visibility.Collapsed);
                if (SummaryViewModel != null)
                {
                    SummaryViewModel.UiVisibility = Visibility.Visible;
                    SummaryViewModel.ContentVisibility = Visibility.Collapsed;
                    // The summary is selected only when the supported-platforms tab is not, so
                    // selecting the summary does not take focus away from that tab.
                    SummaryViewModel.IsSelected = !WfBaseViewModel.IsSupportedPlatformsTabSelected;
                }
            }
            else
            {
                SetTabsVisibility(show ? Visibility.Visible : Visibility.Collapsed);
            }
            // The expander follows the show flag in both branches, whether or not analysis has
            // completed.
            if (ExpanderCtrl != null) ExpanderCtrl.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        public virtual void SetCompareFilterDataContext() { }

        public virtual void UpdateCompareFilterViews(object sender = null) { }
        public virtual void SetTabsDisplaydata(bool showData = true)
        {
            // With showData false nothing is rebuilt here. The HTML results are built from the
            // recommendations gathered by GetRecommendations, with the Silent setting passed
            // through.
            if (showData)
            {
                // get the recommendations
                RecommendationsViewModel.Recommendations.BuildHtmlResults(Settings.Default.Silent);
            }
        }
        public virtual void SetDisplayData(bool showData = true)
        {
            Logger.Default.WriteLine($"Setting up tabs, showData = {showData}");
            Logger.Default.Indent(true);
            // Compare filter views are refreshed only when data is shown, and before the tabs are
            // filled. The Indent(true)/Indent(false) pair keeps the log nesting balanced.
            if (showData) UpdateCompareFilterViews();
            SetTabsDisplaydata(showData);
            Logger.Default.Indent(false);
            Logger.Default.WriteLine("Tabs setup completed");
        }

        public virtual void AdditionalDownloads() { }

        protected virtual void GetRecommendations()
        {
            Logger.Default.WriteLine("Setting up recommendations");
            Logger.Default.Indent(true);
            // KB-driven softpaq overrides are applied before the per-area recommendation calls.
            // The knowledge base must already be initialised by KnowledgeBase.Init, as the
            // StreamReader overload does before calling this.
            Solutions.SoftpaqOverridesFromKB();
            SummaryViewModel.SystemInfo.GetRecommendations();
            SecurityViewModel.SecurityCenter.GetRecommendations();
            FirmwareViewModel.Firmware.GetRecommendations();
            SoftwareViewModel.SoftwareInstalled.GetRecommendations();
            QfeViewModel.Qfes.GetRecommendations();
            BiosSettingsViewModel.BiosSettings.GetRecommendations();
            DriversViewModel.DevicesInfo.GetRecommendations();
            AdvisoriesViewModel.Advisories.GetRecommendations();
            Logger.Default.Indent(false);
            Logger.Default.WriteLine("Recommendations setup completed");
        }

        /// <summary>
        /// Shows the capture window modally and returns its XML as a Unicode StreamReader. Returns
        /// null when the user cancels or when capture reports an error; the error case has already
        /// shown a popup.
        /// </summary>
        private StreamReader GetThisComputerConfig()
        {
            Logger.Default.WriteLine("Capturing of 'This Computer' configuration started");

            var title = Strings.CAPTURING_IMAGE_CONFIG;
            StringBuilder xmlOut = null;
            int langId = UILanguages.GetCurrentLangId();

            // The wait cursor covers both the dialog and the error popups, and is restored when
            // the using block exits.
            using (new WaitCursor())
            {
                try
                {
                    using (var captureProgressWnd = new ImageCaptureProgressWnd(title, langId, Settings.Default.SkipBIOSSettings))
                    {
                        captureProgressWnd.Owner = MainWnd;
                        captureProgressWnd.ShowDialog();
                        if (!captureProgressWnd.Cancelled)
                        {
                            xmlOut = captureProgressWnd.XMLOut;
                        }
                        else
                        {
                            Logger.Default.WriteLine("Capturing of 'This Computer' configuration cancelled");
                        }

                        // LastError is checked after XMLOut is taken, so a reported error wins
                        // even when some XML was produced. The throw sends it to the catch below
                        // for the popup.
                        if (!string.IsNullOrEmpty(captureProgressWnd.LastError))
                        {
                            throw new Exception(captureProgressWnd.LastError);
                        }

                        if (xmlOut != null)
                        {
                            // Invalid XML characters are stripped and the text is re-encoded as
                            // UTF-16, so the reader and its declared encoding agree. LoadConfig's
                            // file path does the same.
                            string xmlrdr = XmlHelper.RemoveInvalidChars(xmlOut.ToString());
                            byte[] byteArray = Encoding.Unicode.GetBytes(xmlrdr);
                            Logger.Default.WriteLine("Capturing of 'This Computer' configuration completed");
                            return new StreamReader(new MemoryStream(byteArray), Encoding.Unicode);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Default.HandledException(e);
                    // An unsupported-platform message gets its own exit code, chosen by substring
                    // match on the localised resource text. Any other failure is reported as a
                    // capture failure.
                    if (e.Message.Contains(HPIAResources.Strings.APP_MSG_UNSUPPORTED_PLATFORM))
                    {
                        PopupMsg.Show(e.Message, title, MessageBoxButton.OK, MessageBoxImage.Exclamation, ExitCode.EXIT_CODE_USR_ERR_CLIENT_NOT_ENTITLED_TO_CAPTURE);
                    }
                    else
                    {
                        PopupMsg.Show("Image capture failed (ImageCapture.exe): " + e.Message, title, MessageBoxButton.OK, MessageBoxImage.Hand, ExitCode.EXIT_CODE_USG_ERR_IMAGE_CAPTURE_FAILED);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Chooses the popup for a failed reference fetch. With UseLocalRef, one generic message
        /// covers every error. Otherwise EXCEPTION_BAD_CONFIGURATION asks whether to open the
        /// supported platforms list, and every other code gets a plain message.
        /// </summary>
        protected virtual void HandleGetConfigFromHPError(Exception e, BackgroundJob.ErrorEnum errorCode, string errMsgTitle)
        {
            if ( !Settings.Default.UseLocalRef )
            { 
                if (errorCode == BackgroundJob.ErrorEnum.EXCEPTION_BAD_CONFIGURATION)
                {
                    if (PopupMsg.Show(string.Format(Strings.ERR_CANT_FIND_IMAGE_HP_SHOW_PLATFORMS_FMT2, e.Message), errMsgTitle, MessageBoxButton.YesNo, MessageBoxImage.Question, ExitCode.EXIT_CODE_USG_ERR_REF_CONFIG_INVALID) == MessageBoxResult.Yes)
                    {
                        // Opens the supported platforms view by raising the menu item's Click
                        // event, as if the user had clicked it.
                        MainWnd.menuSupportedPlatforms.RaiseEvent((new RoutedEventArgs(MenuItem.ClickEvent)));
                    }
                }
                else
                {
                    PopupMsg.Show(string.Format(Strings.ERR_CANT_FIND_IMAGE_HP_FMT2, e.Message), errMsgTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk, ExitCode.EXIT_CODE_USG_ERR_REF_CONFIG_INVALID);
                }
            }
            else
            {
                PopupMsg.Show(string.Format(Strings.ERR_CANT_FIND_IMAGE_FMT2, e.Message), errMsgTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk, ExitCode.EXIT_CODE_USG_ERR_REF_CONFIG_INVALID);

            }
        }

        /// <summary>
        /// Returns the reference XML, and through xmlReferenceCDS its optional CDS companion,
        /// either from local files or from the download window. Returns null, with a popup already
        /// shown, on cancel or error. The out value is set to null first so every path leaves it
        /// assigned.
        /// </summary>
        protected StreamReader GetConfigFromHP(TRKey imageRefKey, out StreamReader xmlReferenceCDS)
        {
            string title = Strings.RETRIEVING_IMAGE_CONFIG_HP;
            StringBuilder xmlOut = null;
            StringBuilder xmlOutCDS = null;
            BackgroundJob.ErrorEnum errorCode = BackgroundJob.ErrorEnum.NONE;

            xmlReferenceCDS = null;

            using (new WaitCursor())
            {
                try
                {
                    // The support check runs before the UseLocalRef branch, so even local
                    // references must be for a supported key.
                    if (!SupportedPlatforms.IsSupported(imageRefKey, TRBase.WorkFlow, false))
                    {
                        // The code is set before throwing so that HandleGetConfigFromHPError can
                        // offer the supported platforms list.
                        errorCode = BackgroundJob.ErrorEnum.EXCEPTION_BAD_CONFIGURATION;
                        throw new Exception(Strings.APP_MSG_HPDOTCOM_CONFIGNOTFOUND);
                    }

                    if (Settings.Default.UseLocalRef)
                    {
                        // Local mode skips the download window. The CDS file is optional and
                        // opened only if it exists, while a missing main file throws into the
                        // catch with errorCode still NONE.
                        imageRefKey.LocalFilePaths(out var xml, out var xmlCDS);
                        if (File.Exists(xmlCDS)) xmlReferenceCDS = new StreamReader(xmlCDS);
                        return new StreamReader(xml);
                    }

                    using (var downloadProgressWnd = new HPRefDownloadProgressWnd(title, imageRefKey, RequestParam))
                    {
                        downloadProgressWnd.Owner = MainWnd;
                        downloadProgressWnd.ShowDialog();
                        if (!downloadProgressWnd.Cancelled)
                        {
                            xmlOut = downloadProgressWnd.XMLOut;
                            xmlOutCDS = downloadProgressWnd.XMLOutCDS;
                        }

                        // The error code is copied even after a cancel, so the handler sees what
                        // the window reported.
                        errorCode = downloadProgressWnd.ErrorCode;
                        if (!string.IsNullOrEmpty(downloadProgressWnd.LastError))
                        {
                            throw new Exception(downloadProgressWnd.LastError);
                        }

                        if (xmlOut != null)
                        {
                            // The CDS reader is built from the download's second output. Both
                            // conversions take the StringBuilder by ref.
                            xmlReferenceCDS = Utilities.ToStreamReader(ref xmlOutCDS);
                            return Utilities.ToStreamReader(ref xmlOut);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Default.HandledException(e);
                    HandleGetConfigFromHPError(e, errorCode, title);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the common KB stream and, through kbDataSpecific, the platform-specific one.
        /// With UseLocalKB no download happens and both are null. On cancel or error both are null
        /// as well, but the specific one is only assigned if the window was not cancelled.
        /// </summary>
        protected MemoryStream GetKBDataFromHP(TRKey imageRefKey, out MemoryStream kbDataSpecific)
        {
            string title = Strings.RETRIEVING_KB_FROM_HP;
            MemoryStream kbData = null;

            kbDataSpecific = null;

            using (new WaitCursor())
            {

                // Only the download path is guarded here. The local-KB case is handled by
                // KnowledgeBase.Init, which receives the UseLocalKB flag.
                if (!Settings.Default.UseLocalKB)
                {
                    try
                    {
                        using (var downloadProgressWnd = new HPKBDownloadProgressWnd(title, imageRefKey, false))
                        {
                            downloadProgressWnd.Owner = MainWnd;
                            downloadProgressWnd.ShowDialog();
                            if (!downloadProgressWnd.Cancelled)
                            {
                                kbData = downloadProgressWnd.CommonKB;
                                kbDataSpecific = downloadProgressWnd.PlatformSpecificKB;
                            }

                            if (!string.IsNullOrEmpty(downloadProgressWnd.LastError))
                            {
                                throw new Exception(downloadProgressWnd.LastError);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Default.HandledException(e);
                        PopupMsg.Show(Strings.ERR_CANT_GET_KB_FROM_HP + ": " + e.Message, title, MessageBoxButton.OK, MessageBoxImage.Hand, ExitCode.EXIT_CODE_USG_ERR_WEBCALL_FAILED);
                    }
                }
            }
            return kbData;
        }

        /// <summary>
        /// Derives the reference key from the other side's XML using the Analysis workflow, lets a
        /// subclass observe it through TargetReferenceKey, then fetches the reference for that key.
        /// </summary>
        protected virtual StreamReader GetConfigFromHP(StreamReader otherXML, out TRKey trKey, out StreamReader xmlReferenceCDS)
        {
            TRKey.Get(otherXML, out trKey, ImageInfo.WorkFlow.Analysis);
            TargetReferenceKey(trKey);
            return GetConfigFromHP(trKey, out xmlReferenceCDS);
        }

        /// <summary>
        /// Resolves one side. strSource is compared case-insensitively with the localised "this
        /// computer" and "from HP" labels; any other text is treated as a file path. With bLoad
        /// false it only classifies the source. With bLoad true it loads, and any failure ends up
        /// in error instead of being thrown.
        /// </summary>
        protected void LoadConfig(string strSource, out StreamReader xml, out StreamReader xmlCDS, out TRConfiguration.Source xmlSource, out string error, bool bLoad, StreamReader otherXML, bool otherIsBase, bool runCanCompare = true)
        {
            xmlSource = TRConfiguration.Source.FILE;
            bool isFile = false;
            TRKey trKey;
            error = null;

            xml = null;
            xmlCDS = null;

            // Example: if strSource equals CONFIGURATION_SOURCE_THIS_COMPUTER in any letter case,
            // xmlSource becomes NOT_FILE_THIS_COMPUTER; a path such as a file name falls through
            // and stays FILE.
            if (string.Compare(strSource, Strings.CONFIGURATION_SOURCE_THIS_COMPUTER, true) == 0)
            {
                xmlSource = TRConfiguration.Source.NOT_FILE_THIS_COMPUTER;
            }
            else if (string.Compare(strSource, Strings.CONFIGURATION_SOURCE_FROM_HP, true) == 0)
            {
                xmlSource = TRConfiguration.Source.NOT_FILE_FROM_HP;
            }

            if (bLoad)
            {
                try
                {
                    switch (xmlSource)
                    {
                        case TRConfiguration.Source.NOT_FILE_THIS_COMPUTER:
                            if (otherXML != null)
                            {
                                // The other side's key is read with the DriverPack workflow and
                                // paired with the key of the current machine, new TRKey(true).
                                TRKey.Get(otherXML, out var otherKey, ImageInfo.WorkFlow.DriverPack);
                                var currentPlatformKey = new TRKey(true);
                                if (runCanCompare)
                                {
                                    // Arguments are always ordered target key, then reference key.
                                    // otherIsBase is true while loading the target, so this
                                    // machine is passed first in that case.
                                    TRService.Default.CanCompare(otherIsBase? currentPlatformKey: otherKey, otherIsBase? otherKey: currentPlatformKey, Strings.ERR_CANCOMPARE_FMT2, out error);
                                }
                            }

                            // A failed CanCompare check leaves xml null and skips the capture
                            // entirely.
                            if (string.IsNullOrEmpty(error))
                            {
                                xml = GetThisComputerConfig();
                            }
                            break;
                        case TRConfiguration.Source.NOT_FILE_FROM_HP:
                            xml = GetConfigFromHP(otherXML, out trKey, out xmlCDS);
                            break;
                        default:
                            isFile = true;
                            using (StreamReader srReader = new StreamReader(strSource))
                            {
                                string xmlrdr = XmlHelper.RemoveInvalidChars(srReader.ReadToEnd());
                                byte[] byteArray = Encoding.Unicode.GetBytes(xmlrdr);
                                xml = new StreamReader(new MemoryStream(byteArray), Encoding.Unicode);
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Only file failures get the failed-to-open format, labelled by side.
                    // LoadTargetBaseConfigs later looks for ERR_FAILEDTOOPEN_TAG to tell this case
                    // apart.
                    if (isFile)
                    {
                        error = string.Format(Strings.ERR_FAILEDTOOPEN_FMT, otherIsBase ? Strings.LIST_HDR_TARGET_CONFIG2 : Strings.LIST_HDR_REFERENCE_CONFIG2, e.Message);
                    }
                    else
                    {
                        error = e.Message;
                    }
                }
            }
        }

        /// <summary>
        /// Loads both sides and returns true only when both readers exist. It first classifies both
        /// sources without loading, then rejects invalid combinations, then loads in a fixed
        /// schedule so each side can be checked against the one already loaded. All error popups
        /// are shown here.
        /// </summary>
        protected bool LoadTargetBaseConfigs(out StreamReader xmlTarget, out StreamReader xmlReference, out StreamReader xmlReferenceCDS, out TRConfiguration.Source targetSource, out TRConfiguration.Source baseSource, string strBase, bool runCanCompare = true)
        {
            bool sameConfigs = false;
            string strTarget = WorkflowViewModel.TargetText.Trim();
            xmlReference = null;
            xmlTarget = null;
            xmlReferenceCDS = null;

            // Classification-only passes (bLoad false). The other-side readers are still null at
            // this point, and error is always null afterwards.
            LoadConfig(strTarget, out xmlTarget, out xmlReferenceCDS, out targetSource, out var error, false, xmlReference, true, runCanCompare);
            LoadConfig(strBase, out xmlReference, out xmlReferenceCDS, out baseSource, out error, false, xmlTarget, false, runCanCompare);

            // Same text on both sides, in any letter case, means one configuration is loaded once
            // and then shared by both sides.
            sameConfigs = (string.Compare(strTarget, strBase, true) == 0);

            if (sameConfigs)
            {
                if (string.IsNullOrEmpty(strTarget))
                {
                    PopupMsg.Show(string.Format(Strings.ERR_EMPTY_CONFIGS, Strings.LIST_HDR_TARGET_CONFIG2, Strings.LIST_HDR_REFERENCE_CONFIG2), Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Asterisk, ExitCode.EXIT_CODE_USR_ERR_MISSING_ARGUMENT);
                    return false;
                }

                // Both sides downloaded is always rejected. Both sides as one file or this
                // computer is allowed only if the user confirms.
                if (targetSource == TRConfiguration.Source.NOT_FILE_FROM_HP)
                {
                    PopupMsg.Show(string.Format(Strings.ERR_BOTH_CONFIGS_HPDOTCOM, Strings.LIST_HDR_TARGET_CONFIG2, Strings.LIST_HDR_REFERENCE_CONFIG2, Strings.LIST_HDR_TARGET_CONFIG2, Strings.LIST_HDR_REFERENCE_CONFIG2), Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Asterisk, ExitCode.EXIT_CODE_USR_ERR_MISSING_ARGUMENT);
                    return false;
                }

                if (PopupMsg.Show(string.Format(Strings.ERR_BOTH_CONFIGS_SAME, Strings.LIST_HDR_TARGET_CONFIG2, Strings.LIST_HDR_REFERENCE_CONFIG2), Strings.APP_TITLE, MessageBoxButton.YesNo, MessageBoxImage.Question, ExitCode.EXIT_CODE_USR_ERR_MISSING_ARGUMENT) == MessageBoxResult.No)
                {
                    return false;
                }
            }

            // in case we cannot connect to internet, and we depend on downloading from HP, show this error
            if (((targetSource == TRConfiguration.Source.NOT_FILE_FROM_HP) && !Settings.Default.UseLocalRef) || ((baseSource == TRConfiguration.Source.NOT_FILE_FROM_HP) && !Settings.Default.UseLocalRef))
            {
                // Internet is checked only when a side must be downloaded without local
                // references, and missing internet is tolerated when a repository is configured.
                if (!WebDownloadJob.HasInternetConnection(Settings.Default.ProxyURL, Settings.Default.ProxyPort, Settings.Default.ProxyUser, Settings.Default.ProxyPassword, Settings.Default.ProxyDomain) &&
                     !Settings.Default.UseRepository)
                {
                    // show the message
                    string cfgName = (baseSource == TRConfiguration.Source.NOT_FILE_FROM_HP) ? Strings.LIST_HDR_REFERENCE_CONFIG2 : Strings.LIST_HDR_TARGET_CONFIG2;
                    // When both sides are downloads, the message names the reference side.
                    PopupMsg.Show(string.Format(Strings.ERR_NEED_INTERNET_CONNECTION, cfgName), Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Asterisk, ExitCode.EXIT_CODE_USR_ERR_CONNECTION_MISSING);
                    return false;
                }
            }

            // Records which side the last attempted load belonged to, and so picks the message and
            // exit code below. Set true before each target step and false before each reference
            // step, so a break inside the target block leaves it true.
            bool isTargetProblem = true;
            // Load schedule: files load at step 0; a downloaded reference at step 1; a captured
            // target at step 2; a captured reference at step 3; a downloaded target at step 4.
            // Example: target "this computer" and reference a file — the file loads at step 0,
            // then at step 2 the capture runs with the loaded reference passed in for CanCompare.
            for (int i = 0; i <= 4; ++i)
            {
                isTargetProblem = true;
                if (string.IsNullOrEmpty(error) && (xmlTarget == null) && ((targetSource == TRConfiguration.Source.FILE) || ((targetSource == TRConfiguration.Source.NOT_FILE_THIS_COMPUTER) && (i == 2)) || ((targetSource == TRConfiguration.Source.NOT_FILE_FROM_HP) && (i == 4))))
                {
                    // The target call's xmlCDS out parameter resets xmlReferenceCDS to null, so
                    // the reference CDS is saved and restored around it.
                    var savedXmlReferenceCDS = xmlReferenceCDS;   //because it will be overwritten!!!!
                    LoadConfig(strTarget, out xmlTarget, out xmlReferenceCDS, out targetSource, out error, true, xmlReference, true, runCanCompare);

                    xmlReferenceCDS = savedXmlReferenceCDS;
                    if (xmlTarget == null)
                    {
                        // should not happen, but just to be safe
                        break;
                    }
                    else if (!TRService.Default.IsValid(xmlTarget, out error))
                    {
                        // A loaded but invalid target is disposed, and error now holds the
                        // validation message.
                        xmlTarget.Dispose();
                        xmlTarget = null;
                        break;
                    }
                }

                // With identical sources, whichever side loaded is copied to the other, so both
                // names refer to the same reader and the second load condition is never met.
                if (sameConfigs)
                {
                    xmlTarget = (xmlReference == null) ? xmlTarget : xmlReference;
                    xmlReference = (xmlTarget == null) ? xmlReference : xmlTarget;
                }

                // From here on, a failure is attributed to the reference side.
                isTargetProblem = false;
                if (string.IsNullOrEmpty(error) && (xmlReference == null) && ((baseSource == TRConfiguration.Source.FILE) || ((baseSource == TRConfiguration.Source.NOT_FILE_FROM_HP) && (i == 1)) || ((baseSource == TRConfiguration.Source.NOT_FILE_THIS_COMPUTER) && (i == 3))))
                {
                    LoadConfig(strBase, out xmlReference, out xmlReferenceCDS, out baseSource, out error, true, xmlTarget, false, runCanCompare);
                    if (xmlReference == null)
                    {
                        // should not happen, but just to be safe
                        break;
                    }
                    else if (!TRService.Default.IsValid(xmlReference, out error))
                    {
                        xmlReference.Dispose();
                        xmlReference = null;
                        break;
                    }
                }

                if (sameConfigs)
                {
                    xmlTarget = (xmlReference == null) ? xmlTarget : xmlReference;
                    xmlReference = (xmlTarget == null) ? xmlReference : xmlTarget;
                }
            }

            if (!string.IsNullOrEmpty(error))
            {
                // If the error is about QPG corrupted download, the agent cannot even open the xml file.
                // Including the following message will produce a wrong error message.
                var failedToOpen = error.Contains(Strings.ERR_FAILEDTOOPEN_TAG);
                // CanCompare errors and failed-to-open errors already name the side, so only the
                // remaining errors get a target or reference heading prepended.
                if (!error.Contains(Strings.ERR_CANCOMPARE_TAG) && !failedToOpen)
                {
                    error = (isTargetProblem ? Strings.APP_MSG_CONFIGERR_TARGET_FMT2 : Strings.APP_MSG_CONFIGERR_REF_FMT2) + "\n\n" + error;
                }
                // The exit code pairs side with kind: USG codes for files that failed to open, USR
                // codes for invalid content.
                PopupMsg.Show(error, Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Hand, (isTargetProblem ? (failedToOpen ? ExitCode.EXIT_CODE_USG_ERR_TARGET_CONFIG_INVALID : ExitCode.EXIT_CODE_USR_ERR_TARGET_CONFIG_INVALID) : (failedToOpen ? ExitCode.EXIT_CODE_USG_ERR_REF_CONFIG_INVALID : ExitCode.EXIT_CODE_USR_ERR_REF_CONFIG_INVALID)));
            }
            // A break or an error leaves at least one side null, so a shown error always means
            // false is returned.
            return (xmlTarget != null) && ((xmlReference != null));
        }

        /// <summary>
        /// Returns true when something FAILED. That happens when the general info of either side,
        /// or any area comparison, returns false, and error and errorInTarget then describe that
        /// failure. Runs on a separate thread, but Join blocks the caller until it ends.
        /// </summary>
        protected bool DoCompare(
                                    TRConfiguration.Source targetSource, 
                                    TRConfiguration.Source baseSource, 
                                    System.IO.StreamReader xmlTarget, 
                                    System.IO.StreamReader xmlReference, 
                                    System.IO.StreamReader xmlReferenceCDS, 
                                    out string error, 
                                    out bool errorInTarget)
        {
            var cmpResult = false;
            bool thErrorInTarget = false;

            string thError = string.Empty;

            // Results leave the thread only through captured locals, which are copied to the out
            // parameters after Join.
            var cmpThread = new Thread(() =>
            {
            TRBase.CompareCallbacks callbacks = new TRBase.CompareCallbacks();
            callbacks.OnGetDataView = OnGetDataView;

            // When both sides share a source type, a single XmlGeneralInfo call with an extra true
            // flag replaces the separate target and reference calls.
            bool res = (targetSource == baseSource) ? !TRService.Default.XmlGeneralInfo(true, targetSource, xmlTarget, out thError, out thErrorInTarget, true) :
                       (!TRService.Default.XmlGeneralInfo(true, targetSource, xmlTarget, out thError, out thErrorInTarget) ||
                        !TRService.Default.XmlGeneralInfo(false, baseSource, xmlReference, out thError, out thErrorInTarget));

            // The || chain short-circuits, so comparison stops at the first area that fails, and
            // thError holds that area's message. Advisories compare the target against the
            // reference CDS rather than the reference. Security is skipped when its view model is
            // null. Firmware runs last and receives DevicesInfo.
            cmpResult = res ||
                        !AdvisoriesViewModel.Advisories.Compare(xmlTarget, xmlReferenceCDS, out thError, out thErrorInTarget, null, callbacks) ||
                        !SummaryViewModel.SystemInfo.Compare(xmlTarget, xmlReference, out thError, out thErrorInTarget, null, callbacks) ||
                        ((SecurityViewModel != null) && (!SecurityViewModel.SecurityCenter.Compare(xmlTarget, xmlReference, out thError, out thErrorInTarget, null, callbacks))) ||
                        (!SoftwareViewModel.SoftwareInstalled.Compare(xmlTarget, xmlReference, out thError, out thErrorInTarget, null, callbacks) ||
                        !QfeViewModel.Qfes.Compare(xmlTarget, xmlReference, out thError, out thErrorInTarget, null, callbacks) ||
                        !BiosSettingsViewModel.BiosSettings.Compare(xmlTarget, xmlReference, out thError, out thErrorInTarget, null, callbacks) ||
                        !DriversViewModel.DevicesInfo.Compare(xmlTarget, xmlReference, out thError, out thErrorInTarget, null, callbacks)) ||
                        !FirmwareViewModel.Firmware.Compare(xmlTarget, xmlReference, out thError, out thErrorInTarget, DriversViewModel.DevicesInfo, callbacks);
            });
            cmpThread.Start();
            cmpThread.Join();
            error = thError;
            errorInTarget = thErrorInTarget;
            return cmpResult;
        }

        /// <summary>
        /// Wraps the comparison with the opposite sense: true on success. On failure it prefixes
        /// the error with the failing source's text and shows it. A target error is prefixed only
        /// when the target is a file; otherwise it is shown as returned.
        /// </summary>
        private bool DoCompare(
                                    TRConfiguration.Source targetSource, 
                                    TRConfiguration.Source referenceSource, 
                                    System.IO.StreamReader xmlTarget, 
                                    System.IO.StreamReader xmlReference, 
                                    System.IO.StreamReader xmlReferenceCDS, 
                                    out string error, 
                                    out bool errorInTarget,
                                    string baseSourceText)
        {
            if (DoCompare(targetSource, referenceSource, xmlTarget, xmlReference, xmlReferenceCDS, out error, out errorInTarget))
            {
                // Example: target FILE with errorInTarget true gives ERR_CONFIG_FMT filled with
                // the target text. A target from this computer shows the raw error. A reference
                // error uses baseSourceText.
                if (errorInTarget && targetSource == TRConfiguration.Source.FILE)
                {
                    error = string.Format(Strings.ERR_CONFIG_FMT, WorkflowViewModel.TargetText, error);
                }
                else if (!errorInTarget)
                {
                    error = string.Format(Strings.ERR_CONFIG_FMT, baseSourceText, error);
                }

                PopupMsg.Show(error, Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Hand, errorInTarget ? ExitCode.EXIT_CODE_USR_ERR_TARGET_CONFIG_INVALID : ExitCode.EXIT_CODE_USR_ERR_REF_CONFIG_INVALID);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Builds TargetInfo from the compared areas and reads the target key from the XML with the
        /// given workflow. Only when the reference general info says it came from the "from HP"
        /// source does it fetch the KB, initialise the knowledge base and gather recommendations.
        /// </summary>
        protected void GetRecommendations(StreamReader xmlTarget, ImageInfo.WorkFlow workFlow = ImageInfo.WorkFlow.DriverPack)
        {
            // A negative TargetSelectedIndex means the target was not picked from the list, so it
            // is never treated as this computer.
            if (WorkflowViewModel.TargetSelectedIndex >= 0)
            {
                TargetIsThisComputer = string.Compare(WorkflowViewModel.TargetText.Trim(), Strings.CONFIGURATION_SOURCE_THIS_COMPUTER, StringComparison.OrdinalIgnoreCase) == 0;
            }
            else
            {
                TargetIsThisComputer = false;
            }
            // These area objects hold the data filled in by the preceding comparison, so this must
            // run after DoCompare succeeds.
            TargetInfo = new TargetInformation(
                                                    SummaryViewModel.SystemInfo,
                                                    SecurityViewModel.SecurityCenter,
                                                    SoftwareViewModel.SoftwareInstalled,
                                                    QfeViewModel.Qfes,
                                                    BiosSettingsViewModel.BiosSettings,
                                                    FirmwareViewModel.Firmware,
                                                    DriversViewModel.DevicesInfo);

            TRKey other;
            TRKey.Get(xmlTarget, out other, workFlow);

            TargetInfo.SetFromRefKey(other);

            MemoryStream kbData = null;
            MemoryStream kbDataSp = null;

            // With any other reference source, recommendations are left as they were after
            // AnalysisBegin cleared Solutions.
            if (TRService.Default.ReferenceGeneralInfo.FromHP)
            {
                kbData = GetKBDataFromHP(other, out kbDataSp);
                ImageInfo.KnowledgeBase.Init(Settings.Default.UseLocalKB, other, kbData, kbDataSp, TargetInfo);
                GetRecommendations();
            }
        }

        /// <summary>
        /// Copies all three readers into UTF-8 memory streams by seeking the base streams to the
        /// start and reading to the end. Disposes the CDS reader; the other two are left to the
        /// caller.
        /// </summary>
        private void SaveLastTargetReferenceXmls(StreamReader xmlTarget, StreamReader xmlReference, System.IO.StreamReader xmlReferenceCDS)
        {
            // let's save target/reference, they are written to a .zip in the log folder when logging is on
            LastXmlTarget?.Dispose();
            // The readers have already been consumed by the comparison, hence the rewind.
            xmlTarget.BaseStream.Seek(0, SeekOrigin.Begin);
            LastXmlTarget = new MemoryStream(Encoding.UTF8.GetBytes(xmlTarget.ReadToEnd() ?? string.Empty));

            LastXmlReference?.Dispose();
            xmlReference.BaseStream.Seek(0, SeekOrigin.Begin);
            LastXmlReference = new MemoryStream(Encoding.UTF8.GetBytes(xmlReference.ReadToEnd() ?? string.Empty));

            // The CDS copy is cleared first, so a missing or unreadable CDS never leaves a stale
            // stream from an earlier run. A read failure here is swallowed.
            LastXmlReferenceCDS?.Dispose();
            LastXmlReferenceCDS = null;
            if (xmlReferenceCDS != null)
            {
                try
                {
                    xmlReferenceCDS.BaseStream.Seek(0, SeekOrigin.Begin);
                    LastXmlReferenceCDS = new MemoryStream(Encoding.UTF8.GetBytes(xmlReferenceCDS.ReadToEnd() ?? string.Empty));
                }
                catch
                {
                    LastXmlReferenceCDS = null;
                }

                xmlReferenceCDS.Dispose();
            }
            // The zip is written only when logging is on and a log folder is available. It is
            // named after the report file name.
            if (Settings.Default.Log && CfgSettings.Default.GetLogFolder(out var strLogFolder, true)) SaveMyImageAndGoldenImageToZip(Path.Combine(strLogFolder, CfgSettings.Default.ReportFilename(this) + ".zip"));
        }

        /// <summary>
        /// Writes the stored target and reference XML, plus the CDS when present, into a zip.
        /// Returns without action for an empty file name. Any exception is logged and not rethrown,
        /// and "completed" is logged either way.
        /// </summary>
        public void SaveMyImageAndGoldenImageToZip(string filename)
        {
            if (string.IsNullOrEmpty(filename)) return;
            Logger.Default.WriteLine("Saving Target Image and Reference Image started");
            try
            {
                using (var ms = new MemoryStream())
                {
                    // leaveOpen is true so the memory stream survives disposal of the archive,
                    // which finishes the archive before it is copied to the file.
                    using (var zipContainer = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    {
                        Logger.Default.WriteLine("Saving Target Image");
                        using (var zipEntry1 = zipContainer.CreateEntry("TargetImage.xml").Open())
                            using (var sw = new StreamWriter(zipEntry1))
                            {
                                LastXmlTarget.Seek(0, SeekOrigin.Begin);
                                LastXmlTarget.WriteTo(sw.BaseStream);
                            }

                        Logger.Default.WriteLine("Saving Reference Image");
                        using (var zipEntry2 = zipContainer.CreateEntry("ReferenceImage.xml").Open())
                            using (var sw = new StreamWriter(zipEntry2))
                            {
                                LastXmlReference.Seek(0, SeekOrigin.Begin);
                                LastXmlReference.WriteTo(sw.BaseStream);
                            }

                        if (LastXmlReferenceCDS != null)
                        {
                            Logger.Default.WriteLine("Saving Reference Image CDS");
                            using (var zipEntry3 = zipContainer.CreateEntry("ReferenceImageCDS.xml").Open())
                                using (var sw = new StreamWriter(zipEntry3))
                                {
                                    LastXmlReferenceCDS.Seek(0, SeekOrigin.Begin);
                                    LastXmlReferenceCDS.WriteTo(sw.BaseStream);
                                }
                        }
                    }

                    // FileMode.Create overwrites an existing file of the same name.
                    using (var fileStream = new FileStream(filename, System.IO.FileMode.Create))
                    {
                        ms.Seek(0, SeekOrigin.Begin);
                        ms.CopyTo(fileStream);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Default.WriteLine("Exception occurred saving Target Image and Reference Image: " + ex.Message);
            }

            Logger.Default.WriteLine("Saving Target Image and Reference Image completed");
        }

        /// <summary>
        /// Opens an analysis: clears previous solutions, marks both completion flags false and
        /// raises the log indent. Every exit path must undo the indent, as the DoAnalysis overloads
        /// do.
        /// </summary>
        public void AnalysisBegin()
        {
            Solutions.Clear();

            AnalysisCompleted = false;
            WorkflowViewModel.IsAnalysisCompleted = false;

            Logger.Default.WriteLine("Comparing/Analyzing '{0}' and '{1}'", Strings.LIST_HDR_TARGET_CONFIG2, Strings.LIST_HDR_REFERENCE_CONFIG2);
            Logger.Default.Indent(true);
        }
        /// <summary>
        /// Closes an analysis: shows the expander collapsed, lowers the log indent, sets both
        /// completion flags and notifies listeners with AnalysisEndToken.
        /// </summary>
        public void AnalysisEnd()
        {
            if (ExpanderCtrl != null)
            {
                ExpanderCtrl.Visibility = Visibility.Visible;
                ExpanderCtrl.IsExpanded = false;
            }
            Logger.Default.Indent(false);
            Logger.Default.WriteLine("Comparison/Analysis completed");

            AnalysisCompleted = true;
            WorkflowViewModel.IsAnalysisCompleted = true;

            Messenger.Default.Send(Locator.Main, MainViewModel.AnalysisEndToken);
        }

        /// <summary>
        /// Multi-pair analysis. The three arrays are indexed together, so they must be equal in
        /// length, and a null CDS entry is allowed. The first failed comparison returns without
        /// AnalysisEnd and without disposing the readers, leaving AnalysisCompleted false. This
        /// overload does not keep copies for the log zip.
        /// </summary>
        public virtual void DoAnalysis(TRConfiguration.Source targetSource, TRConfiguration.Source referenceSource, System.IO.StreamReader[] xmlTargets, System.IO.StreamReader[] xmlReferences, System.IO.StreamReader[] xmlReferencesCDS, string baseSourceText)
        {
            bool errInTarget = false;
            var strError = string.Empty;

            AnalysisBegin();

            for (var i = 0; i < xmlTargets.Length; ++i)
            {
                MultiRefsCurrentIdx = i;
                // Recommendations are gathered after each pair, each using that pair's target XML.
                if (!DoCompare(targetSource, referenceSource, xmlTargets[i], xmlReferences[i], xmlReferencesCDS[i], out strError, out errInTarget, baseSourceText))
                {
                    Logger.Default.Indent(false);
                    return;
                }

                GetRecommendations(xmlTargets[i], ImageInfo.WorkFlow.DriverPack);
            }

            SetDisplayData();

            // Readers are disposed only after the display is built, and only on the success path.
            for (var i = 0; i < xmlTargets.Length; ++i)
            {
                xmlTargets[i].Dispose();
                xmlReferences[i].Dispose();
                xmlReferencesCDS[i]?.Dispose();
            }
            AnalysisEnd();
        }

        /// <summary>
        /// Single-pair analysis: compare, recommend using the given workflow, fill the tabs, keep
        /// copies for the log zip, then dispose. On a failed comparison it returns early and
        /// AnalysisEnd is never reached.
        /// </summary>
        public virtual void DoAnalysis(
                                            TRConfiguration.Source targetSource, 
                                            TRConfiguration.Source referenceSource, 
                                            System.IO.StreamReader xmlTarget, 
                                            System.IO.StreamReader xmlReference, 
                                            System.IO.StreamReader xmlReferenceCDS, 
                                            string 
                                            baseSourceText, 
                                            ImageInfo.WorkFlow workflow = ImageInfo.WorkFlow.DriverPack)
        {
            bool errInTarget = false;
            var strError = string.Empty;

            AnalysisBegin();

            // do the compare
            if (!DoCompare(targetSource, referenceSource, xmlTarget, xmlReference, xmlReferenceCDS, out strError, out errInTarget, baseSourceText))
            {
                Logger.Default.Indent(false);
                return;
            }

            GetRecommendations(xmlTarget, workflow);

            SetDisplayData();

            // Must come before the disposals below, because it rereads the readers. It also
            // disposes the CDS reader.
            SaveLastTargetReferenceXmls(xmlTarget, xmlReference, xmlReferenceCDS);

            xmlTarget.Dispose();
            xmlReference.Dispose();

            AnalysisEnd();
            
        }

        public virtual void OnCollapsed()
        {
            OnExpandedCollapsed(false);
        }

        public virtual void OnExpanded()
        {
            OnExpandedCollapsed(true);
        }
        /// <summary>
        /// The selection grid shows when expanded and the summary grid when collapsed. The view
        /// model flags mirror the same state for bound views, and any control or view model not set
        /// is skipped.
        /// </summary>
        private void OnExpandedCollapsed(bool expanded)
        {
            if (GridSelections != null)
            {
                GridSelections.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            }
            if (GridSelectionsSummary != null)
            {
                GridSelectionsSummary.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
            }
            if (WorkflowViewModel != null)
            {
                WorkflowViewModel.CollapsedSummaryVisibility = expanded ? Visibility.Collapsed : Visibility.Visible;
                WorkflowViewModel.ExpandedSelectionVisibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        public override string ToString()
        {
            return base.ToString();
        }
    }
}
