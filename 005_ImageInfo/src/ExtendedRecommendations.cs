namespace ImageInfo
{
    /// <summary>
    /// The recommendations and result tables of one product and OS of a multi-product analysis
    /// (driver pack, softpaq download), kept after the result tabs move on to the next one.
    /// </summary>
    public class ExtendedRecommendations
    {
        public Recommendations Recommendations { get; set; }
        public string ProductName { get; set; }
        public string SystemID { get; set; }
        public string OSName { get; set; }
        public TRKey TRKey { get; set; }
        public TRAdvisory TRAdvisory { get; set; }
        public TRSystemInfo TRSystemInfo { get; set; }
        public TRSecurityCenter TRSecurityCenter { get; set; }
        public TRSoftwareInstalled TRSoftwareInstalled { get; set; }
        public TRQFEs TRQFEs { get; set; }
        public TRBIOSSettings TRBIOSSettings { get; set; }
        public TRDevices TRDevices { get; set; }
        public TRFirmware TRFirmware { get; set; }
    }
}
