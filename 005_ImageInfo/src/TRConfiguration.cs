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

        /// <summary>A source as the configuration lists show it.</summary>
        public class Info
        {
            public Info(Source id, string name)
            {
                Id = id;
                Name = name;
            }

            public Source Id { get; }
            public string Name { get; }
        }

        public static Info[] Sources { get; } =
        {
            new Info(Source.NOT_FILE_THIS_COMPUTER, HPIAResources.Strings.CONFIGURATION_SOURCE_THIS_COMPUTER),
            new Info(Source.NOT_FILE_FROM_HP, HPIAResources.Strings.CONFIGURATION_SOURCE_FROM_HP),
            new Info(Source.HP, HPIAResources.Strings.CONFIGURATION_SOURCE_FROM_HP),
            new Info(Source.ImageRef, HPIAResources.Strings.CONFIGURATION_SOURCE_FROM_HP)
        };

        /// <summary>
        /// True for the sources that deliver the maker's reference configurations.
        /// </summary>
        public static bool IsFromHP(Source source)
        {
            return source == Source.NOT_FILE_FROM_HP || source == Source.HP || source == Source.ImageRef || source == Source.ServerDisk;
        }
    }
}
