namespace ImageInfo
{
    /// <summary>
    /// The download job the product catalog and the platform list are fetched by. Only the type
    /// is here so far: its work (downloads over HTTP/FTP, signature checks) comes with the
    /// solutions (issue 6).
    /// </summary>
    public class WebDownloadJob
    {
    }
}
