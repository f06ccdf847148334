namespace ImageInfo
{
    /// <summary>
    /// Where a target or reference configuration comes from.
    /// </summary>
    public static class TRConfiguration
    {
        public enum Source
        {
            /// <summary>A configuration file the user names.</summary>
            FILE,
            /// <summary>Captured from the computer the app runs on.</summary>
            NOT_FILE_THIS_COMPUTER,
            /// <summary>Downloaded from the download server for the other side's platform.</summary>
            NOT_FILE_FROM_HP,
            HP,
            ImageRef,
            ServerDisk
        }

        /// <summary>
        /// True for the sources that deliver the maker's reference configurations.
        /// </summary>
        public static bool IsFromHP(Source source)
        {
            return source == Source.NOT_FILE_FROM_HP || source == Source.HP || source == Source.ImageRef || source == Source.ServerDisk;
        }
    }
}
