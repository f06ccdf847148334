/*
 * Drives the settings pages, the unattended progress window and the solution dialogs as
 * ViewModelLocator hands them out, checking them through their properties and MvvmLight Messenger
 * messages. The settings pages copy values from Settings.Default on NotifyAction.Revert and write
 * them back only on NotifyAction.Save, so tests set Settings.Default, send Revert, edit the page,
 * and then send Save or Revert before asserting. The solution dialogs are set up with Initialize
 * and derive JobOperation from their choice properties. On OK they send themselves under
 * CloseWindowNotificationToken. Every locator returns the same view model objects, so tests first
 * put the one they use into a known state.
 */
using System.IO;
using CommonServiceLocator;
using GalaSoft.MvvmLight.Messaging;
using HPIAResources;
using ImageInfo;
using ImagePal.Common;
using ImagePal.Properties;
using ImagePal.ViewModel;
using Xunit;
using JobOperation = ImageInfo.Solutions.JobOperation;
using NotifyAction = ImagePal.ViewModel.CfgSettingsMainViewModel.NotifyAction;

namespace ImagePal.Tests
{
    /// <summary>
    /// The view models that load without WPF, as the locator hands them out: the unattended
    /// progress window, the download/unpack/thread settings pages and the solution dialogs.
    /// </summary>
    public class ViewModelTests : AppState
    {
        /// <summary>
        /// A new locator is made for each test, but the first test shows that all locators share
        /// their view models, so state set in one test can carry into the next.
        /// </summary>
        private readonly ViewModelLocator _locator = new ViewModelLocator();

        [Fact]
        public void TheLocatorHandsOutOneInstanceOfEach()
        {
            var other = new ViewModelLocator();
            Assert.Same(_locator.CfgSettingsDownload, other.CfgSettingsDownload);
            Assert.Same(_locator.CfgSettingsUnpack, other.CfgSettingsUnpack);
            Assert.Same(_locator.NoninteractiveProgressWindowViewModel, other.NoninteractiveProgressWindowViewModel);
            Assert.Same(_locator.GetSolutionAnalyzeImage, other.GetSolutionAnalyzeImage);
            Assert.Same(_locator.GetSolutionDownloadSoftpaqs, other.GetSolutionDownloadSoftpaqs);
            Assert.Same(_locator.GetSolutionGetDrivers, other.GetSolutionGetDrivers);
            Assert.Same(_locator.GetSolutionMigrateOs, other.GetSolutionMigrateOs);
            // The settings window and the unpack page get the download page through the
            // ServiceLocator; it is the locator's.
            Assert.Same(_locator.CfgSettingsDownload, ServiceLocator.Current.GetInstance<CfgSettingsDownloadViewModel>());
            // Sharing applies per view model type; two different dialogs are still separate
            // objects.
            Assert.NotSame(_locator.GetSolutionAnalyzeImage, _locator.GetSolutionDownloadSoftpaqs);
        }

        [Fact]
        public void ProgressMessagesMoveTheUnattendedProgressWindow()
        {
            NoninteractiveProgressWindowViewModel vm = _locator.NoninteractiveProgressWindowViewModel;
            // The shared window may hold progress from an earlier test, so the bar is reset before
            // the first step is counted.
            vm.ProgressBarValue = 0;

            // The step of 2.0 is added to the bar, and the title and detail replace the window's
            // text. The asserts run straight after, so the update happens during the call.
            Utilities.SendNoninteractiveProgressMessage("platformList.xml", 2.0, "Downloading");
            Assert.Equal("Downloading", vm.MessageTitle);
            Assert.Equal("platformList.xml", vm.MessageDetail);
            Assert.Equal(2.0, vm.ProgressBarValue);

            // No title keeps the last one; a step that would reach the last 5% is dropped, one that
            // fits is added, and none fills the bar.
            vm.ProgressBarValue = 90;
            // Starting from 90, the step of 5 is refused and the bar stays at 90; the step of 3
            // below fits and moves it to 93.
            Utilities.SendNoninteractiveProgressMessage("sp1.exe", 5);
            Assert.Equal("Downloading", vm.MessageTitle);
            Assert.Equal("sp1.exe", vm.MessageDetail);
            Assert.Equal(90, vm.ProgressBarValue);
            Utilities.SendNoninteractiveProgressMessage("sp2.exe", 3);
            Assert.Equal(93, vm.ProgressBarValue);
            // A null detail with no step ends the run: the detail is cleared and the bar is set to
            // Maximum.
            Utilities.SendNoninteractiveProgressMessage(null);
            Assert.Null(vm.MessageDetail);
            Assert.Equal(NoninteractiveProgressWindowViewModel.Maximum, vm.ProgressBarValue);
        }

        [Fact]
        public void SettingsPagesSaveTheChosenFoldersAndOptions()
        {
            CfgSettingsDownloadViewModel download = _locator.CfgSettingsDownload;
            CfgSettingsUnpackViewModel unpack = _locator.CfgSettingsUnpack;
            // Revert first reloads the shared pages from Settings.Default, which drops any edits
            // left by other tests.
            Messenger.Default.Send(NotifyAction.Revert);

            download.DownloadFolder = "dl";
            download.DownloadOptionSeparateFoldersByNames = true;
            download.DownloadFolderAppendProductName = true;
            // With both options on, the preview joins the folder, "Product Name", SOFTPAQ_NAME and
            // a sample file name using the platform's separator.
            Assert.Equal(Path.Combine("dl", "Product Name", Strings.SOFTPAQ_NAME, "spXXXXX.exe"), download.PreviewText);
            // In the legacy layout softpaqs unpack into the download folder, so the unpack page
            // follows the download page's folder.
            Assert.True(unpack.UnpackOptionLegacy);
            // While the legacy option is chosen, Browse is disabled and UnpackFolder mirrors the
            // download page's folder.
            Assert.False(unpack.IsBrowseEnable);
            Assert.Equal("dl", unpack.UnpackFolder);
            unpack.UnpackOptionSeparateBySoftpaqIDs = true;
            unpack.UnpackFolder = "up";
            // Leaving the legacy option makes the unpack folder the page's own. Its preview joins
            // the folder, CATEGORY and a sample ID folder.
            Assert.Equal(Path.Combine("up", Strings.CATEGORY, "spXXXXX"), unpack.PreviewText);

            // The settings change only when the main dialog's OK tells the pages to save.
            Assert.Equal(string.Empty, Settings.Default.DownloadFolder);
            Messenger.Default.Send(NotifyAction.Save);
            Assert.Equal("dl", Settings.Default.DownloadFolder);
            // Each option is stored as the uint value of its CfgSettings enum member.
            Assert.Equal((uint)CfgSettings.DownloadOption.SeparateFoldersByNames, Settings.Default.DownloadOption);
            Assert.True(Settings.Default.DownloadFolderAppendProductName);
            Assert.Equal("up", Settings.Default.UnpackFolder);
            Assert.Equal((uint)CfgSettings.UnpackOption.SeparateBySoftpaqIDs, Settings.Default.UnpackOption);
        }

        [Fact]
        public void SettingsPagesRevertAndFallBackToTheFirstOption()
        {
            CfgSettingsDownloadViewModel download = _locator.CfgSettingsDownload;
            CfgSettingsUnpackViewModel unpack = _locator.CfgSettingsUnpack;
            Settings.Default.DownloadFolder = "saved";
            Settings.Default.DownloadOption = 7;
            Settings.Default.UnpackFolder = "unpacked";
            Settings.Default.UnpackOption = (uint)CfgSettings.UnpackOption.LegacyHPIA;
            Messenger.Default.Send(NotifyAction.Revert);
            // A stored option the page doesn't offer shows as the first one.
            Assert.True(download.DownloadOptionSingleFolder);
            Assert.True(unpack.UnpackOptionLegacy);
            Assert.Equal("saved", download.DownloadFolder);

            download.DownloadFolder = "edited";
            unpack.UnpackOptionSeparateBySoftpaqNames = true;
            // The main dialog's Cancel (and closing it any way but OK) reverts the pages and keeps
            // the settings.
            Messenger.Default.Send(NotifyAction.Revert);
            // The second Revert discards the edited folder and option. The settings were never
            // written, as the asserts on UnpackFolder and UnpackOption show.
            Assert.Equal("saved", download.DownloadFolder);
            Assert.True(unpack.UnpackOptionLegacy);
            Assert.Equal("unpacked", Settings.Default.UnpackFolder);
            Assert.Equal((uint)CfgSettings.UnpackOption.LegacyHPIA, Settings.Default.UnpackOption);

            // Restoring defaults takes the settings' default values into the page, not the settings.
            download.RestoreDefaults.Execute(null);
            // The page takes the default, the empty string, while Settings.Default keeps "saved"
            // until a Save message arrives.
            Assert.Equal(string.Empty, download.DownloadFolder);
            Assert.Equal("saved", Settings.Default.DownloadFolder);
        }

        [Fact]
        public void ThreadPageKeepsTheDownloadCountInRange()
        {
            Settings.Default.MaxDownloadNum = 0;
            var threads = new CfgSettingsThreadViewModel();
            // Below the range: a stored 0 is shown as 1 as soon as the page is built.
            Assert.Equal(1u, threads.MaxDownloadNum);

            Settings.Default.MaxDownloadNum = 50;
            Messenger.Default.Send(NotifyAction.Revert);
            // Above the range: a stored 50 is clamped to MAX_THREAD_COUNT when Revert copies it
            // in.
            Assert.Equal(CfgSettingsThreadViewModel.MAX_THREAD_COUNT, threads.MaxDownloadNum);

            threads.MaxDownloadNum = 0;
            Messenger.Default.Send(NotifyAction.Save);
            // Save clamps too, so a 0 entered on the page is stored as 1.
            Assert.Equal(1u, Settings.Default.MaxDownloadNum);

            threads.RestoreDefaults.Execute(null);
            // RestoreDefaults puts 3 on the page only; nothing is saved.
            Assert.Equal(3u, threads.MaxDownloadNum);
        }

        [Fact]
        public void ThreadPageShowsTheSavedCountAgainAfterRevert()
        {
            Settings.Default.MaxDownloadNum = 2;
            var threads = new CfgSettingsThreadViewModel();
            threads.MaxDownloadNum = 4;
            bool raised = false;
            // The flag uses |=, so any event for MaxDownloadNum sets it and later events cannot
            // clear it. Without that event from Revert, a bound control would keep showing 4.
            threads.PropertyChanged += (s, e) => raised |= e.PropertyName == nameof(threads.MaxDownloadNum);
            Messenger.Default.Send(NotifyAction.Revert);
            Assert.Equal(2u, threads.MaxDownloadNum);
            Assert.True(raised);
        }

        [Fact]
        public void MigrationDialogDownloadsAndExtractsToTheGivenFolder()
        {
            GetSolutionMigrateOsViewModel dialog = _locator.GetSolutionMigrateOs;
            // The flag is set only around Initialize and cleared in finally, because
            // CfgSettings.Default is shared with the other tests.
            CfgSettings.Default.IsDownloadFolderFromCmdLine = true;
            try
            {
                // With a folder from the command line, Initialize keeps "migrate" and fixes the
                // job to download-and-extract, with install disabled.
                dialog.Initialize(PasswordBIOSAdmin.Usage.None, "migrate");
            }
            finally
            {
                CfgSettings.Default.IsDownloadFolderFromCmdLine = false;
            }
            Assert.Equal("migrate", dialog.DownloadFolder);
            Assert.Equal(JobOperation.DownloadAndExtract, dialog.JobOperation);
            Assert.False(dialog.IsDownloadAndInstallEnabled);
            Assert.Equal(Strings.INSTALL_SOFTPAQS_TOOLTIP2, dialog.InstallTip);
            Assert.True(dialog.OkCommandCanExecute);

            bool closed = false;
            // OK reports that the window should close by sending the dialog under the token, and
            // the handler reads GoDownload from it. Unregister follows straight after, so the
            // handler is not left on the shared messenger.
            Messenger.Default.Register<GetSolutionBaseViewModel>(this, GetSolutionBaseViewModel.CloseWindowNotificationToken, vm => closed = vm.GoDownload);
            // OK trims the folder, so " migrate " ends up as "migrate".
            dialog.DownloadFolder = " migrate ";
            dialog.OkCommand.Execute(null);
            Messenger.Default.Unregister(this);
            Assert.True(closed);
            Assert.Equal("migrate", dialog.DownloadFolder);

            // Without a folder from the command line the default one is used: the user's
            // Downloads folder and the product.
            CfgSettings.Default.CurrentProductName = "Notebook 840";
            // Without the command-line flag, the folder argument is ignored. Initialize also
            // clears the GoDownload left by the OK above.
            dialog.Initialize(PasswordBIOSAdmin.Usage.None, "ignored");
            Assert.Equal(Path.Combine(FileDialog.ShellDownloadFolder, "Notebook 840"), dialog.DownloadFolder);
            Assert.False(dialog.GoDownload);
        }

        [Fact]
        public void SolutionDialogsEnableOkOnlyWithAFolderAndThePasswordsTheyNeed()
        {
            // CurrentProductName is shared, so it is cleared to keep the default folder
            // independent of earlier tests.
            CfgSettings.Default.CurrentProductName = string.Empty;
            GetSolutionMigrateOsViewModel migrate = _locator.GetSolutionMigrateOs;
            // Usage.Use needs only the current admin password, and OK stays off while it is empty.
            migrate.Initialize(PasswordBIOSAdmin.Usage.Use, "migrate");
            Assert.True(migrate.IsBiosPasswordNeeded);
            Assert.True(migrate.IsBiosAdminCurrentPasswordNeeded);
            Assert.False(migrate.IsBiosAdminNewPasswordNeeded);
            Assert.False(migrate.OkCommandCanExecute);

            migrate.Initialize(PasswordBIOSAdmin.Usage.Change, "migrate");
            // Usage.Change needs both the current and the new admin password.
            Assert.True(migrate.IsBiosAdminCurrentPasswordNeeded && migrate.IsBiosAdminNewPasswordNeeded);
            Assert.False(migrate.OkCommandCanExecute);

            migrate.Initialize(PasswordBIOSAdmin.Usage.None, "migrate");
            Assert.True(migrate.OkCommandCanExecute);
            // A folder made only of blanks counts as no folder.
            migrate.DownloadFolder = "  ";
            Assert.False(migrate.OkCommandCanExecute);

            GetSolutionDownloadSoftpaqsViewModel softpaqs = _locator.GetSolutionDownloadSoftpaqs;
            // An empty folder keeps OK off, and this dialog asks for no BIOS password.
            softpaqs.Initialize("");
            Assert.False(softpaqs.OkCommandCanExecute);
            Assert.False(softpaqs.IsBiosPasswordNeeded);
            softpaqs.DownloadFolder = "dl";
            Assert.True(softpaqs.OkCommandCanExecute);
        }

        [Fact]
        public void EachChoiceOfTheSolutionDialogSetsItsJobOperation()
        {
            CfgSettings.Default.CurrentProductName = string.Empty;
            GetSolutionAnalyzeImageViewModel dialog = _locator.GetSolutionAnalyzeImage;
            // In this overload the bool enables the install choice; with no choice made, the job
            // is DownloadOnly.
            dialog.Initialize(true, PasswordBIOSAdmin.Usage.None, "dl");
            Assert.True(dialog.IsDownloadAndInstallEnabled);
            Assert.Equal(JobOperation.DownloadOnly, dialog.JobOperation);

            dialog.IsDownloadAndExtract = true;
            Assert.Equal(JobOperation.DownloadAndExtract, dialog.JobOperation);
            dialog.IsDownloadAndExtract = false;
            Assert.Equal(JobOperation.DownloadOnly, dialog.JobOperation);

            // Installing unpacks anyway, so the extract choice is off while install is on.
            dialog.IsDownloadAndInstall = true;
            Assert.Equal(JobOperation.DownloadAndInstall, dialog.JobOperation);
            // Install cannot be combined with extract, so turning install on disables the extract
            // choice and turning it off enables it again.
            Assert.False(dialog.IsDownloadAndExtractEnabled);
            dialog.IsDownloadAndInstall = false;
            Assert.True(dialog.IsDownloadAndExtractEnabled);

            dialog.IsUpdateCva = true;
            Assert.Equal(JobOperation.UpdateCVA, dialog.JobOperation);
            // Creating a driver pack replaces UpdateCVA and runs as a download-and-extract job.
            dialog.IsCreateDriverPack = true;
            Assert.Equal(JobOperation.DownloadAndExtract, dialog.JobOperation);

            // The command line's action picks the choice.
            dialog.Initialize(JobOperation.DownloadAndInstall, false);
            Assert.True(dialog.IsDownloadAndInstall);
            Assert.Equal(JobOperation.DownloadAndInstall, dialog.JobOperation);
            dialog.Initialize(JobOperation.DownloadOnly, true);
            // The true flag here makes the dialog ask for the BIOS password.
            Assert.True(dialog.IsBiosPasswordNeeded);
            Assert.Equal(JobOperation.DownloadOnly, dialog.JobOperation);

            // The extract choice confirmed with OK is the next dialog's first choice.
            dialog.Initialize(true, PasswordBIOSAdmin.Usage.None, "dl");
            dialog.IsDownloadAndExtract = true;
            dialog.OkCommand.Execute(null);
            dialog.Initialize(true, PasswordBIOSAdmin.Usage.None, "dl");
            // OK remembers the extract choice for the next Initialize. The test ends by confirming
            // with extract off, so the shared dialog does not carry the choice into other tests.
            Assert.Equal(JobOperation.DownloadAndExtract, dialog.JobOperation);
            dialog.IsDownloadAndExtract = false;
            dialog.OkCommand.Execute(null);
        }
    }
}
