using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using HPIAResources;
using ImageInfo.Interfaces;

namespace ImageInfo
{
    /// <summary>
    /// The service the comparisons share: what is known of the loaded target and reference, and
    /// the rules for comparing versions, dates and providers and for putting values into
    /// DataTable filters. The app replaces Default with its own service (which captures this
    /// computer) before anything reads it.
    /// </summary>
    public class TRService : ITRService
    {
        private static readonly string[] DateFormats =
        {
            "M-d-yyyy", "M/d/yyyy", "yyyy-M-d", "yyyy/M/d", "yyyy-MM-ddTHH:mm:ss", "yyyyMMddHHmmss", "yyyyMMdd"
        };

        public static TRService Default { get; set; } = new TRService();

        public TRGeneralInfo TargetGeneralInfo { get; private set; } = new TRGeneralInfo();

        public TRGeneralInfo ReferenceGeneralInfo { get; private set; } = new TRGeneralInfo();

        /// <summary>
        /// Reads the general information of the target (isTarget) or the reference; with
        /// isTargetSameAsReference the one configuration stands for both.
        /// </summary>
        public bool XmlGeneralInfo(bool isTarget, TRConfiguration.Source source, StreamReader xml, out string error, out bool errorInTarget, bool isTargetSameAsReference = false)
        {
            error = string.Empty;
            errorInTarget = isTarget;

            DataSet ds;
            try
            {
                ds = XmlHelper.LoadConfig(xml, TRKey.XPATH);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                error = Strings.ERROR_NOT_ENOUGH_DATA;
                return false;
            }

            DataRow row = ds.Tables[0].Rows[0];
            var info = new TRGeneralInfo(TRConfiguration.IsFromHP(source),
                row.Table.Columns.Contains("DateLastModified") ? row["DateLastModified"].ToString() : string.Empty);
            if (isTarget || isTargetSameAsReference)
            {
                TargetGeneralInfo = info;
            }
            if (!isTarget || isTargetSameAsReference)
            {
                ReferenceGeneralInfo = info;
            }
            return true;
        }

        /// <summary>
        /// True when the XML is a configuration: an ImagePal document with a System section.
        /// </summary>
        public bool IsValid(StreamReader xml, out string error)
        {
            error = string.Empty;
            try
            {
                if (XmlHelper.SelectNode(xml, TRKey.XPATH) != null)
                {
                    return true;
                }
                error = Strings.ERROR_NOT_ENOUGH_DATA;
            }
            catch (XmlException ex)
            {
                error = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// The library has no capture tool: the app's own service captures this computer. Null
        /// here.
        /// </summary>
        public virtual StreamReader GetThisComputerConfig()
        {
            return null;
        }

        /// <summary>
        /// Two configurations can be compared when they come from the same platform and the same
        /// OS (version and, where both give it, architecture). Otherwise error is errFmt filled
        /// with the two keys.
        /// </summary>
        public bool CanCompare(TRKey targetKey, TRKey baseKey, string errFmt, out string error)
        {
            error = string.Empty;
            if (targetKey != null && baseKey != null && targetKey.IsValid && baseKey.IsValid &&
                string.Equals(targetKey.SystemID, baseKey.SystemID, StringComparison.OrdinalIgnoreCase) &&
                MajorMinor(targetKey.OSVersion) == MajorMinor(baseKey.OSVersion) &&
                (targetKey.OSArchitecture.Length == 0 || baseKey.OSArchitecture.Length == 0 ||
                 string.Equals(targetKey.OSArchitecture, baseKey.OSArchitecture, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            error = string.Format(errFmt, targetKey?.ToString() ?? string.Empty, baseKey?.ToString() ?? string.Empty);
            return false;
        }

        public bool CanCompare(StreamReader xmlTarget, StreamReader xmlReference, string errFmt, out string error)
        {
            TRKey targetKey, baseKey;
            TRKey.Get(xmlTarget, out targetKey, WorkFlow.Unknown);
            TRKey.Get(xmlReference, out baseKey, WorkFlow.Unknown);
            return CanCompare(targetKey, baseKey, errFmt, out error);
        }

        /// <summary>
        /// Compares two dotted versions part by part: the leading numbers of two parts compare as
        /// numbers ("1.10" is newer than "1.9", "1.08" equals "1.8"), the rest as text without
        /// case ("F.08" is older than "F.10"). A missing part counts as 0, so "1.2" equals "1.2.0";
        /// with ignoreMissingVerParts only the parts both have are compared, so "1.2" also equals
        /// "1.2.3". An empty version is older than any other. Returns -1, 0 or 1.
        /// </summary>
        public int CompareVersion(string str1, string str2, bool ignoreMissingVerParts = false)
        {
            string[] parts1 = VersionParts(str1);
            string[] parts2 = VersionParts(str2);
            if (parts1.Length == 0 || parts2.Length == 0)
            {
                return Math.Sign(parts1.Length - parts2.Length);
            }

            int count = ignoreMissingVerParts ? Math.Min(parts1.Length, parts2.Length) : Math.Max(parts1.Length, parts2.Length);
            for (int i = 0; i < count; i++)
            {
                int result = CompareVersionPart(i < parts1.Length ? parts1[i] : "0", i < parts2.Length ? parts2[i] : "0");
                if (result != 0)
                {
                    return result;
                }
            }
            return 0;
        }

        /// <summary>
        /// Compares two dates as configurations give them ("6-21-2006", "2006-06-21",
        /// "20060621000000.000000+000", ...). An empty date is older than any other; dates that
        /// do not parse compare as text. Returns -1, 0 or 1.
        /// </summary>
        public int CompareDate(string dt1, string dt2)
        {
            dt1 = (dt1 ?? string.Empty).Trim();
            dt2 = (dt2 ?? string.Empty).Trim();
            if (dt1.Length == 0 || dt2.Length == 0)
            {
                return Math.Sign(dt1.Length - dt2.Length);
            }

            DateTime date1, date2;
            if (ParseDate(dt1, out date1) && ParseDate(dt2, out date2))
            {
                return date1.Date.CompareTo(date2.Date);
            }
            return Math.Sign(string.Compare(dt1, dt2, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsProviderMicrosoft(string provider)
        {
            return !string.IsNullOrEmpty(provider) && provider.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The value for a quoted string in a DataTable filter: each ' doubled.
        /// </summary>
        public string EscSqlValue(string str)
        {
            return (str ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// The value for a quoted LIKE pattern in a DataTable filter: ' doubled, and the wildcards
        /// * and % and the brackets taken literally by enclosing them in brackets.
        /// </summary>
        public string EscSqlLikeValue(string str)
        {
            var sb = new StringBuilder();
            foreach (char c in str ?? string.Empty)
            {
                switch (c)
                {
                    case '*':
                    case '%':
                    case '[':
                    case ']':
                        sb.Append('[').Append(c).Append(']');
                        break;
                    case '\'':
                        sb.Append("''");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        private static string MajorMinor(string version)
        {
            string[] parts = version.Split('.');
            return parts.Length > 1 ? parts[0] + "." + parts[1] : version;
        }

        private static string[] VersionParts(string version)
        {
            version = (version ?? string.Empty).Trim();
            return version.Length == 0 ? new string[0] : version.Split('.');
        }

        private static int CompareVersionPart(string part1, string part2)
        {
            string rest1, rest2;
            long? number1 = LeadingNumber(part1.Trim(), out rest1);
            long? number2 = LeadingNumber(part2.Trim(), out rest2);
            if (number1.HasValue && number2.HasValue)
            {
                if (number1.Value != number2.Value)
                {
                    return number1.Value < number2.Value ? -1 : 1;
                }
                return Math.Sign(string.Compare(rest1, rest2, StringComparison.OrdinalIgnoreCase));
            }
            return Math.Sign(string.Compare(part1.Trim(), part2.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private static long? LeadingNumber(string part, out string rest)
        {
            int digits = 0;
            while (digits < part.Length && digits < 18 && part[digits] >= '0' && part[digits] <= '9')
            {
                digits++;
            }
            rest = part.Substring(digits);
            return digits == 0 ? (long?)null : long.Parse(part.Substring(0, digits), CultureInfo.InvariantCulture);
        }

        private static bool ParseDate(string text, out DateTime date)
        {
            // A WMI date ("yyyyMMddHHmmss.ffffff+zzz") is read by its first 14 digits.
            if (text.Length > 14 && text[14] == '.')
            {
                text = text.Substring(0, 14);
            }
            return DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date) ||
                   DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date);
        }
    }
}
