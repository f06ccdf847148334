using System;
using System.Linq;

namespace ImageInfo
{
    public class OSWin10 : OSWindows
    {
        public const string VERSION = "10.0";
        public const int RS1_BUILD = 14393;

        /// <summary>
        /// The Windows 10 releases; each value is the release number Windows reports.
        /// </summary>
        public enum ReleaseId
        {
            Unknown = 0,
            TH1 = 1507,
            TH2 = 1511,
            RS1 = 1607,
            RS2 = 1703,
            RS3 = 1709,
            RS4 = 1803,
            RS5 = 1809,
            RS6 = 1903,
            RS7 = 1909,
            R20H1 = 2004,
            _1803 = RS4
        }

        private static readonly Tuple<ReleaseId, int>[] Builds =
        {
            Tuple.Create(ReleaseId.TH1, 10240), Tuple.Create(ReleaseId.TH2, 10586),
            Tuple.Create(ReleaseId.RS1, RS1_BUILD), Tuple.Create(ReleaseId.RS2, 15063),
            Tuple.Create(ReleaseId.RS3, 16299), Tuple.Create(ReleaseId.RS4, 17134),
            Tuple.Create(ReleaseId.RS5, 17763), Tuple.Create(ReleaseId.RS6, 18362),
            Tuple.Create(ReleaseId.RS7, 18363), Tuple.Create(ReleaseId.R20H1, 19041)
        };

        /// <summary>
        /// "1803" gives RS4; anything that is no known release gives Unknown.
        /// </summary>
        public static ReleaseId ToReleaseId(string releaseId)
        {
            int id;
            if (int.TryParse(releaseId?.Trim(), out id) && id != 0 && Enum.IsDefined(typeof(ReleaseId), id))
            {
                return (ReleaseId)id;
            }
            return ReleaseId.Unknown;
        }

        /// <summary>
        /// The release of a Windows 10 version: "10.0.17134" gives "1803". Empty for any other
        /// version or an unknown build.
        /// </summary>
        public static string ToVersionRelease(string osVersion)
        {
            string[] parts = (osVersion ?? string.Empty).Split('.');
            int build;
            if (parts.Length < 3 || parts[0] + "." + parts[1] != VERSION || !int.TryParse(parts[2], out build))
            {
                return string.Empty;
            }
            var known = Builds.FirstOrDefault(b => b.Item2 == build);
            return known == null ? string.Empty : ((int)known.Item1).ToString();
        }

        /// <summary>
        /// The release number of a release ("1803") with its build in build ("17134", or
        /// "10.0.17134" with fullVersion); both empty for Unknown.
        /// </summary>
        public static string ToVersionRelease(ReleaseId releaseId, out string build, bool fullVersion)
        {
            var known = Builds.FirstOrDefault(b => b.Item1 == releaseId);
            if (known == null)
            {
                build = string.Empty;
                return string.Empty;
            }
            build = (fullVersion ? VERSION + "." : string.Empty) + known.Item2;
            return ((int)releaseId).ToString();
        }

        /// <summary>
        /// "Microsoft Windows 10 Pro" with release "1903" gives "Microsoft Windows 10 Pro version
        /// 1903"; other descriptions, or no release, stay as they are.
        /// </summary>
        public static string AddVersionReleaseToDescription(string osDescription, string releaseId)
        {
            if (string.IsNullOrEmpty(osDescription) || string.IsNullOrEmpty(releaseId) ||
                osDescription.IndexOf("Windows 10", StringComparison.OrdinalIgnoreCase) < 0 ||
                osDescription.Contains(releaseId))
            {
                return osDescription;
            }
            return osDescription + " version " + releaseId;
        }
    }
}
