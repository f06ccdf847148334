/*
 * Wraps one component row of a comparison DataTable as a bindable view model, pairing the row's
 * recommendation columns with display fields for component, versions, category and matched
 * solution. The constructor sets defaults and reads the optional tooltip column. Callers then fill
 * in the rest through SetSoftpaqInfo, the category and target helpers, and the dependency and
 * knowledge-base checks. SetSoftpaqInfo recursively builds a flattened Supersedes list of further
 * Recommendation objects on new rows of the same table. RecommendationType and SetIgnoreFromKB
 * write straight back into the shared DataRow.
 */
using System;
using System.Data;
using System.Windows;
using GalaSoft.MvvmLight;
using HPIAResources;

namespace ImageInfo
{
  public class Recommendation : ObservableObject
  {
    /// <summary>
    /// Column names created by AddDataColumns; the RecommendationType property and the DataRow
    /// extension helpers read and write these exact names.
    /// </summary>
    internal const string COL_RECOMMENDATION = "Recommendation";
    internal const string COL_RECOMMENDATION_COMMENTS = "RecommendationComments";
    internal const string COL_RECOMMENDATION_LINK = "RecommendationLink";
    internal const string COL_RECOMMENDATION_TOOLTIP = "RecommendationsTooltip";
    
    /// <summary>
    /// Cache for UwpUrl, filled on first read.
    /// </summary>
    private static string _uwpUrl;
    public DataRow DataContext{ get; }

    public bool IsIgnoreFromKB { get; private set; }

    /// <summary>
    /// Sort key for the category; stays None until SetCategorySortOrder or SetCategory runs, and
    /// SetIgnoreFromKB matches category-specific rules against it.
    /// </summary>
    public RecommendationCategory CategoryInt { get; private set; }

    /// <summary>
    /// Localized display name; SetSuperseded and SetCategorySortOrder turn it back into the enum
    /// through RecommendationCategoryList.ToEnum.
    /// </summary>
    public string Category { get; private set; }

    public string Component { get; private set; }

    public bool IsUwp{ get; }

    public string TargetVersion{ get; set; }

    public Uri TargetVersionUri { get; set; }
    public string TargetVersionUriText { get; set; }

    public Visibility TargetVersionCheckmarkVisibility{ get; private set; }

    public Visibility TargetVersionCrossmarkVisibility{ get; private set; }

    public string ReferenceVersion{ get; set; }
    public Uri ReferenceVersionUri { get; set; }
    public string ReferenceVersionUriText { get; set; }
    public string ReferenceVersionHighlightText { get; set; }

    public string Comments{ get; set; }
    public string CommentsTooltip{ get; }
    public Visibility CommentsTooltipVisibility{ get; }

    /// <summary>
    /// Set to Auto by the constructor; nothing in this class reads it.
    /// </summary>
    public CheckBoxVisibilityMode CheckBoxVisibility{ get; set; }
    public enum CheckBoxVisibilityMode
    {
      Auto,
      Visible,
      Hidden
    }

    public CompareResultType ImageId{ get; set; }

    public Visibility SolutionVisibility{ get; private set; }
    /// <summary>
    /// SetSoftpaqInfo puts the solution id in only one of SolutionText (no URL) or SolutionUriText
    /// (with URL), so both empty means no solution was applied.
    /// </summary>
    public string SolutionText{ get; private set; }
    public string SolutionUri{ get; private set; }
    public string SolutionUriText{ get; private set; }
    /// <summary>
    /// Lower-cases the link text and strips spaces, 's' and 'p' from both ends before parsing:
    /// "SP12345" becomes "12345" and yields 12345; empty or unparsable text yields 0.
    /// </summary>
    public int SoftpaqIdAsInt
    {
      get
      {
        int i;
        return int.TryParse(string.IsNullOrEmpty(SolutionUriText) ? string.Empty : SolutionUriText.ToLower().Trim(' ', 's', 'p'), out i) ? i : 0;
      }
    }

    public Visibility SolutionReleaseNotesVisibility{ get; private set; }
    public string SolutionReleaseNotesUri { get; private set; }

    public string SolutionTooltip { get; private set; }

    public Visibility SolutionCVAVisibility { get; private set; }
    public string SolutionCVAUri { get; private set; }

    public Visibility SoftpaqSSMCompliantVisibility { get; private set; }
    public Visibility SoftpaqDPBCompliantVisibility{ get; private set; }

    public IComponentDependency[] Dependencies { get; private set; }
    public bool DependenciesNotMet { get; private set; }

    public CDSPlusDoc[] Advisories { get; private set; }
    public Recommendation[] Supersedes { get; private set; }

    public Solution.UpdateInfoContent Contents { get; private set; }
    
    public string SoftpaqName { get; private set; }

    private bool _isSelected;
    /// <summary>
    /// The only property here that raises a change notification, through ObservableObject.Set.
    /// </summary>
    public bool IsSelected
    {
      get { return _isSelected; }
      set { Set(() => IsSelected, ref _isSelected, value); }
    }

    public int InstallSequence = 0;
    
    /// <summary>
    /// Lazily read from the knowledge-base URL table with a default; an empty result is fetched
    /// again on the next read because the cache test is IsNullOrEmpty.
    /// </summary>
    public static string UwpUrl
    {
      get
      {
        if (!string.IsNullOrEmpty(_uwpUrl)) { return _uwpUrl; }
        _uwpUrl = KnowledgeBase.Urls.Get(KnowledgeBase.Urls.UwpInstallNote,
          KnowledgeBase.Urls.UwpInstallNoteDefault);
        return _uwpUrl;
      }
    }

    /// <summary>
    /// Starts every visibility as Collapsed and every solution string as empty, so later setters
    /// only need to switch items on; componentName and componentVersion become Component and
    /// ReferenceVersion.
    /// </summary>
    public Recommendation(DataRow dr, RecommendationCategory category, 
        string componentName, string componentVersion, bool isUwp = false)
    {
      IsUwp = isUwp;
      IsIgnoreFromKB = false;
      InstallSequence = 0;
      CategoryInt = RecommendationCategory.None;
      SolutionText = string.Empty;
      SolutionUri = string.Empty;
      SolutionUriText = string.Empty;
      SolutionCVAUri = string.Empty;
      SolutionReleaseNotesUri = string.Empty;
      SolutionTooltip = string.Empty;
      SolutionVisibility = System.Windows.Visibility.Collapsed;
      SolutionCVAVisibility= System.Windows.Visibility.Collapsed;
      SolutionReleaseNotesVisibility = System.Windows.Visibility.Collapsed;
      SoftpaqSSMCompliantVisibility = System.Windows.Visibility.Collapsed;
      SoftpaqDPBCompliantVisibility = System.Windows.Visibility.Collapsed;
      TargetVersionCheckmarkVisibility = System.Windows.Visibility.Collapsed;
      TargetVersionCrossmarkVisibility = System.Windows.Visibility.Collapsed;

      DataContext = dr;

      ReferenceVersion = componentVersion;
      Component = componentName;
      Category = RecommendationCategoryMethods.ToLocalizedString(category);
      Comments = string.Empty;
      // The tooltip column is optional; without it the tooltip stays empty and hidden.
      CommentsTooltip = dr.Table.Columns.Contains(COL_RECOMMENDATION_TOOLTIP) ? dr[COL_RECOMMENDATION_TOOLTIP].ToString() : string.Empty;
      CommentsTooltipVisibility = System.Windows.Visibility.Collapsed;
      if (!string.IsNullOrEmpty(CommentsTooltip)) { CommentsTooltipVisibility = System.Windows.Visibility.Visible; }
      IsSelected = false;
      CheckBoxVisibility = CheckBoxVisibilityMode.Auto;
    }

    /// <summary>
    /// Missing row, missing column or DBNull all read as None; the setter does nothing when the row
    /// or column is absent.
    /// </summary>
    public RecommendationType RecommendationType
    {
      get
      {
        return DataContext == null
            || !DataContext.Table.Columns.Contains(COL_RECOMMENDATION)
            || DataContext[COL_RECOMMENDATION] == DBNull.Value
                ? RecommendationType.None
                : (RecommendationType) DataContext[COL_RECOMMENDATION];
      }
      set
      {
        if(DataContext != null && DataContext.Table.Columns.Contains(COL_RECOMMENDATION))
        {
          DataContext[COL_RECOMMENDATION] = (int) value;
        }
      }
    }

    /// <summary>
    /// Must run on the table before rows are wrapped, or the column lookups above fall back to
    /// defaults; adding to a table that already has one of these names throws
    /// DuplicateNameException.
    /// </summary>
    public static void AddDataColumns( DataTable table)
    {
      DataColumn[] cols = {
                              new DataColumn(COL_RECOMMENDATION, typeof(int)),
                              new DataColumn(COL_RECOMMENDATION_COMMENTS, typeof(string)),
                              new DataColumn(COL_RECOMMENDATION_TOOLTIP, typeof(string)),
                              new DataColumn(COL_RECOMMENDATION_LINK, typeof(string))
                          };
      table.Columns.AddRange(cols);
    }

    /// <summary>
    /// Matches by solution id only, comparing against the solution stored in this object's own row.
    /// </summary>
    public bool Contains( SolutionSoftpaq sol )
    {
      if(sol != null)
      {
        var thisSol = Solutions.GetSolution(DataContext);
        if(thisSol != null && sol.Info.Id == thisSol.Info.Id) { return true; }
      }
      return false;
    }

    /// <summary>
    /// A null or non-firmware solution leaves Category unchanged; CategoryInt is not updated here.
    /// </summary>
    public void SetToIfFirmwareCategory(SolutionSoftpaq sol)
    {
      if(sol != null && sol.IsFirmware ) { Category = RecommendationCategoryMethods.ToLocalizedString(RecommendationCategory.Firmware); }
    }

    public void SetToIfAccessoriesCategory(SolutionSoftpaq sol)
    {
      if (sol != null && sol.IsAccessories) { Category = RecommendationCategoryMethods.ToLocalizedString(RecommendationCategory.Accessories); }
    }

    /// <summary>
    /// Returns false and changes nothing when the solution has no name.
    /// </summary>
    public bool SetNameVersion(SolutionSoftpaq sol)
    {
      if(sol != null && !string.IsNullOrEmpty(sol.Info.Name) )
      {
        Component = sol.Info.Name;
        ReferenceVersion = sol.Info.Version;
        return true;
      }
      return false;
    }

    /// <summary>
    /// The two marks are kept mutually exclusive: one is always Visible and the other Collapsed.
    /// </summary>
    public void SetTargetCheckmark(bool check = true)
    {
      if(check)
      {
        TargetVersionCheckmarkVisibility = System.Windows.Visibility.Visible;
        TargetVersionCrossmarkVisibility = System.Windows.Visibility.Collapsed;
        return;
      }
      TargetVersionCrossmarkVisibility = System.Windows.Visibility.Visible;
      TargetVersionCheckmarkVisibility = System.Windows.Visibility.Collapsed;
    }

    public void AddDatesToVersions(string targetDate, string componentDate)
    {
      // Both dates must be present; the appends come after both parses, so a parse failure in
      // either leaves both versions untouched.
      if (!string.IsNullOrEmpty(targetDate) && !string.IsNullOrEmpty(componentDate))
      {
        try
        {
          IFormatProvider culture = new System.Globalization.CultureInfo("en-US", true);
          DateTime targetDateFmt = Convert.ToDateTime(targetDate, culture);
          DateTime componentDateFmt = Convert.ToDateTime(componentDate, culture);
          // Parsed as en-US but printed in the current culture's short date format, appended in
          // parentheses after the version.
          ReferenceVersion = ReferenceVersion + " (" + componentDateFmt.ToShortDateString() + ")";
          TargetVersion = TargetVersion + " (" + targetDateFmt.ToShortDateString() + ")";
        }
        catch
        {
        }
      }
    }

    public void SetIfCommentsCheckHPDotCom(RecommendationType recommendationType, string providerReference = null)
    {
      // Both solution fields empty means SetSoftpaqInfo found no solution, so the comment points
      // the user elsewhere, unless the provider is Microsoft.
      if (RecommendationTypeMethods.IsAddOrUpdate(recommendationType) && string.IsNullOrEmpty(SolutionUriText)
        && string.IsNullOrEmpty(SolutionText))
      {
        if (providerReference == null || !TRService.Default.IsProviderMicrosoft(providerReference)) Comments = Strings.CHECK_HPDOTCOM_FOR_UPDATE;
      }
    }

    public void SetReferenceVersionToTargetIfNoSoftpaq(ref RecommendationType recommendationType, string providerReference = null)
    {
      // no soft paq found for this add or update component so can't install it, but we should still display it. Set reference version to target version so we don't try to install it.
      if (RecommendationTypeMethods.IsAddOrUpdate(recommendationType) && string.IsNullOrEmpty(SolutionUriText)
        && string.IsNullOrEmpty(SolutionText))
      {
        // Microsoft-provided items are left as they are; the no-solution reset only applies to
        // other providers.
        if (providerReference == null || !TRService.Default.IsProviderMicrosoft(providerReference))
        {
          ReferenceVersion = TargetVersion;
          ImageId = CompareResultType.BothSame;
          Comments = string.Empty;
          // Written into the row and read back, so the caller's ref variable receives what the row
          // now holds (None even if the column is missing).
          RecommendationType = RecommendationType.None;
          recommendationType = RecommendationType;
        }
      }
    }

    
    /// <summary>
    /// Null leaves every solution field at its default, so the row shows no solution.
    /// </summary>
    public void SetSoftpaqInfo(SolutionSoftpaq sol, 
        System.Collections.Generic.List<string> processedSpList=null)
    {
      if (sol == null) { return; }

      if (sol.IsSSMCompliant) { SoftpaqSSMCompliantVisibility = System.Windows.Visibility.Visible; }

      // DriverPack rows show the DPB mark regardless; driver categories show it only when the
      // solution is DPB compliant.
      if ((sol.IsDPBCompliant && RecommendationCategoryMethods.IsAny(Category, RecommendationCategory.Drivers, RecommendationCategory.DPBDrivers))
        || RecommendationCategoryMethods.IsEqualTo(Category, RecommendationCategory.DriverPack))
      {
        SoftpaqDPBCompliantVisibility = System.Windows.Visibility.Visible;
      }

      // MSKB solutions get no tooltip at all (null rather than empty).
      if (sol.Type != Solution.SolutionType.MSKB)
      {
        SolutionTooltip = string.Format(Strings.NAME_FMT, sol.Info.Name);
        if (!string.IsNullOrEmpty(sol.Info.Version)) { SolutionTooltip += "\n" + string.Format(Strings.VERSION_FMT, sol.Info.Version); }
        if (!string.IsNullOrEmpty(sol.Info.DateReleased)) { SolutionTooltip += "\n" + string.Format(Strings.RELEASED_DATE_FMT, sol.Info.DateReleased); }
      }
      else { SolutionTooltip = null; }

      SolutionVisibility = System.Windows.Visibility.Visible;
      SolutionText = sol.Info.Id.Trim();
      // Custom and MSKB ids are lower-cased for display; other ids keep their case.
      if (sol.Type == Solution.SolutionType.Custom || sol.Type == Solution.SolutionType.MSKB) { SolutionText = SolutionText.ToLower(); }
      SoftpaqName = sol.Info.Name;
      
      // With a URL the id moves from plain text to link text; release notes and CVA links are only
      // offered in this case.
      if (!string.IsNullOrEmpty(sol.Info.Url))
      {
        SolutionUriText = SolutionText;
        SolutionUri = sol.Info.Url;
        SolutionText = string.Empty;

        if (!string.IsNullOrEmpty(sol.Info.ReleaseNotesUrl))
        {
          SolutionReleaseNotesUri = sol.Info.ReleaseNotesUrl;
          SolutionReleaseNotesVisibility = System.Windows.Visibility.Visible;
        }

        if (!string.IsNullOrEmpty(sol.Info.CvaUrl))
        {
          SolutionCVAVisibility = System.Windows.Visibility.Visible;
          SolutionCVAUri = sol.Info.CvaUrl;
        }
      }

      Contents = sol.Info.Contents;
      Advisories = sol.Info.Advisories;

      SetSuperseded(sol, processedSpList);
    }

    /// <summary>
    /// Builds one flat array: each superseded solution is followed by everything it supersedes in
    /// turn.
    /// </summary>
    private void SetSuperseded(SolutionSoftpaq sol, 
        System.Collections.Generic.List<string> processedSpList)
    {
      Supersedes = null;
      if (sol.Info.Supersedes == null || sol.Info.Supersedes.Length <= 0) { return; }
      if (processedSpList == null) { processedSpList = new System.Collections.Generic.List<string>(); }
      // processedSpList is shared down the recursion, so an id already visited stops the walk and
      // a cycle of supersedes cannot loop forever.
      if (processedSpList.Contains(sol.Info.Id)) { return; }
      processedSpList.Add(sol.Info.Id);

      var sl = new System.Collections.Generic.List<Recommendation>();
			foreach (var s in sol.Info.Supersedes)
			{
        SolutionSoftpaq solsupersede = Solutions.GetSolution(s, true);
        if (solsupersede == null) { continue; }

        // Each superseded entry gets a new, unattached row of the same table so it has every
        // column this row has.
        DataRow dr = DataContext.Table.NewRow();
				Solutions.SetSolution(dr, solsupersede);
        var newSupersede = new Recommendation(dr, RecommendationCategoryList.ToEnum(Category), 
            Component, this.ReferenceVersion, false);

        newSupersede.SetSoftpaqInfo(solsupersede, processedSpList);
        sl.Add(newSupersede);
        // The child's array is already flattened, so appending it adds the whole chain below that
        // child.
        if (newSupersede.Supersedes != null)
        {
          foreach (var r in newSupersede.Supersedes) { sl.Add(r); }
        }
      }

      Supersedes = sl.ToArray();
      KnowledgeBase.KBSoftpaq[] kbsoftpaqs = KnowledgeBase.Items.Softpaqs;
      // Each superseded entry is checked against knowledge-base ignore rules with the current
      // workflow.
      foreach (var r in Supersedes) { r.SetIgnoreFromKB(kbsoftpaqs, TRBase.WorkFlow); }
    }

    /// <summary>
    /// Appends to the dependency array of the recommendation held by kb, not this instance; a null
    /// array starts a new one.
    /// </summary>
    public void SetupDependencies(KnowledgeBase.KBItem kb, IComponentDependency dependency)
    {
      // set up dependency, if any
      System.Collections.Generic.List<IComponentDependency> dl = new System.Collections.Generic.List<IComponentDependency>();
      if (kb.Recommendation.Dependencies != null) { dl.AddRange(kb.Recommendation.Dependencies); }
      dl.Add(dependency);
      kb.Recommendation.Dependencies = dl.ToArray();
    }

    public void EvaluateDependencies(Recommendations recommendations)
    {
      DependenciesNotMet = false;
      if (Dependencies == null) { return; }
      foreach (IComponentDependency d in Dependencies)
      {
        // A null result counts as met; only an explicit false marks the dependencies as not met.
        bool? eval = d.Evaluate(recommendations);
        if (eval.HasValue && !eval.Value) { DependenciesNotMet = true; }
      }
    }

    public void SetIgnoreFromKB(KnowledgeBase.KBSoftpaq[] kbSoftpaqs, WorkFlow workflow)
    {
      // Without a resolvable solution nothing is changed.
      Solution sp = Solutions.GetSolution(this);
			if (sp == null) { return; }

			bool b = false;
			for (int i = 0; i < kbSoftpaqs.Length; i++)
			{
        var item = kbSoftpaqs[i];
				// Only knowledge-base entries that carry ignore rules and match this solution are
				// considered.
				if (item.IgnoreRecommendations == null || !item.IsMatched(sp)) { continue; }
				foreach (var r in item.IgnoreRecommendations)
        {
					// A rule with category None or workflow Unknown matches any value; otherwise
					// it must equal CategoryInt or the given workflow.
					if (r.Category != RecommendationCategory.None	&& r.Category != CategoryInt) { continue; }
					if (r.Workflow != WorkFlow.Unknown && r.Workflow != workflow) { continue; }
					b = true;
					// Leaves only the inner loop; later entries are still scanned, but the flag
					// stays true.
					break;
				} // end foreach (ignorerecommendation)
			} // end for (kbsoftpaqs)

			if (b)
			{
				this.IsIgnoreFromKB = true;
				// An ignored item's row is reset to an unknown comparison result with no
				// recommendation.
				this.DataContext["CompareResultType"] = (int)CompareResultType.Unknown;
				this.DataContext[Recommendation.COL_RECOMMENDATION] = (int)RecommendationType.None;
			}
    }

    public void SetCheckBox(RecommendationType recommendationType)
    {
      // Pre-selects only critical recommendation types; any other type clears the selection.
      IsSelected = RecommendationTypeMethods.IsCritical(recommendationType);
    }

    public void SetCategorySortOrder()
    {
      CategoryInt = RecommendationCategoryList.ToEnum(Category);
    }

    /// <summary>
    /// Keeps the display string and the sort key in step; setting Category directly does not update
    /// CategoryInt.
    /// </summary>
    public void SetCategory(RecommendationCategory category)
    {
      Category = RecommendationCategoryMethods.ToLocalizedString(category);
      SetCategorySortOrder();
    }

  }
}
