namespace ImageInfo
{
    /// <summary>
    /// What a web request is made for: the workflow, whether it fetches solutions, and the
    /// download operation. Requests carry it in their User-Agent.
    /// </summary>
    public class WebRequestParam
    {
        public WorkFlow WorkFlow { get; }
        public bool IsSolutionDownload { get; }
        public Solutions.JobOperation DownloadOperation { get; set; }

        public WebRequestParam(WorkFlow workFlow, bool isSolutionDownload)
        {
            WorkFlow = workFlow;
            IsSolutionDownload = isSolutionDownload;
            DownloadOperation = Solutions.JobOperation.None;
        }

        public string UserAgent
        {
            get
            {
                string version = typeof(WebRequestParam).Assembly.GetName().Version.ToString();
                return IsSolutionDownload
                    ? string.Format("ImageInfo/{0} ({1}; {2})", version, WorkFlow, DownloadOperation)
                    : string.Format("ImageInfo/{0} ({1})", version, WorkFlow);
            }
        }
    }
}
