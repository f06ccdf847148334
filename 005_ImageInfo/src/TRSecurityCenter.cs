/*
 * Builds the security part of an image comparison from the target XML. Compare resets every flag
 * and then reads the firewall, antivirus, antispyware and BIOS sections in that order into
 * per-category tables, also appending one row per item to the combined DT. It stops at the first
 * read error and ends with the certificate comparison. GetSummary must run after a successful
 * Compare. It reads those tables and flags to choose display text and brushes, raises
 * OverallResult as problems appear, and writes HTML property rows into ResultsHtml and
 * ResultsHtml2.
 */
using System.Data;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using HPIAResources;

namespace ImageInfo
{
	/// <summary>
	/// Fills the inherited DT, OverallResult and ResultsHtml members and uses the TRBase color
	/// brushes and row helpers.
	/// </summary>
	public class TRSecurityCenter : TRBase
	{
		/// <summary>
		/// XPath roots passed to XmlHelper.LoadConfig; each one selects the section of the target
		/// XML that a single reader method turns into a DataSet.
		/// </summary>
		private const string XPATH_BIOSSETTINGS = "/ImagePal/BIOSSettings";
		private const string XPATH_FIREWALL = "/ImagePal/SystemInfo/Firewall";
		private const string XPATH_ANTIVIRUS = "/ImagePal/SystemInfo/AntiVirus";
		private const string XPATH_ANTISPYWARE = "/ImagePal/SystemInfo/AntiSpyware";

		/// <summary>
		/// Raw state and status words as they appear in the XML. The AddTo methods compare against
		/// them case-sensitively and swap in localized Strings text; any other word is stored
		/// unchanged.
		/// </summary>
		private const string STR_ON = "On";
		private const string STR_OFF = "Off";
		private const string STR_SNOOZED = "Snoozed";
		private const string STR_EXPIRED = "Expired";
		private const string STR_UPTODATE = "Up-to-date";
		private const string STR_OUTOFDATE = "Out-of-date";

		/// <summary>
		/// Column names shared by the per-category tables and the combined DT. COL_NAME, COL_STATE,
		/// COL_TIMESTAMP and COL_STATUS also name the fields read from the XML rows.
		/// </summary>
		public const string COL_NAME = "Name";
		public const string COL_STATE = "State";
		public const string COL_TIMESTAMP = "Timestamp";
		public const string COL_STATUS = "Status";
		public const string COL_STATE_BASE = "StateBase";
		public const string COL_CATEGORY = "Category";
		public const string BOOL_STR_TRUE = "1";

		/// <summary>
		/// Sort applied to each XML table before its rows are copied, so items come out ordered by
		/// name and then by state.
		/// </summary>
		private const string DEFAULT_DATA_SORT = "Name ASC, State ASC";

		/// <summary>
		/// Set true whenever the matching section yields at least one table, even one with zero
		/// rows. In that case GetSummary finds no On row and reports the category as off, not as
		/// not available.
		/// </summary>
		private bool _FirewallInfoAvailable;
		private bool _AntiVirusInfoAvailable;
		private bool _AntiSpywareInfoAvailable;

		public TRSecurityCenter()
		  : base(null)
		{
		}

		/// <summary>
		/// Replaced by Compare one at a time. A read error stops Compare before the later tables
		/// are reassigned, so those keep whatever they held before (null on first use).
		/// </summary>
		public DataTable DTBIOSSecurity { get; private set; }
		public DataTable DTFirewall { get; private set; }
		public DataTable DTAntiVirus { get; private set; }
		public DataTable DTAntiSpyware { get; private set; }

		/// <summary>
		/// Available turns true only when a setup-password row is found in the BIOS settings; Set
		/// records whether that row's value was "1".
		/// </summary>
		public bool IsBIOSSetupPasswordAvailable { get; private set; }
		public bool IsBIOSSetupPasswordSet { get; private set; }
		/// <summary>
		/// Null means the BIOS data gave no recognised value. These are set only by secure platform
		/// management rows whose value matches one of the known enable, disable, provisioned or
		/// not-provisioned words.
		/// </summary>
		public bool? IsBeamEnabled { get; private set; }
		public bool? IsSecurePlatformManagementProvisioned { get; private set; }

		/// <summary>
		/// Values for the summary view: display text, brush and warning-marker visibility for each
		/// category, all filled in by GetSummary.
		/// </summary>
		public struct SummaryDisplay
		{
			public string AntiVirusStateAndStatus { get; set; }
			public System.Windows.Media.Brush AntiVirusColor { get; set; }
			public string AntiSpywareStateAndStatus { get; set; }
			public System.Windows.Media.Brush AntiSpywareColor { get; set; }
			public string FirewallState { get; set; }
			public System.Windows.Media.Brush FirewallColor { get; set; }

			public string BIOSSetupPasswordState { get; set; }
			public System.Windows.Media.Brush BIOSSetupPasswordColor { get; set; }
			public System.Windows.Visibility BIOSSetupPasswordStateBangVisibility { get; set; }

			public string BiosSetupSecurityState { get; set; }
			public System.Windows.Media.Brush BiosSetupSecurityColor { get; set; }

			public string CertificatesState { get; set; }
			public System.Windows.Media.Brush CertificatesStateColor { get; set; }
			public System.Windows.Visibility CertificatesStateBangVisibility { get; set; }
		}

		/// <summary>
		/// Requires a successful Compare, because it dereferences each per-category table whenever
		/// that category's availability flag is set. OverallResult starts at Good and is only
		/// raised as categories are checked, never lowered. So one Error anywhere makes the whole
		/// result Error.
		/// </summary>
		public SummaryDisplay GetSummary(WorkFlow workFlow)
		{
			SummaryDisplay summaryDisplay = new SummaryDisplay();

			// Scratch array passed by ref to SetBiosSetupPasswordState, which may replace it; each
			// later Select overwrites it again.
			DataRow[] result = new DataRow[0];

			OverallResult = CompareResultOverallType.Good;

			// New builders on every call, so a repeated summary does not append to earlier HTML.
			ResultsHtml = new StringBuilder();
			ResultsHtml2 = new StringBuilder();

			// Certificates

			summaryDisplay.CertificatesState = Strings.NOT_APPLICABLE;
			// With no certificate rows, the state stays not applicable in the ok color and
			// OverallResult is left alone.
			summaryDisplay.CertificatesStateColor = OkColor;
			summaryDisplay.CertificatesStateBangVisibility = Visibility.Collapsed;
			if (_Certificates.DT.Rows.Count > 0)
			{
				// We found some certificates (meaning target has HP known platform)

				summaryDisplay.CertificatesState = Strings.OK;
				summaryDisplay.CertificatesStateColor = OkColor;
				if (!_Certificates.AllGood)
				{
					// We have one or more bad certificates

					summaryDisplay.CertificatesState = Strings.AT_RISK;
					summaryDisplay.CertificatesStateColor = ErrorColor;
					summaryDisplay.CertificatesStateBangVisibility = Visibility.Visible;
					// The int comparison raises OverallResult to Error only when it is currently
					// below Error, so a worse result is never replaced by a milder one.
					if ((int)OverallResult < (int)CompareResultOverallType.Error)
					{
						OverallResult = CompareResultOverallType.Error;
					}
				}
			}

			// BIOS setup password is a required value so it must be present for a proper evaluation
			SetBiosSetupPasswordState(ref summaryDisplay, ref result);

		    // BIOS setup security
		    SetBiosSetupSecurityState(ref summaryDisplay);

			// Firewall

			if (_FirewallInfoAvailable == true)
			{
				// A single firewall entry in the On state makes the whole firewall count as on.
				// The filter uses the localized ON text because AddToFirewallTable stored
				// localized states.
				result = this.DTFirewall.Select("State = '" + Strings.ON + "'");
				summaryDisplay.FirewallColor = OkColor;
				summaryDisplay.FirewallState = Strings.ON;
				if (result.Length == 0)
				{
					summaryDisplay.FirewallState = Strings.OFF;
					summaryDisplay.FirewallColor = ErrorColor;
					if ((int)OverallResult < (int)CompareResultOverallType.Error)
					{
						OverallResult = CompareResultOverallType.Error;
					}
				}
			}
			else
			{
				summaryDisplay.FirewallState = Strings.NOT_AVAILABLE;
				summaryDisplay.FirewallColor = OkColor;
			}

			// AntiVirus

			if (_AntiVirusInfoAvailable == true)
			{
				// Example: products A (On, Up-to-date) and B (Off). The On query finds A, so the
				// text becomes A's state and status joined by a comma. If nothing is On but B is
				// Off, the text becomes OFF plus B's status and OverallResult becomes Error. If no
				// row is On or Off (for example all Snoozed), the text is just OFF.
				result = this.DTAntiVirus.Select("State = '" + Strings.ON + "'");
				summaryDisplay.AntiVirusStateAndStatus = Strings.ON;
				summaryDisplay.AntiVirusColor = OkColor;
				if (result.Length == 0)
				{
					result = this.DTAntiVirus.Select("State = '" + Strings.OFF + "'");
					summaryDisplay.AntiVirusColor = ErrorColor;
					if (result.Length == 0)
					{
						summaryDisplay.AntiVirusStateAndStatus = Strings.OFF;
					}
					else
					{
						summaryDisplay.AntiVirusStateAndStatus = Strings.OFF + ", " + result[0][COL_STATUS];
					}
					if ((int)OverallResult < (int)CompareResultOverallType.Error)
					{
						OverallResult = CompareResultOverallType.Error;
					}
				}
				else
				{
					summaryDisplay.AntiVirusStateAndStatus = result[0][COL_STATE] + ", " + result[0][COL_STATUS];
					summaryDisplay.AntiVirusColor = OkColor;
				}
				// Lower-cased substring checks. When no product is On the text always contains
				// OFF, so this branch runs and switches the error color to the fair color while
				// OverallResult stays at Error. An On product whose status contains the
				// out-of-date text also lands here but raises only to Warning.
				if (summaryDisplay.AntiVirusStateAndStatus.ToLower().Contains(Strings.OFF.ToLower()) ||
						summaryDisplay.AntiVirusStateAndStatus.ToLower().Contains(Strings.OUT_OF_DATE.ToLower()))
				{
					summaryDisplay.AntiVirusColor = FairStatusColor;
					if ((int)OverallResult < (int)CompareResultOverallType.Warning)
					{
						OverallResult = CompareResultOverallType.Warning;
					}
				}
				else
				{
					summaryDisplay.AntiVirusColor = OkColor;
				}
			}
			else
			{
				summaryDisplay.AntiVirusStateAndStatus = Strings.NOT_AVAILABLE;
				summaryDisplay.AntiVirusColor = OkColor;
			}

			// AntiSpyware

			if (_AntiSpywareInfoAvailable == true)
			{
				result = this.DTAntiSpyware.Select("State = '" + Strings.ON + "'");
				summaryDisplay.AntiSpywareStateAndStatus = Strings.ON;
				summaryDisplay.AntiSpywareColor = OkColor;
				if (result.Length == 0)
				{
					// Unlike antivirus, Error is raised only when no product is Off either. An Off
					// product with a status gets OFF plus that status, and the check below then
					// raises only to Warning.
					result = this.DTAntiSpyware.Select("State = '" + Strings.OFF + "'");
					summaryDisplay.AntiSpywareColor = ErrorColor;
					if (result.Length == 0)
					{
						summaryDisplay.AntiSpywareStateAndStatus = Strings.OFF;
						if ((int)OverallResult < (int)CompareResultOverallType.Error)
						{
							OverallResult = CompareResultOverallType.Error;
						}
					}
					else
					{
						summaryDisplay.AntiSpywareStateAndStatus = Strings.OFF + ", " + result[0][COL_STATUS];
					}
				}
				else
				{
					summaryDisplay.AntiSpywareStateAndStatus = result[0][COL_STATE] + ", " + result[0][COL_STATUS];
					summaryDisplay.AntiSpywareColor = OkColor;
				}
				if (summaryDisplay.AntiSpywareStateAndStatus.ToLower().Contains(Strings.OFF.ToLower()) ||
						summaryDisplay.AntiSpywareStateAndStatus.ToLower().Contains(Strings.OUT_OF_DATE.ToLower()))
				{
					summaryDisplay.AntiSpywareColor = FairStatusColor;
					if ((int)OverallResult < (int)CompareResultOverallType.Warning)
					{
						OverallResult = CompareResultOverallType.Warning;
					}
				}
				else
				{
					summaryDisplay.AntiSpywareColor = OkColor;
				}
			}
			else
			{
				summaryDisplay.AntiSpywareStateAndStatus = Strings.NOT_AVAILABLE;
				summaryDisplay.AntiSpywareColor = OkColor;
			}

			// ResultsHtml receives the antivirus, antispyware, firewall and certificate rows in
			// that order. Only the setup-password row goes to ResultsHtml2, and the BIOS setup
			// security state is written to neither.
			ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, 
                Strings.ANTI_VIRUS, 
                ReportHTML.ItemColor(summaryDisplay.AntiVirusColor), 
                summaryDisplay.AntiVirusStateAndStatus);
			ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, 
                Strings.ANTI_SPYWARE, 
                ReportHTML.ItemColor(summaryDisplay.AntiSpywareColor), 
                summaryDisplay.AntiSpywareStateAndStatus);
			ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, 
                Strings.FIREWALL, 
                ReportHTML.ItemColor(summaryDisplay.FirewallColor), 
                summaryDisplay.FirewallState);
			ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, 
                Strings.CERTIFICATES, 
                ReportHTML.ItemColor(summaryDisplay.CertificatesStateColor), 
                summaryDisplay.CertificatesState);

			ResultsHtml2.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, 
                Strings.SETUP_PASSWORD, 
                ReportHTML.ItemColor(summaryDisplay.BIOSSetupPasswordColor), 
                summaryDisplay.BIOSSetupPasswordState);

			return summaryDisplay;
		}

		/// <summary>
		/// Active enhanced authentication takes priority and returns early. Otherwise the state
		/// counts as protected only when a setup password exists and is set. This method sets text
		/// and color only and never changes OverallResult.
		/// </summary>
		private void SetBiosSetupSecurityState(ref TRSecurityCenter.SummaryDisplay summary)
		{
			if (IsBeamEnabled == true)
			{
                summary.BiosSetupSecurityState = Strings.PROTECTED_BY_BEAM;
                summary.BiosSetupSecurityColor = OkColor;
				return;
			}

            if (IsBIOSSetupPasswordAvailable)
			{
				if (IsBIOSSetupPasswordSet)
				{
                    summary.BiosSetupSecurityState = Strings.PROTECTED_BY_PASSWORD;
                    summary.BiosSetupSecurityColor = OkColor;
				}
				else
				{
                    summary.BiosSetupSecurityState = Strings.BIOS_NOT_PROTECTED;
                    summary.BiosSetupSecurityColor = FairStatusColor;
				}
			}
			else
			{
                summary.BiosSetupSecurityState = Strings.BIOS_NOT_PROTECTED;
                summary.BiosSetupSecurityColor = FairStatusColor;
			}

		}

		/// <summary>
		/// When enhanced authentication is on, the password is reported as not available and both
		/// password flags are cleared, so callers reading them after GetSummary see false.
		/// Otherwise the state depends on whether any DTBIOSSecurity row holds the localized SET
		/// text. No such row gives not set in the fair color and raises OverallResult to at least
		/// Warning; the warning marker is shown only when the reference general-info flag tested
		/// below is true.
		/// </summary>
		private void SetBiosSetupPasswordState(ref TRSecurityCenter.SummaryDisplay summary, ref DataRow[] result)
		{
            if (IsBIOSSetupPasswordAvailable && IsBeamEnabled != true)
			{
				result = DTBIOSSecurity.Select("State = '" + Strings.SET + "'");
				summary.BIOSSetupPasswordColor = OkColor;
				summary.BIOSSetupPasswordState = Strings.SET;
                summary.BIOSSetupPasswordStateBangVisibility = Visibility.Collapsed;
				if (result.Length == 0)
				{
					summary.BIOSSetupPasswordState = Strings.NOT_SET;
					summary.BIOSSetupPasswordColor = FairStatusColor;
					if (TRSrv.ReferenceGeneralInfo.FromHP)
					{
						summary.BIOSSetupPasswordStateBangVisibility = Visibility.Visible;
					}
					if ((int)OverallResult < (int)CompareResultOverallType.Warning)
					{
						OverallResult = CompareResultOverallType.Warning;
					}
				}
			}
			else
			{
				summary.BIOSSetupPasswordState = Strings.NOT_AVAILABLE;
                summary.BIOSSetupPasswordColor = OkColor;
                summary.BIOSSetupPasswordStateBangVisibility = Visibility.Collapsed;
				// Clearing here overrides what Compare found, even when a setup-password row
				// exists.
				IsBIOSSetupPasswordAvailable = false;
                IsBIOSSetupPasswordSet = false;
			}
		}

	    /// <summary>
	    /// Each reader runs only if the previous one left error empty. error therefore holds the
	    /// first failure's message, and the remaining readers and the certificate check are
	    /// skipped. errorInTarget is set true up front, and only the certificate comparison can
	    /// change it. The reference stream is used only by the certificate comparison.
	    /// </summary>
	    public override bool Compare(StreamReader xmlTarget, StreamReader xmlReference, out string error,
			out bool errorInTarget, object param = null, CompareCallbacks callbacks = null)
		{
			Logger.Default.WriteLine("Analyzing Security information");
			errorInTarget = true;

			// Reset before parsing because the readers change these only when they find matching
			// data; without the reset, an earlier call's findings would carry over.
			this.IsBIOSSetupPasswordAvailable = false;
			this.IsBIOSSetupPasswordSet = false;

            this.IsBeamEnabled = null;
            this.IsSecurePlatformManagementProvisioned = null;
			_FirewallInfoAvailable = false;
			_AntiVirusInfoAvailable = false;
			_AntiSpywareInfoAvailable = false;
			
			// Recreated first because every AddTo and password handler appends to DT.
			this.DT = CreateSecurityInfoTable();
			this.DTFirewall = GetFirewallInfo(xmlTarget, out error);
			if (string.IsNullOrEmpty(error))
			{
				this.DTAntiVirus = GetAntiVirusInfo(xmlTarget, out error);
			}
			if (string.IsNullOrEmpty(error))
			{
				this.DTAntiSpyware = GetAntiSpywareInfo(xmlTarget, out error);
			}
			if (string.IsNullOrEmpty(error))
			{
				this.DTBIOSSecurity = GetBiosSecurityInfo(xmlTarget, out error);
			}
			if (string.IsNullOrEmpty(error))
			{
				_Certificates.Compare(xmlTarget, xmlReference, out error, out errorInTarget, null, null);
			}

			return string.IsNullOrEmpty(error);
		}

		/// <summary>
		/// Only logs and defers to TRBase. The per-row recommendation values are written on the
		/// BIOS password rows by HandleBiosPasswords.
		/// </summary>
		public override void GetRecommendations()
		{
			Logger.Default.WriteLine("Setting up recommendations for Security");
			base.GetRecommendations();
		}

		/// <summary>
		/// A load exception returns null with the message in error. Otherwise every BIOS setting
		/// row, sorted by path, name and value, is offered to the password handler and, if not
		/// claimed, to the secure platform management handler. A null view returns an empty results
		/// table and leaves the flags as reset.
		/// </summary>
		private DataTable GetBiosSecurityInfo(StreamReader xml, out string error)
		{
			error = string.Empty;

			DataSet ds;
			TRBIOSSettings.AdditionalColumns additionalColumns;

			try
			{
				ds = XmlHelper.LoadConfig(xml, XPATH_BIOSSETTINGS);
			}
			catch (System.Exception e)
			{
				error = e.Message;
				return null;
			}

			var data = TRBIOSSettings.GetDataView(ds, out additionalColumns, "Path ASC, Name ASC, Value ASC");

			var dt = this.CreateResultsBiosSecurityTable();

			if (data != null) {
                for (var i = 0; i < data.Count; i++) {
					AddToBiosSecurityTable(dt, data[i].Row, additionalColumns);
				}

                // enhanced BIOS authentication only counts as enabled when
                // secure platform management is provisioned
                if (this.IsSecurePlatformManagementProvisioned != true && this.IsBeamEnabled == true) {
                    // Example: Enable with a current state of not provisioned, or no state row at
                    // all (null), ends as false; only Enable together with provisioned stays true.
                    // Because this runs after all rows are read, the order of the two settings in
                    // the XML does not matter.
                    this.IsBeamEnabled = false;
                }
			}

			return dt;
		}

		/// <summary>
		/// Class is read only when the settings view reported a Class column. Without one,
		/// className is empty and the password handler declines every row. A row the password
		/// handler claims never reaches the platform management handler.
		/// </summary>
		private void AddToBiosSecurityTable(DataTable dt, DataRow drFromXml, TRBIOSSettings.AdditionalColumns additionalColumns)
		{
			var name = drFromXml[COL_NAME].ToString();
			var value = drFromXml["Value"].ToString();
			var path = drFromXml["Path"].ToString();
			var className = additionalColumns.HasClass ? drFromXml["Class"].ToString() : string.Empty;
            if (this.HandleBiosPasswords(dt, className, name, value)) {
                return;
            }
            this.HandleBiosSecurePlatformManagement(dt, path, name, value);
		}

        /// <summary>
        /// Claims every row of the BIOS password class that has a non-empty value, including
        /// passwords other than the setup password, so those never reach the platform management
        /// check. Only the setup password adds rows: one to dt with comparison and recommendation
        /// fields, and one to the combined DT. A value of "1" means set; anything else means not
        /// set and carries the set-BIOS recommendation. If several rows pass the setup-password
        /// test, the last one decides the flags.
        /// </summary>
        private bool HandleBiosPasswords(DataTable dt, string className, string name, string value) {
            if (!string.Equals(className, "HPBIOS_BIOSPassword", System.StringComparison.Ordinal) || string.IsNullOrEmpty(value)) {
				return false;
			}
            if (TRBIOSSettings.IsSetupPassword(name))
            {
                var nr = NewRow(dt);
                this.IsBIOSSetupPasswordSet = value == "1";
                nr[COL_NAME] = name;
                nr[COL_STATE] = this.IsBIOSSetupPasswordSet ? Strings.SET : Strings.NOT_SET;
                // The base column always holds SET, the expected state this item is judged
                // against.
                nr[COL_STATE_BASE] = Strings.SET;
                if (!this.IsBIOSSetupPasswordSet)
                {
                    nr["CompareResultType"] = CompareResultType.FromKnowledgeBase;
                    nr["Recommendation"] = (int)Recommendation.SetBIOS;
                    nr["RecommendationComments"] = Strings.BIOS_SETUP_PASSWORD_NOT_SET_COMMENTS;
                }
                else
                {
                    nr["CompareResultType"] = CompareResultType.BothSame;
                    nr["Recommendation"] = (int)Recommendation.None;
                    nr["RecommendationComments"] = string.Empty;
                }
                this.IsBIOSSetupPasswordAvailable = true;
                dt.Rows.Add(nr);

                nr = this.DT.NewRow();
                nr[COL_CATEGORY] = Strings.BIOS;
                nr[COL_NAME] = name;
                nr[COL_STATE] = this.IsBIOSSetupPasswordSet ? Strings.SET : Strings.NOT_SET;
                nr[COL_STATUS] = string.Empty;
                this.DT.Rows.Add(nr);
            }

		    return true;
		}

        /// <summary>
        /// Claims rows whose path contains the secure platform management text (case-insensitive,
        /// culture-aware) and whose value is non-empty. It adds nothing to dt and only updates the
        /// two nullable flags. Values other than the known words leave a flag unchanged, and rows
        /// with an empty name are claimed without effect.
        /// </summary>
        private bool HandleBiosSecurePlatformManagement(DataTable dt, string path, string name, string value) {
            // check path found in skip this analysis
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(value) ||
                path.IndexOf(TRBIOSSettings.SecurePlatformManagement, System.StringComparison.CurrentCultureIgnoreCase) < 0) {
                return false;
            }

            if (string.IsNullOrEmpty(name)) {
                return true;
            }

            if (string.Compare(name, TRBIOSSettings.EnhancedBiosAuthenticationMode, System.StringComparison.OrdinalIgnoreCase) == 0) {
                if (string.Compare(value, TRBIOSSettings.ValueEnable, System.StringComparison.OrdinalIgnoreCase) == 0) {
                    this.IsBeamEnabled = true;
                }
                else if (string.Compare(value, TRBIOSSettings.ValueDisable, System.StringComparison.OrdinalIgnoreCase) == 0) {
                    this.IsBeamEnabled = false;
                }
            }
            else if (string.Compare(name, TRBIOSSettings.SecurePlatformManagementCurrentState, System.StringComparison.OrdinalIgnoreCase) == 0) {
                if (string.Compare(value, TRBIOSSettings.ValueProvisioned, System.StringComparison.OrdinalIgnoreCase) == 0) {
                    this.IsSecurePlatformManagementProvisioned = true;
                }
                else if (string.Compare(value, TRBIOSSettings.ValueNotProvisioned, System.StringComparison.OrdinalIgnoreCase) == 0) {
                    this.IsSecurePlatformManagementProvisioned = false;
                }
            }

            return true;
        }

		/// <summary>
		/// Combined table of every firewall, antivirus, antispyware and BIOS setup-password item,
		/// with Category telling the sources apart.
		/// </summary>
		private DataTable CreateSecurityInfoTable()
		{
			DataTable dt = new DataTable();
			DataColumn[] c = {
							   new DataColumn(COL_CATEGORY, typeof(string)),
							   new DataColumn(COL_NAME, typeof(string)),
							   new DataColumn(COL_STATE, typeof(string)),
							   new DataColumn(COL_STATUS, typeof(string)),
							   };
			dt.Columns.AddRange(c);
			return dt;
		}

		private DataTable CreateResultsBiosSecurityTable()
		{
		    DataColumn[] columns = {
		        new DataColumn(COL_NAME, typeof(string)),
		        new DataColumn(COL_STATE, typeof(string)),
		        new DataColumn(COL_STATE_BASE, typeof(string))
		    };
		    // Built through TRBase.CreateResultsTable, unlike the other per-category tables.
		    // HandleBiosPasswords writes CompareResultType, Recommendation and
		    // RecommendationComments, so the table built here must contain them.
		    return CreateResultsTable(columns, true, true);
		}

		/// <summary>
		/// Pattern shared by the three security readers. Load the section; if it produced at least
		/// one table, sort the first table and copy each of its rows, ignoring any further tables.
		/// No table leaves the availability flag false and returns an empty table, and a load
		/// exception returns null with the message in error.
		/// </summary>
		private DataTable GetFirewallInfo(StreamReader xml, out string error)
		{
			error = string.Empty;

			DataSet ds;
			DataView dv;

			try
			{
				ds = XmlHelper.LoadConfig(xml, XPATH_FIREWALL);
			}
			catch (System.Exception e)
			{
				error = e.Message;
				return null;
			}

			dv = null;
			if (ds != null && ds.Tables != null && ds.Tables.Count > 0)
			{
				dv = new DataView(ds.Tables[0], string.Empty, DEFAULT_DATA_SORT, DataViewRowState.CurrentRows);
			}
			DataTable dt = CreateResultsFirewallTable();
			if (dv != null)
			{
				_FirewallInfoAvailable = true;
				for (int i = 0; i < dv.Count; i++)
				{
					AddToFirewallTable(dt, dv[i].Row);
				}
			}
			return dt;
		}

		/// <summary>
		/// Known English states are swapped for localized text, which is why GetSummary queries
		/// with Strings.ON and Strings.OFF. An unrecognised state word is stored unchanged and
		/// counts as neither on nor off.
		/// </summary>
		private void AddToFirewallTable(DataTable dt, DataRow drFromXML)
		{
			DataRow newRow = dt.NewRow();
			newRow[COL_NAME] = drFromXML[COL_NAME];
			
			string state = drFromXML[COL_STATE].ToString();
			if (state == STR_ON)
			{
				state = Strings.ON;
			}
			else if (state == STR_OFF)
			{
				state = Strings.OFF;
			}
			else if (state == STR_SNOOZED)
			{
				state = Strings.SNOOZED;
			}
			else if (state == STR_EXPIRED)
			{
				state = Strings.EXPIRED;
			}
			newRow[COL_STATE] = state;

			dt.Rows.Add(newRow);

			// The combined DT row for a firewall item has an empty status.
			newRow = DT.NewRow();
			newRow[COL_CATEGORY] = Strings.FIREWALL;
			newRow[COL_NAME] = drFromXML[COL_NAME];
			newRow[COL_STATE] = state;
			newRow[COL_STATUS] = string.Empty;
			DT.Rows.Add(newRow);
		}

		private DataTable CreateResultsFirewallTable()
		{
			DataTable dt = new DataTable();
			DataColumn[] c = {
							   new DataColumn(COL_NAME, typeof(string)),
							   new DataColumn(COL_STATE, typeof(string)),
							   };
			dt.Columns.AddRange(c);
			return dt;
		}

		/// <summary>
		/// Same flow as GetFirewallInfo, using the antivirus XPath and row builder.
		/// </summary>
		private DataTable GetAntiVirusInfo(StreamReader xml, out string error)
		{
			error = string.Empty;

			DataSet ds;
			DataView dv;

			try
			{
				ds = XmlHelper.LoadConfig(xml, XPATH_ANTIVIRUS);
			}
			catch (System.Exception e)
			{
				error = e.Message;
				return null;
			}

			dv = null;
			if (ds != null && ds.Tables != null && ds.Tables.Count > 0)
			{
				dv = new DataView(ds.Tables[0], string.Empty, DEFAULT_DATA_SORT, DataViewRowState.CurrentRows);
			}
			DataTable dt = CreateResultsAntivirusTable();
			if (dv != null)
			{
				_AntiVirusInfoAvailable = true;
				for (int i = 0; i < dv.Count; i++)
				{
					AddToAntiVirusTable(dt, dv[i].Row);
				}
			}
			return dt;
		}

		/// <summary>
		/// Also reads Timestamp and Status from the XML row, so the antivirus section needs those
		/// columns besides Name and State, or the row indexer throws.
		/// </summary>
		private void AddToAntiVirusTable(DataTable dt, DataRow drFromXML)
		{
			DataRow newRow = dt.NewRow();
			newRow[COL_NAME] = drFromXML[COL_NAME];

			string state = drFromXML[COL_STATE].ToString();
			if (state == STR_ON)
			{
				state = Strings.ON;
			}
			else if (state == STR_OFF)
			{
				state = Strings.OFF;
			}
			else if (state == STR_SNOOZED)
			{
				state = Strings.SNOOZED;
			}
			else if (state == STR_EXPIRED)
			{
				state = Strings.EXPIRED;
			}
			newRow[COL_STATE] = state;

			string timestamp = drFromXML[COL_TIMESTAMP].ToString();
			newRow[COL_TIMESTAMP] = timestamp;

			string status = drFromXML[COL_STATUS].ToString();
			if (status == STR_UPTODATE)
			{
				status = Strings.STATUS_UPTODATE;
			}
			else if (status == STR_OUTOFDATE)
			{
				status = Strings.STATUS_OUTOFDATE;
			}
			newRow[COL_STATUS] = status;

			dt.Rows.Add(newRow);

			newRow = DT.NewRow();
			newRow[COL_CATEGORY] = Strings.ANTI_VIRUS;
			newRow[COL_NAME] = drFromXML[COL_NAME];
			newRow[COL_STATE] = state;
			// Example: status Up-to-date with timestamp T gives STATUS_AND_TIMESTAMP_FMT filled
			// with the localized status and T. With an empty timestamp the combined row gets the
			// status alone, while the per-category row always keeps status and timestamp in
			// separate columns.
			if (!string.IsNullOrEmpty(timestamp))
			{
				status = string.Format(Strings.STATUS_AND_TIMESTAMP_FMT, status, timestamp);
			}
			newRow[COL_STATUS] = status;
			DT.Rows.Add(newRow);
		}

		private DataTable CreateResultsAntivirusTable()
		{
			DataTable dt = new DataTable();
			DataColumn[] c = {
							   new DataColumn(COL_NAME, typeof(string)),
							   new DataColumn(COL_STATE, typeof(string)),
							   new DataColumn(COL_TIMESTAMP, typeof(string)),
							   new DataColumn(COL_STATUS, typeof(string)),
							   };
			dt.Columns.AddRange(c);
			return dt;
		}

		/// <summary>
		/// Same flow as GetAntiVirusInfo with the antispyware XPath; its rows carry no timestamp.
		/// </summary>
		private DataTable GetAntiSpywareInfo(StreamReader xml, out string error)
		{
			error = string.Empty;

			DataSet ds;
			DataView dv;

			try
			{
				ds = XmlHelper.LoadConfig(xml, XPATH_ANTISPYWARE);
			}
			catch (System.Exception e)
			{
				error = e.Message;
				return null;
			}

			dv = null;
			if (ds != null && ds.Tables != null && ds.Tables.Count > 0)
			{
				dv = new DataView(ds.Tables[0], string.Empty, DEFAULT_DATA_SORT, DataViewRowState.CurrentRows);
			}
			DataTable dt = CreateResultsAntiSpywareTable();
			if (dv != null)
			{
				_AntiSpywareInfoAvailable = true;
				for (int i = 0; i < dv.Count; i++)
				{
					AddToAntiSpywareTable(dt, dv[i].Row);
				}
			}
			return dt;
		}

		/// <summary>
		/// Like AddToAntiVirusTable without the timestamp, so the combined row's status is the
		/// plain mapped status.
		/// </summary>
		private void AddToAntiSpywareTable(DataTable dt, DataRow drFromXML)
		{
			DataRow newRow = dt.NewRow();
			newRow[COL_NAME] = drFromXML[COL_NAME];
			
			string state = drFromXML[COL_STATE].ToString();
			if (state == STR_ON)
			{
				state = Strings.ON;
			}
			else if (state == STR_OFF)
			{
				state = Strings.OFF;
			}
			else if (state == STR_SNOOZED)
			{
				state = Strings.SNOOZED;
			}
			else if (state == STR_EXPIRED)
			{
				state = Strings.EXPIRED;
			}
			newRow[COL_STATE] = state;

			string status = drFromXML[COL_STATUS].ToString();
			if (status == STR_UPTODATE)
			{
				status = Strings.STATUS_UPTODATE;
			}
			else if (status == STR_OUTOFDATE)
			{
				status = Strings.STATUS_OUTOFDATE;
			}
			newRow[COL_STATUS] = status;

			dt.Rows.Add(newRow);

			newRow = DT.NewRow();
			newRow[COL_CATEGORY] = Strings.ANTI_SPYWARE;
			newRow[COL_NAME] = drFromXML[COL_NAME];
			newRow[COL_STATE] = state;
			newRow[COL_STATUS] = status;
			DT.Rows.Add(newRow);
		}

		private DataTable CreateResultsAntiSpywareTable()
		{
			DataTable dt = new DataTable();
			DataColumn[] c = {
							   new DataColumn(COL_NAME, typeof(string)),
							   new DataColumn(COL_STATE, typeof(string)),
							   new DataColumn(COL_STATUS, typeof(string)),
							   };
			dt.Columns.AddRange(c);
			return dt;
		}

		#region Certificates
		/// <summary>
		/// A single certificate checker reused across Compare calls. GetSummary reads its DT rows
		/// and AllGood flag, and the view reads the rows through DTCertificates and
		/// IsBadCertificate.
		/// </summary>
		private TRCertificates _Certificates = new TRCertificates();
		public DataTable DTCertificates { get { return _Certificates.DT; } }
		public bool IsBadCertificate(DataRowView row)
		{
			return _Certificates.IsBadCertificate(row);
		}
		#endregion
	}
}
