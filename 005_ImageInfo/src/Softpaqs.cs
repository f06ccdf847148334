/*
 * Defines SolutionCustom, a solution built from an id, name and version or from a bare type. Also
 * defines SolutionMSKB, a SolutionCustom whose info comes from an article id, title and link, and
 * which sets its own comment on any recommendation it is attached to.
 */
using System;
using System.Security.Cryptography;
using System.Xml.XPath;

namespace ImageInfo
{
    public class SolutionMSKB : SolutionCustom
    {
        public SolutionMSKB(string kbId, string title, string kbLink, Solution.DownloadDelegate downloader = null, Solution.CreateReportDelegate report = null)
            : base(Solution.SolutionType.MSKB, downloader, report)

        {
            // The id is trimmed and upper-cased, so " kb1 " with title "Fix" gives Id "KB1" and
            // Name "KB1: Fix"; without a title the name is the id alone. A null kbId throws.
            Info.Id = kbId.ToUpper().Trim();
            Info.Name = Info.Id;
            if (!string.IsNullOrEmpty(title))
            {
                Info.Name = string.Format("{0}: {1}", Info.Name, title);
            }
            Info.Url = kbLink;
            Info.Version = HPIAResources.Strings.NOT_APPLICABLE;
        }

        public override void AttachTo(Recommendation recommendation)
        {
            // Runs after the base attach, so this comment replaces any comment set there.
            base.AttachTo(recommendation);
            recommendation.Comments = HPIAResources.Strings.MICROSOFT_UPDATE_RECOMMENDED;
        }
    }

    public class SolutionCustom : SolutionSoftpaq
    {
        public SolutionCustom(string solId, string name, string referenceVersion, Solution.DownloadDelegate downloader = null, Solution.CreateReportDelegate report = null)
            : base(solId, name, referenceVersion, downloader, report, Solution.SolutionType.Custom)
        { }

        public SolutionCustom(Solution.SolutionType solutionType, Solution.DownloadDelegate downloader = null, Solution.CreateReportDelegate report = null)
            : base(solutionType, null, downloader, report)
        {
        }
    }
}
