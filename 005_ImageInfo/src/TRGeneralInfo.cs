namespace ImageInfo
{
    /// <summary>
    /// What the service knows of one loaded configuration beyond its sections.
    /// </summary>
    public class TRGeneralInfo
    {
        /// <summary>True when the configuration is one of the maker's references.</summary>
        public bool FromHP { get; }

        /// <summary>When the configuration was last changed, as its System section gives it; empty when it does not.</summary>
        public string DateLastModified { get; }

        public TRGeneralInfo() : this(false, string.Empty)
        {
        }

        public TRGeneralInfo(bool fromHP, string dateLastModified)
        {
            FromHP = fromHP;
            DateLastModified = dateLastModified;
        }
    }
}
