/*
 * Declares downloading either from a given web job or with optional forcing.
 */
namespace ImageInfo.Interfaces
{
    public interface ISupportedPlatformsService
    {
        void Download(WebDownloadJob job);
        void Download(bool force = false);
    }
}
