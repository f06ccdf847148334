/*
 * Writes two summary sections into an HTML report. One table names the target and reference
 * configurations with their last-modified dates. The other shows overall health and security as
 * colored markers. Each method opens, fills and closes a properties table through the base class,
 * so each call produces one complete table.
 */
using System;
using System.IO;
using System.Security;

namespace ImageInfo
{
	public class ResultsHTML : ReportHTML
	{
		public ResultsHTML(FileStream fs) : base(fs)
		{
		}

        public void ConfigurationSources(string targetLabel, string targetConfig, string baseLabel, string baseConfig)
        {
			// Only the configuration names are escaped; the date suffix built below is HTML markup
			// and is appended after escaping.
			targetConfig = SecurityElement.Escape(targetConfig);
	        baseConfig = SecurityElement.Escape(baseConfig);
			string targetDateLastModified = String.Empty;
			string baseDateLastModified = String.Empty;
			// fmt becomes a format string again, with the span wrapped around the localized
			// last-modified pattern. Its placeholder takes the date in the two Format calls below.
			string fmt = String.Format(" <span class=\"lastModified\">({0})</span>", HPIAResources.Strings.LAST_MODIFIED_FMT);

			if (!string.IsNullOrEmpty(TRService.Default.TargetGeneralInfo.DateLastModified)) {
				targetDateLastModified = string.Format(fmt, TRService.Default.TargetGeneralInfo.DateLastModified);
			}
			if (!string.IsNullOrEmpty(TRService.Default.ReferenceGeneralInfo.DateLastModified)) {
				baseDateLastModified = string.Format(fmt, TRService.Default.ReferenceGeneralInfo.DateLastModified);
			}

	        this.StartPropertiesTable();
		    this.AddPropertiesTableRow(targetLabel, targetConfig + targetDateLastModified, "");
		    this.AddPropertiesTableRow(baseLabel, baseConfig + baseDateLastModified, "");
		    this.EndPropertiesTable();
        }

		public void OverallResults(CompareResultOverallType health, CompareResultOverallType security)
        { 
	        // Any value other than Warning or Error, including Good, keeps the good color.
	        string healthColor = ITEM_GOOD;
	        if (health == CompareResultOverallType.Warning)
	        {
		        healthColor = ITEM_WARNING;
	        }
	        else if (health == CompareResultOverallType.Error)
	        {
		        healthColor = ITEM_ERROR;
	        }

			string securityColor = ITEM_GOOD;
			if (security == CompareResultOverallType.Warning)
			{
				securityColor = ITEM_WARNING;
			}
			else if (security == CompareResultOverallType.Error)
			{
				securityColor = ITEM_ERROR;
			}

			StartPropertiesTable();
			// The cell holds a filled-circle character entity, and the third argument carries the
			// color chosen above.
			AddPropertiesTableRow(
			  HPIAResources.Strings.LABEL_OVERALL_HEALTH, "&#x2B24;", healthColor);
			AddPropertiesTableRow(
			  HPIAResources.Strings.LABEL_OVERALL_SECURITY, "&#x2B24;", securityColor);
			EndPropertiesTable();
		}

	}
}
