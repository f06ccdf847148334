/*
 * Runs ImageCapture.exe from the application folder as a background job and turns its work into
 * progress reports, an exit code and, optionally, XML text. DoWork builds the command line, starts
 * the process and polls until it exits, sending periodic non-interactive progress messages. When
 * no output file is given, it also reads XML lines from a named pipe into a StringBuilder that
 * XMLOut exposes afterwards. Meanwhile each stdout line goes to
 * imageCaptureApp_OutputDataReceived, which decodes it from hex and reports progress scaled by a
 * running line count.
 */
using System;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.IO;
using ImagePal.Common;

namespace ImagePal
{
    class ImageCaptureJob : ImageInfo.BackgroundJob
    {
        private const int OUT_XML_INIT_CAPACITY = 4096;
        public int ExitCode { get; private set; }
        private const int EXIT_CODE_UNSUPPORTED_PLATFORM = 5;
        /// <summary>
        /// Stays null unless DoWork opens the pipe, so XMLOut is null when results go to a file.
        /// </summary>
        private StringBuilder _OutXML;
        private string _OutputFile;
        private bool _SkipBIOSSettings;
        private int _LangId;
        /// <summary>
        /// Counts stdout lines seen so far; it drives the progress percentage and causes the first
        /// three lines to be skipped.
        /// </summary>
        private int _LineOutput;
	    private const int NUM_LINES_OUTPUT_ESTIMATE = 1000;
        private const double NONINTERACTIVE_STEP = 2; // percentage of total operation
		
        public ImageCaptureJob(ImageInfo.ProgressWindow progWnd, int langId = 0, bool skipBIOSSettings = false, string outputFile = null)
        : base (progWnd)
        {
            // These casts throw if the window passed in is not an ImageCaptureProgressWnd.
            _ProgressBar = ((ImageCaptureProgressWnd)_ProgressWindow).progressBar;
            _TextBlockDescription = ((ImageCaptureProgressWnd)_ProgressWindow).Description;
            _LangId = langId;
            _SkipBIOSSettings = skipBIOSSettings;
            _OutputFile = outputFile;
            ExitCode = 0;
        }

        protected override void DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // With no output file, the XML comes back over a pipe instead of being written by the
            // tool.
            bool returnToClient = (string.IsNullOrEmpty(_OutputFile));

            StreamReader strm = null;
            this.WorkEventArgs = e;
            string line;
            System.Diagnostics.Process imageCaptureApp = new System.Diagnostics.Process();
            imageCaptureApp.StartInfo.FileName = System.AppDomain.CurrentDomain.BaseDirectory + @"ImageCapture.exe";
            if (Utilities.IsSignedAssemblyCheck(imageCaptureApp.StartInfo.FileName))
            {
                imageCaptureApp.StartInfo.CreateNoWindow = true;
                imageCaptureApp.StartInfo.UseShellExecute = false;
                imageCaptureApp.StartInfo.RedirectStandardOutput = true;
                imageCaptureApp.StartInfo.RedirectStandardError = true; // need this to avoid possible process lockup

                // Example: skip set, langId 1033 and no file give "/SKIPBIOSSETTINGS /LANG:1033
                // /OUTHEXTSTRING /FROMIMAGEPAL"; a file path is quoted so spaces survive.
                if (_SkipBIOSSettings)
                    imageCaptureApp.StartInfo.Arguments = "/SKIPBIOSSETTINGS " ;

                if (_LangId != 0)
                    imageCaptureApp.StartInfo.Arguments += "/LANG:" + _LangId.ToString() + " ";

                imageCaptureApp.StartInfo.Arguments += "/OUTHEXTSTRING ";
                imageCaptureApp.StartInfo.Arguments += returnToClient ? "/FROMIMAGEPAL" : "\"" + _OutputFile + "\"";

                // set up output redirection
                imageCaptureApp.OutputDataReceived += new DataReceivedEventHandler(imageCaptureApp_OutputDataReceived);

                try
                {
                    if (imageCaptureApp.Start())
                    {
                        if (returnToClient)
                        {
                            // Open named pipe and wait for connection from client
                            NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", "HPImagePalPipe", PipeDirection.In);
                            // If nothing connects in time, Connect throws and the catch below
                            // stores the message in LastError.
                            pipeClient.Connect(5000); // wait only 5 seconds.
                            // Pipe text is read as UTF-16, matching the Unicode decoding applied
                            // to stdout lines.
                            strm = new StreamReader(pipeClient, System.Text.Encoding.Unicode);
                            _OutXML = new StringBuilder(OUT_XML_INIT_CAPACITY);
                        }

                        Utilities.SendNoninteractiveProgressMessage(HPIAResources.Strings.ANALYZING_TARGET, NONINTERACTIVE_STEP);
                        // Asynchronous reads can only begin after Start; output lines then reach
                        // the handler on another thread.
                        imageCaptureApp.BeginOutputReadLine();
                        imageCaptureApp.BeginErrorReadLine();                        

                        int num_delays = 0;
                        Stopwatch timer = new Stopwatch();
                        timer.Start();

                        while (!imageCaptureApp.HasExited)
                        {
                            if (CancellationPending)
                            {
                                imageCaptureApp.Kill();
                                WorkEventArgs.Cancel = true;
                                break;
                            }
                            // Adds at most eight extra progress steps, one per half second of
                            // running time.
                            if (num_delays < 8 && (timer.ElapsedMilliseconds > 500)) // maximum 8 retries
                            {
                                Utilities.SendNoninteractiveProgressMessage(HPIAResources.Strings.ANALYZING_TARGET, NONINTERACTIVE_STEP);
                                timer.Reset();
                                timer.Start();
                                num_delays++;
                            }
                            if (strm != null)
                            {
                                // ReadLine blocks until the tool writes a line or closes the pipe,
                                // so this loop also waits on the pipe; empty lines are dropped.
                                if (!string.IsNullOrEmpty(line = strm.ReadLine()))
                                {
                                    _OutXML.AppendLine(line);
                                }
                            }
                        }

                        Utilities.SendNoninteractiveProgressMessage(HPIAResources.Strings.TARGET_ANALYZED, NONINTERACTIVE_STEP);
                        if (strm != null)
                        {
                            if (!WorkEventArgs.Cancel)
                            {
                                // Drains whatever the tool wrote before exiting, up to end of
                                // stream; skipped after a cancel.
                                while ((line = strm.ReadLine()) != null)
                                {
                                    if (line.Length > 0)
                                        _OutXML.AppendLine(line);
                                }
                            }
                            strm.Close();
                            strm.Dispose();
                            strm = null;
                        }

                        // Any exit code is recorded, but only code 5 becomes an error, through the
                        // throw caught below.
                        ExitCode = imageCaptureApp.ExitCode;
                        ReportProgress(100, HPIAResources.Strings.COMPLETED);

                        if (ExitCode == EXIT_CODE_UNSUPPORTED_PLATFORM)
                        {
                            throw new System.Exception(HPIAResources.Strings.APP_MSG_UNSUPPORTED_PLATFORM);
                        }
                    }
                }
                
                catch (System.Exception exp)
                {
                    // Errors are stored rather than rethrown, so the job still completes and the
                    // caller checks LastError.
                    this.LastError = exp.Message;
                }                
            }
            else 
            {
                // The tool is never started when the check fails.
                this.LastError = string.Format("{0}\n\n{1}", HPIAResources.Strings.ERR_AUTHENTICODE_CHECK_FAILED, imageCaptureApp.StartInfo.FileName);

            }

            imageCaptureApp.Dispose();
            imageCaptureApp = null;
        }

        /// <summary>
        /// Converts each pair of hex digits at even offsets, e.g. "4100" gives {0x41, 0x00}; an odd
        /// length or a non-hex digit throws.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }
        
        private void imageCaptureApp_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data) && _LineOutput > 2)
            {
                string packageName = "";

                byte[] eb = StringToByteArray(e.Data.Trim());
                packageName = System.Text.Encoding.Unicode.GetString(eb);
                ReportProgress((int)(_LineOutput*100.0 / NUM_LINES_OUTPUT_ESTIMATE), packageName);
            }
	        // The count stops at 950, so this handler reports at most 95 percent until DoWork
	        // reports 100.
	        if (_LineOutput < NUM_LINES_OUTPUT_ESTIMATE - 50)
			{
				_LineOutput++;
			}
        }

        /// <summary>
        /// Null when an output file was given or before DoWork runs.
        /// </summary>
        public StringBuilder XMLOut { get { return _OutXML; } }
    }
}
