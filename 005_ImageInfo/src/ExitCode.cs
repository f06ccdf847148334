namespace ImageInfo
{
    /// <summary>
    /// The process exit codes. 0 is success; 0x100 and up are warnings (the run did nothing or
    /// needs a reboot); 0x1000 and up are errors in what the user gave (command line,
    /// configurations, connection); 0x2000 and up are failures of an operation. The second names
    /// are the ones other parts of the app use for the same codes.
    /// </summary>
    public enum ExitCode
    {
        Success = 0,

        WarningUserCanceled = 0x100,
        Warning_NoneSelected = 0x101,
        NONE_SELECTED = Warning_NoneSelected,
        NoUpdatesFound = 0x102,
        CMDLINE_NOTHING_TO_DOWNLOAD = NoUpdatesFound,
        NoRecommendds = 0x103,
        EMPTY_RECOMMENDATIONS = NoRecommendds,
        InstallRebootRequired = 0x104,

        ParserError = 0x1000,
        EXIT_CODE_USR_ERR_MISSING_ARGUMENT = 0x1001,
        UnsupportedPlatform = 0x1002,
        InvalidSoftPaqNumber = 0x1003,
        HPIANotSupported = 0x1004,
        EXIT_CODE_USR_ERR_TARGET_CONFIG_INVALID = 0x1005,
        EXIT_CODE_USR_ERR_REF_CONFIG_INVALID = 0x1006,
        CONFIG_NOT_FOUND = 0x1007,
        EXIT_CODE_USR_ERR_CONNECTION_MISSING = 0x1008,
        NoInternetAccess = EXIT_CODE_USR_ERR_CONNECTION_MISSING,
        NO_INTERNET_CONNECTION = EXIT_CODE_USR_ERR_CONNECTION_MISSING,
        InternetConnectionDown_Error = EXIT_CODE_USR_ERR_CONNECTION_MISSING,
        ERROR_BAD_ENVIRONMENT = EXIT_CODE_USR_ERR_CONNECTION_MISSING,
        EXIT_CODE_USR_ERR_CLIENT_NOT_ENTITLED_TO_CAPTURE = 0x1009,

        UnexpectedError = 0x2000,
        Unexpected = UnexpectedError,
        UNHANDLED_EXCEPTION = UnexpectedError,
        Failed = 0x2001,
        GENERIC_ERROR_OPERATION_FAILED = Failed,
        EXIT_CODE_USG_ERR_TARGET_CONFIG_INVALID = 0x2002,
        EXIT_CODE_USG_ERR_REF_CONFIG_INVALID = 0x2003,
        EXIT_CODE_USG_ERR_WEBCALL_FAILED = 0x2004,
        ImageCaptureFailed = 0x2005,
        EXIT_CODE_USG_ERR_IMAGE_CAPTURE_FAILED = ImageCaptureFailed,
        FileIOError = 0x2006,
        ERROR_COULD_NOT_CREATE_FILE = FileIOError,
        EXPORT_FAILED = FileIOError,
        SaveHtmlError = 0x2007,
        ExtractError = 0x2008,
        InstallFailed = 0x2009,
        AuthenticodeCheckError = 0x200A,
        SoftpaqVerifyBadFile = 0x200B,
        SoftpaqVerifyNotSigned = 0x200C,
        SoftpaqVerifyInvalidCertChain = 0x200D,

        /// <summary>The bits an exit code keeps.</summary>
        ExitErrMask = 0xFFFF,
        /// <summary>The bit every operation failure carries.</summary>
        WinHighErrMask = 0x2000
    }
}
