/*
 * Declares loading general info from XML streams into target or reference, checking XML validity
 * and comparability, comparing version and date strings, and escaping SQL values and LIKE
 * patterns.
 */
namespace ImageInfo.Interfaces
{
    public interface ITRService
    {
        TRGeneralInfo TargetGeneralInfo { get; }
        TRGeneralInfo ReferenceGeneralInfo { get; }
        /// <summary>
        /// Reports success as a bool with failure details in error and errorInTarget;
        /// isTargetSameAsReference defaults to false.
        /// </summary>
        bool XmlGeneralInfo(bool isTarget, TRConfiguration.Source source, System.IO.StreamReader xml, out string error, out bool errorInTarget, bool isTargetSameAsReference = false);
        bool IsValid(System.IO.StreamReader xml, out string error);
        System.IO.StreamReader GetThisComputerConfig();
        bool CanCompare(TRKey targetKey, TRKey baseKey, string errFmt, out string error);
        bool CanCompare(System.IO.StreamReader xmlTarget, System.IO.StreamReader xmlReference, string errFmt, out string error);
        int CompareVersion(string str1, string str2, bool ignoreMissingVerParts = false);
        int CompareDate(string dt1, string dt2);
        bool IsProviderMicrosoft(string provider);
        string EscSqlValue(string str);
        string EscSqlLikeValue(string str);
    }
}
