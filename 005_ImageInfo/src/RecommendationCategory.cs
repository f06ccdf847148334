namespace ImageInfo
{
    /// <summary>
    /// The area a recommendation belongs to. Recommendations are sorted by this value, so the
    /// member order is the order the lists show. None (0) is what an unknown CVA category gives.
    /// </summary>
    public enum RecommendationCategory
    {
        None,
        WinPEDriverPack,
        BIOSPassword,
        TPMPrep,
        BIOS,
        BIOSSettings,
        TPM,
        DriverPack,
        Drivers,
        DPBDrivers,
        NonDPBDrivers,
        QFEs,
        Software,
        Firmware,
        Accessories,
        Total
    }
}
