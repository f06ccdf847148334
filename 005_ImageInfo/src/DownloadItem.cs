using System.IO;

namespace ImageInfo
{
    /// <summary>
    /// A file downloaded into memory, and the error of the download when it failed.
    /// </summary>
    public class DownloadItem : MemoryStream
    {
        public string LastError { get; set; }

        public DownloadItem Clone()
        {
            var copy = new DownloadItem { LastError = LastError };
            WriteTo(copy);
            copy.Position = 0;
            return copy;
        }
    }
}
