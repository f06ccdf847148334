namespace ImageInfo
{
    /// <summary>
    /// The channel (a named pipe) that a program starting the app with /ipc:name gives it.
    /// </summary>
    public class InterProc
    {
        public InterProc(string pipeName)
        {
            PipeName = pipeName;
        }

        public string PipeName { get; }
    }
}
