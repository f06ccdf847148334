/*
 * Builds the XML text of configurations and knowledge bases for the compare-engine tests. The
 * builders return fragments that callers nest: UpdateInfo inside Solutions, Solutions inside
 * SystemPart, Device or Software, and those inside SystemInfo or bare sections. Config wraps the
 * sections in one ImagePal document and returns a reader. KB turns each string into its own zipped
 * knowledge base file, the form Init reads for the common archive.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ImageInfo.Tests
{
    /// <summary>
    /// Sections of configurations and knowledge bases for the compare-engine tests.
    /// </summary>
    internal static class AnalysisXml
    {
        public const string NetClass = "{4d36e972-e325-11ce-bfc1-08002be10318}";
        public const string BluetoothClass = "{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}";
        /// <summary>
        /// Marks a device without a driver. Device leaves its class description empty.
        /// </summary>
        public const string NoDriver = "0000-00-00-0000-000000000000";

        /// <summary>
        /// The product name, system ID 8470, OS 10.0.17134 and TPM 2.0 are fixed. Tests assert
        /// these values and test rule conditions against them.
        /// </summary>
        public static string SystemPart(string name, string biosVersion, string solutions = "")
        {
            return "<System><ComputerName>" + name + "</ComputerName><ProductName>Desktop 800</ProductName><SystemID>8470</SystemID>" +
                   "<BiosVersion>" + biosVersion + "</BiosVersion><OSVersion>10.0.17134</OSVersion>" + solutions + "</System>" +
                   "<TPM><Version>2.0</Version><ManufacturerVersion>7.2</ManufacturerVersion></TPM>";
        }

        public static string SystemInfo(params string[] parts)
        {
            return "<SystemInfo>" + string.Concat(parts) + "</SystemInfo>";
        }

        /// <summary>
        /// Defaults to a Recommended release type and an empty category.
        /// </summary>
        public static string UpdateInfo(string id, string name, string version, string releaseType = "Recommended", string category = "")
        {
            return "<UpdateInfo><Id>" + id + "</Id><Name>" + name + "</Name><Version>" + version + "</Version><ReleaseType>" + releaseType +
                   "</ReleaseType><Category>" + category + "</Category></UpdateInfo>";
        }

        public static string Solutions(params string[] updateInfos)
        {
            return "<Solutions>" + string.Concat(updateInfos) + "</Solutions>";
        }

        public static string Device(string classGuid, string name, string deviceId, string provider, string date, string version, string solutions = "")
        {
            // The hardware id is the device id up to its last backslash. For example,
            // "USB\VID_8087&PID_0A2B\5&2" gives "USB\VID_8087&PID_0A2B". An id without a backslash
            // is kept whole.
            string hardwareId = deviceId.Contains("\\") ? deviceId.Substring(0, deviceId.LastIndexOf('\\')) : deviceId;
            return "<Device><ClassGuid>" + classGuid + "</ClassGuid><ClassName>Class</ClassName><ClassDesc>" + (classGuid == NoDriver ? "" : "Devices") +
                   "</ClassDesc><FriendlyName>" + name + "</FriendlyName><DeviceId>" + Esc(deviceId) + "</DeviceId><HardwareId>" + Esc(hardwareId) +
                   "</HardwareId><Manufacturer>" + provider + "</Manufacturer><DriverProvider>" + provider + "</DriverProvider><DriverDate>" + date +
                   "</DriverDate><DriverVersion>" + version + "</DriverVersion>" + solutions + "</Device>";
        }

        public static string Software(string name, string vendor, string version, string solutions = "")
        {
            return "<Software><Name>" + name + "</Name><Version>" + version + "</Version><Vendor>" + vendor + "</Vendor><InstalledDate>20200101</InstalledDate>" +
                   solutions + "</Software>";
        }

        public static string Esc(string text)
        {
            // Only & is escaped. The device ids in these tests contain no other XML markup
            // character, and names, versions and dates are inserted unescaped.
            return text.Replace("&", "&amp;");
        }

        public static StreamReader Config(params string[] sections)
        {
            return TestXml.Reader("<ImagePal>" + string.Concat(sections) + "</ImagePal>");
        }

        /// <summary>
        /// A knowledge base as the app downloads it: a zip of KB files.
        /// </summary>
        public static MemoryStream KB(params string[] files)
        {
            var data = new MemoryStream();
            // leaveOpen is true: disposing the archive writes its central directory while the
            // memory stream stays usable for the caller.
            using (var zip = new ZipArchive(data, ZipArchiveMode.Create, true))
            {
                for (int i = 0; i < files.Length; i++)
                {
                    // Entries are named kb0.xml, kb1.xml and so on, one for each string given, and
                    // each is wrapped in a KBRoot/KB element.
                    using (var w = new StreamWriter(zip.CreateEntry("kb" + i + ".xml").Open(), Encoding.UTF8))
                    {
                        w.Write("<KBRoot><KB>" + files[i] + "</KB></KBRoot>");
                    }
                }
            }
            return data;
        }

        public static string Info(string action, string type, string comments = "", string conditions = "")
        {
            // The IsApplicable element is added only when conditions are given, so an Info without
            // it applies unconditionally.
            return "<Info><Action>" + action + "</Action><Type>" + type + "</Type><Comments>" + comments + "</Comments>" +
                   (conditions.Length > 0 ? "<IsApplicable>" + conditions + "</IsApplicable>" : "") + "</Info>";
        }
    }
}
