/*
 * Boots the WPF application and gates start-up on code signatures. The static constructor wires
 * assembly resolution, UI-thread dispatching, brushes, TLS protocols, crash handling and IPC
 * before any instance exists. OnStartup then checks signatures on referenced, satellite-resource
 * and listed helper DLLs, and shuts down with an error code if any fail. Otherwise it sets up
 * logging, settings and culture, then parses the command line: it verifies one Softpaq offline and
 * exits with that result, returns so the UI can run, or exits on a parser error. Relaunch restarts
 * the executable with the original arguments, swapping in a new language or config file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Threading;
using ImagePal.Common;
using ImagePal.Properties;
using ImagePal.ViewModel;
using ImageInfo;
using System.Text;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Created in OnStartup only after the signature checks pass and logging has been
        /// initialized.
        /// </summary>
        private ViewModelLocator _viewModelLocator;

        /// <summary>
        /// Runs once before the first App instance is built, so everything registered here is in
        /// place before OnStartup.
        /// </summary>
        static App()
        {
            // MvvmLight asks for CommonServiceLocator 2.0.2; the app ships 2.0.5. CfgSettings.Save
            // rewrites ImagePal.exe.config with the settings alone, dropping the build's binding
            // redirect, so the shipped version answers here.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => new AssemblyName(args.Name).Name == "CommonServiceLocator" ? typeof(CommonServiceLocator.ServiceLocator).Assembly : null;

            // Captures the current thread's dispatcher for MvvmLight's DispatcherHelper, so later
            // code can marshal work back onto the UI thread.
            DispatcherHelper.Initialize();

            TRBase.InitTRBaseColorBrushes();

            // Starts from the runtime's defaults and ORs in TLS 1.1 and 1.2; the next two lines
            // mask out SSL 3 and TLS 1.0, leaving only 1.1 and newer for ServicePointManager
            // connections.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.SecurityProtocol &= ~(SecurityProtocolType.Ssl3); // disable SSL 3
            ServicePointManager.SecurityProtocol &= ~(SecurityProtocolType.Tls); // disable TLS 1.0

            // Registered here, ahead of OnStartup, so exceptions thrown during start-up itself are
            // also reported.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            AppParam.InitIPC();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Only wraps the raw arguments for now; parsing waits until logging, settings and
            // culture are set up.
            AppParam cmdLineParams = new AppParam(e.Args);

            // Each check returns newline-separated paths of failing files, or an empty string, so
            // the concatenation is one report and any non-empty result blocks start-up.
            string errAuthenticodeCheck = CheckForSignedAppAssemblies();
            errAuthenticodeCheck += CheckForSignedResourceStringsAssemblies();
            errAuthenticodeCheck += CheckForSignedManageabilitySolutionsAssemblies();
            if (!string.IsNullOrEmpty(errAuthenticodeCheck))
            {
                // In silent mode no dialog is shown and the failure surfaces only as the process
                // exit code.
                if (!Settings.Default.Silent)
                {
                    PopupMsg.Show(string.Format("{0}\n\n{1}", HPIAResources.Strings.ERR_AUTHENTICODE_CHECK_FAILED, errAuthenticodeCheck), 
                            HPIAResources.Strings.APP_TITLE,
                            MessageBoxButton.OK, MessageBoxImage.Stop, ExitCode.AuthenticodeCheckError);
                }
                // This exit happens before InitializeLog runs, so the log is not yet set up for
                // this shutdown.
                ExitCode eCode = ExitCode.AuthenticodeCheckError;
                Application.Current.Shutdown((int)eCode);
                return;
            }
            ((App)Current).InitializeLog(HPIAResources.Strings.APP_TITLE);
            Logger.Default.WriteLine("Command-Line: {0}", Environment.CommandLine);

            _viewModelLocator = new ViewModelLocator();

            // Forced on at every start, whatever value was stored.
            Settings.Default.HPSign = true;

            // UseAWS is reset to true on each start and cleared only when UseFTP is set, so FTP
            // wins when both are configured.
            Settings.Default.UseAWS = true;
            if (Settings.Default.UseFTP)
            {
                Settings.Default.UseAWS = false;
            }
            // Applies the language both as the default for new threads and to the current thread;
            // an unknown culture name makes CultureInfo throw, which is swallowed and leaves the
            // system culture in place.
            if (!string.IsNullOrEmpty(Settings.Default.Lang))
            {
                try
                {
                    CultureInfo culture = new CultureInfo(Settings.Default.Lang);
                    CultureInfo.DefaultThreadCurrentCulture = culture;
                    CultureInfo.DefaultThreadCurrentUICulture = culture;
                    Thread.CurrentThread.CurrentCulture = culture;
                    Thread.CurrentThread.CurrentUICulture = culture;
                }
                catch { }
            }

            cmdLineParams.ParseParameters();

            PopupMsg.Set(Application.Current, Settings.Default.Silent);

            TRServiceEx.Init();

            // Three outcomes: valid parameters with a Softpaq path verify and exit; valid
            // parameters without one return and leave the application running; invalid parameters
            // exit with ParserError.
            if (cmdLineParams.VerifyParameters())
            {
                //  /Softpaq:
                if (!string.IsNullOrEmpty(AppParam.SPPathToVerify))
                {
                    // The integrity result value is cast directly into the process exit code.
                    Softpaq.IntegrityResults ec = VerifySoftpaq(AppParam.SPPathToVerify);
                    Logger.Default.WriteLine("Exiting with exit code: {0}", ec);
                    Application.Current.Shutdown((int)ec);
                    return; // Don't run the UI if we are only doing some offline work.
                }
            }
            else
            {
                ExitCode ec = ExitCode.ParserError;   
                Logger.Default.WriteLine("Exiting with exit code: {0}", ec);
                Application.Current.Shutdown((int)ec);
            }
        }

        /// <summary>
        /// Catches exceptions unhandled on any thread of the AppDomain.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                // For out-of-memory, collects garbage to make room for the dialog and log line,
                // then FailFast ends the process at once, skipping further handlers and finally
                // blocks.
                if (ex is OutOfMemoryException)
                {
                    GC.Collect();
                    MessageBox.Show(ex.Message, HPIAResources.Strings.APP_TITLE);
                    Logger.Default.WriteLine("Unhandled Exception {0}", ex.Message);
                    Environment.FailFast(string.Format("{0} - {1}", HPIAResources.Strings.APP_TITLE, ex.Message));
                }
                else
                {
                    // Walks the whole InnerException chain, one line per message; a wrapper around
                    // one inner exception yields two lines.
                    StringBuilder errerMsg = new StringBuilder();
                    errerMsg.AppendLine(ex.Message);
                    Exception innerInnerException = ex.InnerException;
                    while (innerInnerException != null)
                    {
                        errerMsg.AppendLine(innerInnerException.Message);
                        innerInnerException = innerInnerException.InnerException;
                    }
                    MessageBox.Show(errerMsg.ToString(), HPIAResources.Strings.APP_TITLE);
                    Logger.Default.WriteLine("Unhandled Exception {0}", errerMsg.ToString());
                    // Only when the runtime is terminating does it request an orderly shutdown
                    // with UnexpectedError; otherwise the error is just shown and logged.
                    if (e.IsTerminating)
                    {
                        ExitCode ec = ExitCode.UnexpectedError;
                        Logger.Default.WriteLine("Exiting with exit code: {0}", ec);
                        Application.Current.Shutdown((int)ec);
                    }
                }
            }
        }

        /// <summary>
        /// With Debug set the logger is initialized under the application name, otherwise with
        /// null; the args output is not used.
        /// </summary>
        public void InitializeLog(string appName)
        {
            string args;
            if (Settings.Default.Debug)
            {
                Logger.InitializeDefault(appName, out args, false, null);
                return;
            }
            Logger.InitializeDefault(null, out args, false, null);
        }

        ImageInfo.Softpaq.IntegrityResults VerifySoftpaq(string softpaqPath)
        {
            // A missing file short-circuits to HPIA_BAD_FILE without constructing a Softpaq.
            if (!File.Exists(softpaqPath))
            {
                PopupMsg.Show(string.Format("Unable to find '{0}'.", softpaqPath), HPIAResources.Strings.APP_TITLE,
                    MessageBoxButton.OK,
                    MessageBoxImage.Stop, ExitCode.SoftpaqVerifyBadFile);
                return Softpaq.IntegrityResults.HPIA_BAD_FILE;
            }

            // The Softpaq's signing properties are read below to choose which dialog and result
            // apply.
            var spInf = new Softpaq(softpaqPath);
            if (spInf.IsSignedByHP)
            {
                PopupMsg.Show(string.Format("'{0}' is valid and is signed by Fabrikam.", softpaqPath), HPIAResources.Strings.APP_TITLE,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information, ExitCode.Success);
                return Softpaq.IntegrityResults.OK;
            }

            // Result values not matched by these branches return without any dialog.
            if (spInf.IsSignedByHPResult == Softpaq.IntegrityResults.NOT_SIGNED_BY_HP)
            {
                PopupMsg.Show(string.Format("'{0}' is NOT signed by Fabrikam!", softpaqPath), HPIAResources.Strings.APP_TITLE,
                    MessageBoxButton.OK,
                    MessageBoxImage.Stop, ExitCode.SoftpaqVerifyNotSigned);
            }
            else if (spInf.IsSignedByHPResult == Softpaq.IntegrityResults.CORRUPTED_OR_INVALID_SIGNATURE_CHECK_FAILED)
            {
                PopupMsg.Show(string.Format("'{0}' is corrupted or has an invalid signature. Authenticode verification failed!",
                    softpaqPath), HPIAResources.Strings.APP_TITLE,
                    MessageBoxButton.OK,
                    MessageBoxImage.Stop, ExitCode.AuthenticodeCheckError);
            }
            else if (spInf.IsSignedByHPResult == Softpaq.IntegrityResults.INVALID_CERT_CHAIN)
            {
                PopupMsg.Show(string.Format("'{0}' certification chain is invalid!", softpaqPath), HPIAResources.Strings.APP_TITLE,
                    MessageBoxButton.OK,
                    MessageBoxImage.Stop, ExitCode.SoftpaqVerifyInvalidCertChain);
            }
            else if (spInf.IsSignedByHPResult == Softpaq.IntegrityResults.HPIA_EXCEPTION)
            {
                PopupMsg.Show(string.Format("An error occurred verifying '{0}'.\n\n{1}", softpaqPath, spInf.IsSignedByHPExceptionErr),
                    HPIAResources.Strings.APP_TITLE,
                    MessageBoxButton.OK,
                    MessageBoxImage.Stop, ExitCode.UnexpectedError);
            }

            return spInf.IsSignedByHPResult;
        }

        /// <summary>
        /// Both parameters are optional; null or empty keeps whatever the original command line had
        /// for that switch.
        /// </summary>
        internal static void Relaunch(string newCultureText=null, string newConfigFile = null)
        {
            string[] originalCmdLine = Environment.GetCommandLineArgs();
            String exeName = Assembly.GetExecutingAssembly().Location;
            // When the executing assembly is a .dll, the matching .exe is launched instead, e.g.
            // ImagePal.dll becomes ImagePal.exe.
            if (exeName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                exeName = exeName.Substring(0, exeName.Length - 4) + ".exe";
            }

            // we restart with all the original param, except： /Lang: or /File: if needed
            StringBuilder newArgs = new StringBuilder();
            // Starts at 1 to skip the executable path at index 0; each kept argument is re-quoted,
            // so /Silent becomes "/Silent".
            for (int i = 1; i < originalCmdLine.Length; i++)
            {
                // An existing /Lang: is dropped only when a replacement culture is supplied.
                if (originalCmdLine[i].StartsWith("/Lang:", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(newCultureText)) continue;
                // If a config file is passed on the command line, skip this argument.
                if (originalCmdLine[i].StartsWith("/File:", StringComparison.OrdinalIgnoreCase) && !(string.IsNullOrEmpty(newConfigFile)))
                {
                    continue;
                }
                newArgs.AppendFormat("\"{0}\" ", originalCmdLine[i]);
            }

            // We add these new ones for the new language choice
            if (!string.IsNullOrEmpty(newCultureText))
            {
                // New switches go after the kept ones, e.g. newCultureText "de" appends /Lang:de.
                newArgs.AppendFormat("/Lang:{0} ", newCultureText);
            }

            //We add these new ones for the selected config file
            if (!string.IsNullOrEmpty(newConfigFile))
            {
                // The path is quoted so a config file path containing spaces stays one argument.
                newArgs.AppendFormat("/File:\"{0}\" ", newConfigFile);
            }

            // We start a new process first, since we've not shutdown this UI yet.
            Process p = new Process
            {
                StartInfo =
                {
                    FileName = exeName,
                    WorkingDirectory = Path.GetDirectoryName(exeName) ?? throw new InvalidOperationException(),
                    Arguments = newArgs.ToString().Trim()
                }
            };
            // The new process starts before this window closes; if Start throws, the catch leaves
            // the current window open.
            try
            {
                p.Start();
                Application.Current.MainWindow.Close();
            }
            catch { }
        }

        /// <summary>
        /// Culture subfolder names searched for satellite resource assemblies; folders without the
        /// file are skipped.
        /// </summary>
        private static string[] listOfLanguageSubDirs = new string[] {"de", "es", "en", "fr", "it", "ja", "ko", "pt-BR", "ru", "zh-HANS", "zh-HANT"};
        /// <summary>
        /// Helper DLL names expected beside the main assembly; each one present must pass the
        /// signature check.
        /// </summary>
        private static string[] listOfManageabilitySolutionsDLLs = new string[] { "Compress.dll", "CvaFile.dll", "DriverPackBuilder.dll", "DriverPackBuilderClass.dll", "IniFile.dll", "LogClassLibrary.dll", "MgmtData.dll", "Win32Api.dll" };
        /// <summary>
        /// Loads every assembly this one references and checks the signature of the file it was
        /// loaded from; an exception from Assembly.Load is not caught here and leaves OnStartup.
        /// </summary>
        internal string CheckForSignedAppAssemblies()
        {
            var errorDllList = new StringBuilder();
            AssemblyName assemblyName;
            foreach (var dll in new List<AssemblyName>(Assembly.GetAssembly(typeof(App)).GetReferencedAssemblies()))
            {
                assemblyName = dll;
                Assembly dllName = Assembly.Load(assemblyName);
                if (!Utilities.IsSignedAssemblyCheck(dllName.Location))
                {
                    errorDllList.AppendLine(dllName.Location);
                }
            }

            return errorDllList.ToString();
        }
        /// <summary>
        /// Resolves the folder of the resource assembly and checks each culture's satellite DLL
        /// beneath it.
        /// </summary>
        internal string CheckForSignedResourceStringsAssemblies()
        {
            string appFilePath = Path.GetDirectoryName(Assembly.GetAssembly(typeof(HPIAResources.Strings)).Location);

            var errorDllList = new StringBuilder();
            foreach (string lang  in listOfLanguageSubDirs)
            {
                string resouceFile = Path.Combine(appFilePath, lang, "HPIAResources.resources.dll");
                // A file that throws during the check is logged and added to the failure list, so
                // it blocks start-up.
                if (File.Exists(resouceFile))
                {
                    try
                    {
                        if (!Utilities.IsSignedAssemblyCheck(resouceFile))
                        {
                            errorDllList.AppendLine(resouceFile);
                        }
                    }
                    catch(Exception e)
                    {
                        Logger.Default.WriteLine("Exception in CheckForSignedResourceStringsAssemblies :{0}", e.Message);
                        errorDllList.AppendLine(resouceFile);
                    }
                }
            }

            return errorDllList.ToString();
        }

        /// <summary>
        /// Same pattern as the resource check, applied to the helper DLLs in this assembly's
        /// folder.
        /// </summary>
        internal string CheckForSignedManageabilitySolutionsAssemblies()
        {
            string appFilePath = Path.GetDirectoryName(Assembly.GetAssembly(typeof(App)).Location);

            var errorDllList = new StringBuilder();
            foreach (string manageSolutionDLL in listOfManageabilitySolutionsDLLs)
            {
                string manageSolutionsDLLFile = Path.Combine(appFilePath, manageSolutionDLL);
                // An absent DLL is not counted as a failure; only files that exist are checked.
                if (File.Exists(manageSolutionsDLLFile))
                {
                    try
                    {
                        if (!Utilities.IsSignedAssemblyCheck(manageSolutionsDLLFile))
                        {
                            errorDllList.AppendLine(manageSolutionsDLLFile);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Default.WriteLine("Exception in CheckForSignedResourceStringsAssemblies :{0}", e.Message);
                        errorDllList.AppendLine(manageSolutionsDLLFile);
                    }
                }
            }

            // Empty when every present DLL passed, which OnStartup treats as success.
            return errorDllList.ToString();
        }
    }
}
