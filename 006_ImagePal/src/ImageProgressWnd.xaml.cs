/*
 * Hosts the progress window for an image capture. The constructor sets the title and creates an
 * ImageCaptureJob bound to this window. XMLOut and ExitCode cast the inherited _BGJob back to that
 * job type to read its results. Closing while the job is busy first shows a cancelling message.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using ImageInfo;

using HPIAResources;

namespace ImagePal
{
  /// <summary>
  /// Progress box window for Image Capture.
  /// </summary>
  public partial class ImageCaptureProgressWnd : ImageInfo.ProgressWindow
  {
    public ImageCaptureProgressWnd(string title, int langId = 0, bool skipBIOSSettings = false, string outputFile = null)
    {
      InitializeComponent();
      Title = title;
      _BGJob = new ImageCaptureJob(this, langId, skipBIOSSettings, outputFile);
    }

    protected override void Window_Closing(object sender, CancelEventArgs e)
    {
      if (_BGJob.IsBusy)
        {
          // The notice is set before the base closing handler runs, so it is in place while the
          // busy job is being stopped.
          Description.Text = Strings.CANCELLING_OPERATION;
        }

      base.Window_Closing(sender, e);
    }

    public System.Text.StringBuilder XMLOut
    {
      get
      {
        return ((ImageCaptureJob)_BGJob).XMLOut;
      }
    }

    public int ExitCode
    {
      get { return ((ImageCaptureJob)_BGJob).ExitCode; }
    }
  }
}
