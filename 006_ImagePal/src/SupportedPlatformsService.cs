using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using HPIAResources;
using ImageInfo;
using ImageInfo.Interfaces;

namespace ImagePal
{
    /// <summary>
    /// Fetches the supported platform list into SupportedPlatforms.Items, through
    /// GetSupportedPlatformsJob, and tells the product lists that it is ready.
    /// </summary>
    internal class SupportedPlatformsService : ISupportedPlatformsService
    {
        /// <summary>
        /// A list already fetched is kept unless force is set.
        /// </summary>
        public void Download(bool force = false)
        {
            if (SupportedPlatforms.Items == null || force)
            {
                using (var wnd = new GetSupportedPlatformsProgressWnd(Strings.DOWNLOADING_PLATFORMLIST))
                {
                    wnd.Owner = Application.Current?.MainWindow;
                    wnd.ShowDialog();
                    if (!wnd.Cancelled && wnd.Platforms != null)
                    {
                        SupportedPlatforms.Items = wnd.Platforms;
                    }
                }
            }
            SendReady();
        }

        public void Download(WebDownloadJob job)
        {
            var platformsJob = (GetSupportedPlatformsJob)job;
            platformsJob.Start();
            if (platformsJob.Valid)
            {
                SupportedPlatforms.Items = platformsJob.Platforms;
            }
            SendReady();
        }

        private static void SendReady()
        {
            if (SupportedPlatforms.Items != null)
            {
                Messenger.Default.Send(new NotificationMessage(Constants.SupportedPlatformListReady), Constants.SupportedPlatformListReady);
            }
        }
    }
}
