/*
 * Holds a list of update recommendations that derived classes fill, together with the selection,
 * ordering and HTML reporting they share. SetInfo stores the system inventories, calls the
 * abstract SetInfo for the comparer that decides duplicates, creates the DataTable in
 * AdditionalRecommendations, and hands over to Finalize. Finalize drops duplicates, applies
 * KnowledgeBase ignores, wraps Items in a grouped, sorted and filtered ICollectionView, and
 * evaluates dependencies. Add can only run once AdditionalRecommendations has created DT.
 * Afterwards the Check methods change selection, SetupInstallSequencePerKB assigns install order,
 * and BuildHtmlResults fills the HTML that ResultsInHtml returns.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;
using System.Data;
using System.Collections;
using System.Text;
using System.ComponentModel;
using Res = HPIAResources.Strings;

namespace ImageInfo
{
    public abstract class Recommendations
    {
		#region Private Fields

		/// <summary>
		/// These are static, so the two-argument constructor sets them for every instance, not just
		/// the new one.
		/// </summary>
		private static bool _UseFTP = false;
		private static bool _UseAWS = false;
		protected StringBuilder ResultsHtml;

		#endregion Private Fields

		#region Protected Fields

		/// <summary>
		/// PROP_NAME_CATEGORY is the property Finalize groups the view on.
		/// </summary>
		protected static string PROP_NAME_CATEGORY = "Category";
		protected static string PROP_NAME_CATEGORY_INT = "CategoryInt";
		protected static string PROP_NAME_SOLUTION_URI_TEXT = "SolutionUriText";
		protected static string PROP_NAME_SOFTPAQ_ID_AS_INT = "SoftpaqIdAsInt";
		protected static string PROP_NAME_IMAGE_ID = "ImageId";
		protected static string PROP_NAME_COMPONENT = "Component";
        protected bool SetBIOSAdminPasswordRequiredInSolution = false;

		#endregion Protected Fields

		#region Public Constructors

		public Recommendations()
		{
			Workflow = WorkFlow.Unknown;
		}

		public Recommendations(bool useFTP, bool useAWS) : this()
		{
			_UseFTP = useFTP;
			_UseAWS = useAWS;
		}

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Separator and advisory rows span this many columns, so it should equal the number of
        /// cells BuildHtmlResultsNewRow writes.
        /// </summary>
        public readonly int NUM_COLS = 9;
        public enum SelectComponentsOption : int
        {
            SelectComponents = -1,
            All = 0,
        }
        public delegate void CheckedUncheckedEventHandler(Recommendations recommendations, Recommendation recommendation, bool isChecked);
        public event CheckedUncheckedEventHandler CheckedUnchecked;
		public WorkFlow Workflow { get; protected set; }

		public TRSystemInfo InfoSystem { get; private set; }

		public TRSecurityCenter InfoSecurity { get; private set; }

		public TRSoftwareInstalled InfoInstalledSoftware { get; private set; }

		public TRFirmware InfoFirmware { get; private set; }

		public TRQFEs InfoInstalledQFEs { get; private set; }

		public TRBIOSSettings InfoBIOSSettings { get; private set; }

		public TRDevices InfoDevices { get; private set; }

		public ICollectionView ItemsView { get; protected set; }

        public ObservableCollection<Recommendation> Items { get; protected set; }

        public DataTable DT { get; private set; }

		#endregion Public Properties

		#region Public Methods
        public static int SOFTPAQ_5_DIGIT_LENGTH = 7;
		/// <summary>
		/// Returns false for null; otherwise true when any item reports containing the solution.
		/// </summary>
		public bool Contains(SolutionSoftpaq sol)
		{
			return sol != null ? Items.Where(r => r.Contains(sol)).Count() > 0 : false;
		}

		/// <summary>
		/// Makes a shallow copy: the clone shares Items, ItemsView, DT and the inventory objects
		/// with the original.
		/// </summary>
		public Recommendations Clone()
		{
			return (Recommendations)this.MemberwiseClone();
		}

		/// <summary>
		/// Adds each incoming item that Items does not already hold under a RecommendationComparer
		/// with both flags false; the same instances are added, not copies. Because Items grows
		/// during the loop, duplicates inside the incoming list are also added only once.
		/// </summary>
		public void Merge(Recommendations recommendations)
		{
			if (recommendations.Items != null)
			{
				var comparer = new RecommendationComparer(false, false);
				foreach (Recommendation r in recommendations.Items)
				{
					if (!Items.Contains(r, comparer))
					{
						Items.Add(r);
					}
				}
			}
		}

		/// <summary>
		/// Matches solution ids case-insensitively; items with no solution or an empty id are
		/// skipped.
		/// </summary>
		public List<SolutionSoftpaq> FindAll(string solId)
		{
			var results = new List<SolutionSoftpaq>();

			foreach (var r in Items)
			{
				SolutionSoftpaq sol = Solutions.GetSolution(r);
				if (sol != null && !string.IsNullOrEmpty(sol.Info.Id) && string.Compare(solId, sol.Info.Id, true) == 0)
				{
					results.Add(sol);
				}
			}

			return results;
		}

		/// <summary>
		/// Every non-empty field of the entry must match. Id, name, vendor and version must be
		/// equal ignoring case; category must match as a prefix after spaces are removed and both
		/// sides are lowercased. Empty fields match anything, so an all-empty entry matches every
		/// solution. For example, entry category "Driver" matches "Driver - Audio", since
		/// "driver-audio" starts with "driver".
		/// </summary>
		private bool SolutionSoftpaqMatchesInstallSequenceKB(SolutionSoftpaq sol, KnowledgeBase.KBInstallSequence insSeq)
		{
			bool retVal = true;

			if (retVal && !string.IsNullOrEmpty(insSeq.Softpaq.Id))
			{
				retVal = !string.IsNullOrEmpty(sol.Info.Id) && string.Compare(insSeq.Softpaq.Id, sol.Info.Id, true) == 0;
			}

			if (retVal && !string.IsNullOrEmpty(insSeq.Softpaq.Name))
			{
				retVal = !string.IsNullOrEmpty(sol.Info.Name) && string.Compare(insSeq.Softpaq.Name, sol.Info.Name, true) == 0;
			}

			if (retVal && !string.IsNullOrEmpty(insSeq.Softpaq.Category))
			{
				retVal = !string.IsNullOrEmpty(sol.Info.Category) && sol.Info.Category.Replace(" ", string.Empty).ToLower().StartsWith(insSeq.Softpaq.Category.Replace(" ", string.Empty).ToLower());
			}

			if (retVal && !string.IsNullOrEmpty(insSeq.Softpaq.Vendor))
			{
				retVal = !string.IsNullOrEmpty(sol.Info.Vendor) && string.Compare(insSeq.Softpaq.Vendor, sol.Info.Vendor, true) == 0;
			}

			if (retVal && !string.IsNullOrEmpty(insSeq.Softpaq.Version))
			{
				retVal = !string.IsNullOrEmpty(sol.Info.Version) && string.Compare(insSeq.Softpaq.Version, sol.Info.Version, true) == 0;
			}

			return retVal;
		}

		/// <summary>
		/// Resets every item to 0. Each selected item with a solution then gets a floor of
		/// int.MinValue + 50, raised to the largest Sequence among matching entries. A selected
		/// item with no match therefore sorts below all unselected items. When Items or the entry
		/// list is null, nothing is reset.
		/// </summary>
		public void SetupInstallSequencePerKB()
		{
			if (Items != null && KnowledgeBase.Items.InstallSequences != null)
			{
				foreach (Recommendation r in Items)
				{
                    r.InstallSequence = 0;

                    if (r.IsSelected)
                    {
                        SolutionSoftpaq sol = Solutions.GetSolution(r);
                        if (sol != null)
                        {
                            r.InstallSequence = int.MinValue + 50;

                            foreach (KnowledgeBase.KBInstallSequence insSeq in KnowledgeBase.Items.InstallSequences)
                            {
                                if (insSeq.Softpaq != null && SolutionSoftpaqMatchesInstallSequenceKB(sol, insSeq))
                                {
                                    r.InstallSequence = Math.Max(insSeq.Sequence, r.InstallSequence);
                                }
                            }
                        }
                    }
				}
			}
		}

		/// <summary>
		/// Each distinct item decides from the entry list and the current Workflow whether it is
		/// ignored.
		/// </summary>
		protected void IgnoreRecommendationsPerKB(IEnumerable<Recommendation> distinctRecommendations)
		{
			var softpaqsToIgnore = KnowledgeBase.Items.Softpaqs;
			if (softpaqsToIgnore.Length > 0)
			{
				foreach (Recommendation r in distinctRecommendations)
				{
					r.SetIgnoreFromKB(softpaqsToIgnore, Workflow);
				}
			}
		}

		/// <summary>
		/// When no solution is found for the row, sol is null and the recommendation is left as it
		/// was.
		/// </summary>
		protected void SetupSoftpaqInfo(DataRow resultRow, Recommendation recommendation, out SolutionSoftpaq sol, bool attachSolutionToRecommendation = true)
		{
			sol = Solutions.GetSolution(resultRow);
			if (sol != null)
			{
				recommendation.SetSoftpaqInfo(sol, null);
				if (attachSolutionToRecommendation)
				{
					sol.AttachTo(recommendation);
				}
			}
		}

		protected void SetupSoftpaqInfo(DataRow resultRow, Recommendation recommendation, bool attachSolutionToRecommendation = true)
		{
			SolutionSoftpaq sol;
			this.SetupSoftpaqInfo(resultRow, recommendation, out sol, attachSolutionToRecommendation);
		}

		public Recommendation Add(Solution.UpdateInfo updateInfo, RecommendationCategory recommendationCategory, CompareResultType cmpResultType = CompareResultType.OnlyInBase)
		{
			var sol = new SolutionSoftpaq(Solution.SolutionType.Softpaq, null, null, null);
			sol.Info = updateInfo;
			return Add(sol, recommendationCategory, cmpResultType);
		}

		/// <summary>
		/// Needs DT from AdditionalRecommendations. The new row carries a one-element solution list
		/// and is never added to DT.Rows. The comment is install-recommended for add types;
		/// otherwise it is critical or recommended update, chosen by the solution's release type.
		/// The solution is attached only after OnNewRecommendation has set the type and added the
		/// item.
		/// </summary>
		public Recommendation Add(SolutionSoftpaq sol, RecommendationCategory recommendationCategory, CompareResultType cmpResultType = CompareResultType.OnlyInBase)
		{
			var resultRow = DT.NewRow();
			var listSols = new List<SolutionSoftpaq>();
			var recommendationType = RecommendationTypeFromCompareResultType(cmpResultType);
			bool isCritical = sol.IsReleaseTypeCritical;

			listSols.Add(sol);
			resultRow["Solutions"] = listSols;
			resultRow["CompareResultType"] = cmpResultType;
			resultRow["Recommendation"] = (int)recommendationType;
			var recommendation = new Recommendation(resultRow, recommendationCategory, sol.Info.Name, sol.Info.Version, false);
			recommendation.Comments = recommendationType.IsAdd()
				? Res.HP_INSTALL_RECOMMENDED
				: isCritical
					? Res.HP_UPDATE_CRITICAL
					: Res.HP_UPDATE_RECOMMENDED;
			recommendation.ImageId = cmpResultType;
			SetupSoftpaqInfo(resultRow, recommendation, false);
			OnNewRecommendation(recommendation, recommendationType);
			sol.AttachTo(recommendation);

			return recommendation;
		}

		/// <summary>
		/// Compare results that map to None become AddRecommended, so None is never returned.
		/// </summary>
		public static RecommendationType RecommendationTypeFromCompareResultType(CompareResultType cmpResultType)
		{
			var recommendationType = cmpResultType.ToRecommendationType();
			if (recommendationType == RecommendationType.None)
			{
				recommendationType = RecommendationType.AddRecommended;
			}

			return recommendationType;
		}

		/// <summary>
		/// Replaces DT with a table holding the three columns Add fills; overrides must call this
		/// before Add is used.
		/// </summary>
		protected virtual void AdditionalRecommendations()
		{
			DT = new DataTable();
			var cols = new DataColumn[]
			{
				new DataColumn("Recommendation", typeof(int)),
				new DataColumn("CompareResultType", typeof(int)),
				new DataColumn("Solutions", typeof(List<SolutionSoftpaq>))
			};
			this.DT.Columns.AddRange(cols);
		}

		/// <summary>
		/// The type is set before SetCategorySortOrder runs, and only then is the item appended to
		/// Items.
		/// </summary>
		protected virtual void OnNewRecommendation(Recommendation newRecommendation, RecommendationType recommendationType)
		{
			newRecommendation.RecommendationType = recommendationType;
			newRecommendation.SetCategorySortOrder();
			Items.Add(newRecommendation);
		}

		/// <summary>
		/// The return value tells whether any handler received the change.
		/// </summary>
		public bool OnCheckedUnchecked(Recommendation recommendation, bool isChecked)
		{
			if (CheckedUnchecked != null)
			{
				CheckedUnchecked(this, recommendation, isChecked);
				return true;
			}

			return false;
		}

		/// <summary>
		/// With a value, sets every matching item to that value. With null, selects all matching
		/// items if any one is already selected, and unselects all otherwise. An item matches when
		/// it passes IncludeInRecommendations and its display category equals the category's
		/// localized text.
		/// </summary>
		public void Check(RecommendationCategory category, bool? check)
		{
			bool isChecked = check.HasValue ? check.Value : false;
			if (!check.HasValue)
			{
				Items.Where(r => IncludeInRecommendations(r) && r.Category.IsEqualTo(category)).ToList().ForEach(r =>
				{
					if (r.IsSelected)
					{
						isChecked = true;
					}
				});
			}

			Items.Where(r => IncludeInRecommendations(r) && r.Category.IsEqualTo(category)).ToList().ForEach(r =>
			{
				r.IsSelected = isChecked;
			});
		}

        /// <summary>
        /// Only unselects: true clears every non-UWP item, false clears every UWP item, whether
        /// hidden or not.
        /// </summary>
        public void CheckUwp(bool uwpOnly = true)
        {
            if (uwpOnly)
            {
                Items.Where(r => !r.IsUwp).ToList().ForEach(r =>
                {
                    r.IsSelected = false;
                });
            }
            else
            {
                Items.Where(r => r.IsUwp).ToList().ForEach(r =>
                {
                    r.IsSelected = false;
                });
            }

        }
		/// <summary>
		/// Same rule as the category overload, applied to all items passing
		/// IncludeInRecommendations.
		/// </summary>
		public void CheckAll(bool? check)
		{
			bool isChecked = check.HasValue ? check.Value : false;
			if (!check.HasValue)
			{
				Items.Where(r => IncludeInRecommendations(r)).ToList().ForEach(r =>
				{
					if (r.IsSelected)
					{
						isChecked = true;
					}
				});
			}

			Items.Where(r => IncludeInRecommendations(r)).ToList().ForEach(r =>
			{
				r.IsSelected = isChecked;
			});
		}

		/// <summary>
		/// Matches SolutionText or SolutionUriText exactly and ignores the view filter; null
		/// selects all matches if any one is selected.
		/// </summary>
		public void Check(string solId, bool? check)
		{
			bool isChecked = check.HasValue ? check.Value : false;
			if (!check.HasValue)
			{
				Items.Where(r => r.SolutionText == solId || r.SolutionUriText == solId).ToList().ForEach(r =>
				{
					if (r.IsSelected)
					{
						isChecked = true;
					}
				});
			}

			Items.Where(r => r.SolutionText == solId || r.SolutionUriText == solId).ToList().ForEach(r =>
			{
				r.IsSelected = isChecked;
			});
		}

		/// <summary>
		/// Items that are not recommended keep their state unless uncheckIfNot is true.
		/// </summary>
		public virtual void CheckRecommendedItems(bool uncheckIfNot = false)
		{
			Items.ToList().ForEach(r =>
			{
				if (r.RecommendationType.IsRecommendedOrCritical())
				{
					r.IsSelected = true;
				}
				else if (uncheckIfNot)
				{
					r.IsSelected = false;
				}
			});
		}
        /// <summary>
        /// Also installed as the view's filter in Finalize, so it receives items as object.
        /// </summary>
        public abstract bool IncludeInRecommendations(object item);
        protected abstract void BuildHtmlResultsNewRow(Recommendation r, string component, string comments, string targetVersion, string referenceVersion, string softpaqLinks, bool ssmCompliant, bool dpbCompliant, string installationType, string installationNotes);
        protected abstract void SetSorting();
        public abstract RecommendationComparer SetInfo();

        /// <summary>
        /// Only selected items count; the first whose solution needs the password ends the search.
        /// </summary>
        public bool IsBIOSAdminPasswordRequired()
		{
			var retVal = false;

			foreach (Recommendation r in Items)
			{
				if (r.IsSelected)
				{
					SolutionSoftpaq sol = Solutions.GetSolution(r);
					if (sol != null && sol.BIOSAdminPasswordRequired)
					{
						retVal = true;
						break;
					}
				}
			}

			return retVal;
		}

		/// <summary>
		/// Enumerating ItemsView applies its filter, so hidden items are not evaluated.
		/// </summary>
		protected virtual void EvaluateDependencies()
		{
			foreach (object obj in ItemsView)
			{
				((Recommendation)obj).EvaluateDependencies(this);
			}
		}

		/// <summary>
		/// The inventories are stored first so the abstract SetInfo and the later steps can read
		/// them.
		/// </summary>
		public ICollectionView SetInfo(TRSystemInfo sysInfo, TRSecurityCenter securityCenter, TRSoftwareInstalled software, TRFirmware firmware, TRQFEs qfes, TRBIOSSettings biosSettings, TRDevices devicesInfo)
		{
			this.InfoSystem = sysInfo;
			this.InfoSecurity = securityCenter;
			this.InfoInstalledSoftware = software;
			this.InfoFirmware = firmware;
			this.InfoInstalledQFEs = qfes;
			this.InfoBIOSSettings = biosSettings;
			this.InfoDevices = devicesInfo;

			var recComparer = SetInfo();
			AdditionalRecommendations();

			return Finalize(recComparer);
		}

		/// <summary>
		/// Distinct keeps the first of each group the comparer treats as equal, and every dropped
		/// item has its CompareResultType cell reset to Unknown. Items is then replaced by a new
		/// collection, so references to the old one stop seeing changes. KnowledgeBase dependencies
		/// are set on the view before EvaluateDependencies reads them.
		/// </summary>
		protected virtual ICollectionView Finalize(RecommendationComparer recComparer)
		{
			var distinctRecommendations = Items.Distinct(recComparer);
			if (distinctRecommendations != null)
			{
				// if an item was removed because there was a more recommended item, then reset its compare result
				foreach (var r in Items)
				{
					if (!distinctRecommendations.Contains(r))
					{
						r.DataContext["CompareResultType"] = (int)CompareResultType.Unknown;
					}
				}

				IgnoreRecommendationsPerKB(distinctRecommendations);

				Items = new ObservableCollection<Recommendation>(distinctRecommendations);
			}

			// Create the ICollectionView
			this.ItemsView = CollectionViewSource.GetDefaultView(Items);

			// Group on Category per ICollectionView
			this.ItemsView.GroupDescriptions.Add(new PropertyGroupDescription(PROP_NAME_CATEGORY));

			SetSorting();

			// set up filtering
			this.ItemsView.Filter = new Predicate<object>(this.IncludeInRecommendations);

			// for each entry in the KBDependenciesJson, set the associated dependency
			KnowledgeBase.KBDependencyItems.Set(ItemsView);
			EvaluateDependencies();

			return ItemsView;
		}

		protected virtual void BuildHtmlResultsNewCategory(string category)
		{
			ResultsHtml.AppendFormat(@"<tr><td colspan=""{0}"" class=""SolutionTableSeparator"">{1}</td></tr>" + "\n", NUM_COLS, category);
		}

		/// <summary>
		/// Builds one nested list per level by recursion. A mark appears only when IsMet has a
		/// value and showCheckmarks is true. Nested levels always use the default true, so passing
		/// false hides marks at the top level only.
		/// </summary>
		private void BuildHtmlDependencies(StringBuilder sb, IComponentDependency[] deps, bool showCheckmarks = true)
		{
			var passed = "<span class=\"Good\">" + ReportHTML.CHECKMARK + "</span>";
			var failed = "<span class=\"Error\">" + ReportHTML.XMARK + "</span>";

			if (deps == null)
			{
				return;
			}

			sb.Append("<ul style='margin:0; list-style-type:none; padding-left:30px'>");
			foreach (var d in deps)
			{
				string name = d.DisplayName;
				if (!string.IsNullOrEmpty(d.DisplayNameLink))
				{
					name = string.Format("<a href=\"{0}\">{1}</a>", d.DisplayNameLink, name);
				}
				sb.AppendFormat("<li>{0} {1}</li>", name, d.IsMet.HasValue && showCheckmarks ? (d.IsMet.Value ? passed : failed) : string.Empty);

				if (d.Dependencies != null)
				{
					BuildHtmlDependencies(sb, d.Dependencies.ToArray());
				}
			}
			sb.Append("</ul>");
		}

		/// <summary>
		/// Each advisory becomes a list item, linked in a new window when WebLink returns a
		/// non-empty link.
		/// </summary>
		private void BuildHtmlAdvisories(StringBuilder sb, CDSPlusDoc[] docs)
		{
			if (docs == null)
			{
				return;
			}

			sb.Append("<ul style='margin:0; list-style-type:none; padding-left:30px'>");
			foreach (var d in docs)
			{
				string name = d.FullTitle;
				string link = d.WebLink();

				if (!string.IsNullOrEmpty(link))
				{
					name = string.Format("<a href=\"{0}\" target=\"_blank\">{1}</a>", link, name);
				}

				sb.AppendFormat("<li>{0}</li>", name);
			}
			sb.Append("</ul>");
		}

		/// <summary>
		/// Returns an empty string when there are no dependencies. Otherwise it returns a
		/// prerequisites heading and the nested list, which are appended to the component text.
		/// </summary>
		protected virtual string BuildHtmlDependencies(Recommendation r, bool showCheckmarks = true)
		{
			if (r.Dependencies == null)
			{
				return string.Empty;
			}

            var deps = new StringBuilder();
			deps.AppendFormat("<div style=\"margin-left:20px\">{0}</div>", Res.LIST_HDR_PREREQUISITES);

            BuildHtmlDependencies(deps, r.Dependencies, showCheckmarks);

		    return deps.ToString();
		}

		protected virtual void BuildHtmlAdvisoriesRow(Recommendation r)
		{
			if (r.Advisories != null)
			{
				var sb = new StringBuilder();
				sb.AppendFormat("<div style=\"margin-left:20px\">{0}</div>", Res.ADVISORIES);
				BuildHtmlAdvisories(sb, r.Advisories);

				ResultsHtml.AppendFormat(@"<tr><td colspan=""{0}"">{1}</td></tr>", NUM_COLS, sb.ToString());
			}
		}

		/// <summary>
		/// Writes one indented sub-row per Contents.DPItems entry, with only the name and version
		/// filled in.
		/// </summary>
		protected virtual void BuildHtmlContentRows(Recommendation r)
		{
			if (r.Contents != null && r.Contents.DPItems != null)
			{
				foreach (var item in r.Contents.DPItems)
				{
					BuildHtmlResultsNewRow(r, string.Format("<div style=\"padding-left:20px\">{0}</div>", item.Name), string.Empty, item.Version, string.Empty, string.Empty, false, false, string.Empty, string.Empty);
				}
			}
		}

        /// <summary>
        /// Rebuilds ResultsHtml on each call; with Items null it stays empty. Items are walked in
        /// collection order, not view order. A separator row starts whenever the category differs
        /// from the last written item, so grouping holds only if Items is ordered by category.
        /// Silent mode writes selected items only. Each item gives its main row, then content
        /// sub-rows, then an advisory row.
        /// </summary>
        public virtual void BuildHtmlResults(bool isSilent = false)
		{
			this.ResultsHtml = new StringBuilder();

		    if (Items == null)
                return;

                var lastCategory = string.Empty;
				foreach (Recommendation r in Items)
				{
					if (IncludeInRecommendations(r))
					{
						if (!isSilent || r.IsSelected)
						{
							// see if we should add a new category row
							if (r.Category != lastCategory)
							{
								BuildHtmlResultsNewCategory(r.Category);
								lastCategory = r.Category;
							}

							string referenceVersionDescr = r.ReferenceVersion;
							if (r.ReferenceVersionUri != null && !string.IsNullOrEmpty(r.ReferenceVersionUri.ToString()) && !string.IsNullOrEmpty(r.ReferenceVersionUriText))
							{
								referenceVersionDescr = string.Format("<a href=\"{0}\" Target=\"_blank\">{1}</a>", r.ReferenceVersionUri, r.ReferenceVersionUriText);
							}

							string softpaqLink = string.IsNullOrEmpty(r.SolutionText) ? string.Empty : r.SolutionText;
							if (!string.IsNullOrEmpty(r.SolutionUri))
							{
								softpaqLink = string.Format("<span class=\"softpaqId\"><a href=\"{0}\" Target=\"_blank\">{1}</a></span>",
									r.SolutionUri.Contains("://") ? r.SolutionUri : "https://" + r.SolutionUri, r.SolutionUriText);
							}
							if (!string.IsNullOrEmpty(r.SolutionReleaseNotesUri))
							{
								if (!string.IsNullOrEmpty(softpaqLink))
								{
									softpaqLink += "&nbsp;&nbsp;&nbsp;";
								}
								softpaqLink += string.Format("<span class=\"releaseNotes\">[<a href=\"{0}\" Target=\"_blank\">{1}</a>]</span>",
									r.SolutionReleaseNotesUri.Contains("://") ? r.SolutionReleaseNotesUri : "https://" + r.SolutionReleaseNotesUri, "Notes");
							}
							if (!string.IsNullOrEmpty(r.SolutionCVAUri))
							{
								if (!string.IsNullOrEmpty(softpaqLink))
								{
									softpaqLink += "&nbsp;&nbsp;&nbsp;";
								}
								softpaqLink += string.Format("<span class=\"cvaField\">[<a href=\"{0}\" Target=\"_blank\">{1}</a>]</span>",
									r.SolutionCVAUri.Contains("://") ? r.SolutionCVAUri : "https://" + r.SolutionCVAUri, "CVA");
							}

							if (r.IsUwp && !string.IsNullOrEmpty(Recommendation.UwpUrl) && !string.IsNullOrEmpty(softpaqLink))
							{
								softpaqLink += "&nbsp;&nbsp;&nbsp;";
								softpaqLink += string.Format("<span class=\"uwpField\">[<a href=\"{0}\" Target=\"_blank\">{1}</a>]</span>", Recommendation.UwpUrl, Res.APP_TYPE_UWP);
							}

							var installationNotes = GetInstallationNotes(r);
							var installationType = GetInstallationType(r);

							BuildHtmlResultsNewRow(r,
									r.Component + this.BuildHtmlDependencies(r), 
									r.Comments == null ? string.Empty : r.Comments.Replace("\n", "<br />" ), 
									r.TargetVersion, 
									referenceVersionDescr, 
									softpaqLink,
									r.SoftpaqSSMCompliantVisibility == Visibility.Visible ? true : false,
									r.SoftpaqDPBCompliantVisibility == Visibility.Visible ? true : false,
									installationType,
									installationNotes);

							BuildHtmlContentRows(r);
							BuildHtmlAdvisoriesRow(r);
						}
					}
				}
		}

		/// <summary>
		/// OnlyInBase gives optional, OnlyInTarget gives recommended, Differences gives warning,
		/// and anything else gives an empty string.
		/// </summary>
		protected string GetReleaseTypeFromCompareResult(CompareResultType imageId)
		{
			string retVal = string.Empty;

			switch ((int)imageId)
			{
				case (int)CompareResultType.OnlyInBase:
					retVal = Res.OPTIONAL;
					break;
				case (int)CompareResultType.OnlyInTarget:
					retVal = Res.RECOMMENDED;
					break;
				case (int)CompareResultType.Differences:
					retVal = Res.WARNING;
					break;
			}

			return retVal;
		}

        private string GetInstallationNotes(Recommendation r)
        {
            var ret = string.Format("<a href=\"{0}\" Target=\"_blank\">{1}</a>", Recommendation.UwpUrl, Res.INSTALL_NOTES_UWP);

            if (!r.IsUwp)
            {
                ret = string.Empty;
            }

            return ret;
        }

        /// <summary>
        /// No softpaq name gives no type. Otherwise the DPB and SSM visibilities choose the label:
        /// both visible gives both, DPB only gives INF, SSM only gives silent, and neither gives
        /// none.
        /// </summary>
        private string GetInstallationType(Recommendation r)
        {
            var ret = string.Empty;

            if (string.IsNullOrEmpty(r.SoftpaqName))
            {
                ret = string.Empty;
            }
            else if ( r.SoftpaqDPBCompliantVisibility == Visibility.Visible )
            {
                ret = r.SoftpaqSSMCompliantVisibility == Visibility.Visible ? Res.INSTALL_TYPE_BOTH : Res.INSTALL_TYPE_INF;
            }
            else
            {
                ret = r.SoftpaqSSMCompliantVisibility == Visibility.Visible ? Res.INSTALL_TYPE_SILENT : Res.INSTALL_TYPE_NONE;
            }

            return ret;
        }

		public static string AddProtocolToURI(string uri, bool useFTP)
		{
			if (!string.IsNullOrEmpty(uri) && !uri.Contains("://"))
			{
				if (useFTP)
				{
					uri = "ftp://" + uri;
				}
				else
				{
					uri = "https://" + uri;
				}
			}

			return uri;
		}

		public string ResultsInHtml
        {
			get
			{
				if (this.ResultsHtml == null)
				{
					return string.Empty;
				}

				return this.ResultsHtml.ToString();
			}
		}

		/// <summary>
		/// Counts selected items across all of Items, including ones the filter hides; returns 0
		/// when Items is null.
		/// </summary>
		public int TotalItemsChecked
		{
			get
			{
				if (this.Items != null)
				{
					int cnt = 0;
					foreach (var item in this.Items)
					{
						if (item.IsSelected)
						{
							cnt++;
						}
					}
					return cnt;
				}

				return 0;
			}
		}

		#endregion Public Methods
    }
}
