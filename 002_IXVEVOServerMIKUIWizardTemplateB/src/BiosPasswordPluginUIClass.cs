/*
 * Connects one BIOS password settings page to the MIK wizard: it holds settings as BCUData values
 * in a dictionary, produces summaries and checks the page before the policy moves on or is saved.
 * The page is a BiosPassswordManager control held in a single navigation node, and every member
 * reaches it through navController.PageControls[0]. PopulatePluginDictionaryFromUI copies the
 * control's values into pluginDictionary, which pluginInfoManager holds.
 * PopulateUIFromPluginDictionary fills in missing defaults and then copies values back into the
 * control. Both summary properties read the UI again before building their output, and the
 * navigation hooks pass the control's warning and error checks to message boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WPFUserControls;
using System.Windows.Forms;
using IXVEVO.Server.MIK.SDKCore;
using IXVEVO.Server.MIK.UIWizardTemplate.BiosPasswordPlugin;
using System.Drawing;
using IXVEVO.Server.MIK.UI.Templates.Interfaces;
using IXVEVO.Server.MIK.UI;
using BiosPasswordPluginNamespace = IXVEVO.Server.MIK.UIWizardTemplate.BiosPasswordPlugin;
using System.Windows.Controls;

namespace IXVEVO.Server.MIK.UIWizardTemplate.BiosPasswordPlugin
{
    public class BiosPasswordPluginUIClass : TabbedPluginUIBase2, ITabPageNavigationNotifier, ISummaryViewEditHandler
    {

        /// <summary>
        /// Maps setting keys to the labels used as keys in GenerateSummaryDataDictionary; it must
        /// be filled before that method runs, or its indexer throws.
        /// </summary>
        Dictionary<string, string> propertyDisplayNames;
        /// <summary>
        /// Holds BCUData values under the keys CurrentPassword, CurrentPasswordPlainText,
        /// IsSetPassword, _SetupPassword and _SetupPasswordPlainText;
        /// PopulateUIFromPluginDictionary replaces it with the dictionary held by
        /// pluginInfoManager.
        /// </summary>
        Dictionary<string, object> pluginDictionary;
        FeatureType featureType;
        MIKCore mikCoreObj;

        #region PASSWORD_PLUGIN_CONSTRUCTOR
        /// <summary>
        /// The order matters: labels and the dictionary come first, the page node must be added
        /// before PopulatePluginDictionaryFromUI reads PageControls[0], and only then is the filled
        /// dictionary given to the information manager.
        /// </summary>
        public BiosPasswordPluginUIClass(MIKCore mikCore, bool isEditPolicy)
        {
            propertyDisplayNames = new Dictionary<string, string>();
            featureType = FeatureType.Biospassword;
            pluginInfoManager = new CommonInformationManager(featureType, new Dictionary<string, object>());
            mikCoreObj = mikCore;

            // Adding the same key twice would throw, so this runs once for each instance.
            InitialisePropertyDisplayNames();
            // Registers the empty dictionary with the first manager created above.
            InitialisePluginDictionary();
            navController = new NavigationController2();
            NavigationNode2 bData = new NavigationNode2 { 
                Title = "BIOS Password",
                Icon = global::IXVEVO.Server.MIK.UIWizardTemplate.BiosPasswordPlugin.Properties.Resources.bios_pwd_manager, 
                PageControl = new BiosPassswordManager (mikCore, isEditPolicy),
                Parent = null,
                Children = null
            };
            navController.Nodes.Add(bData);
            
            // Depends on the node added just above; any failure while reading the control is
            // swallowed, so the dictionary may be partly filled or left empty.
            PopulatePluginDictionaryFromUI();
            // A fresh manager replaces the first one, and SetDictionary then gives it the
            // dictionary just filled from the UI.
            pluginInfoManager = new CommonInformationManager(FeatureType.Biospassword, new Dictionary<string, object>());
            pluginInfoManager.SetDictionary(pluginDictionary,FeatureType.Biospassword);
            // Later dictionary changes reported by the manager are passed to the
            // FeatureDictionaryChanged method.
            pluginInfoManager.FeatureDictionaryChanged += new DictionaryChangedHndler(FeatureDictionaryChanged);
        }

        #endregion

        /// <summary>
        /// The two plain-text keys map to empty labels, so GetPropertyDisplayName returns "" for
        /// them, the same result as for an unknown key.
        /// </summary>
        private void InitialisePropertyDisplayNames()
        {
            propertyDisplayNames.Add("CurrentPassword","Current Password");
            propertyDisplayNames.Add("IsSetPassword","Apply New Password");
            propertyDisplayNames.Add("_SetupPassword","New Password");
            
            propertyDisplayNames.Add("CurrentPasswordPlainText", "");
            propertyDisplayNames.Add("_SetupPasswordPlaintText", "");
        }

        /// <summary>
        /// A missing key throws KeyNotFoundException and a null key throws ArgumentNullException;
        /// the catch turns both into "".
        /// </summary>
        public string GetPropertyDisplayName(string propertyName)
        {
            try
            {
                    return propertyDisplayNames[propertyName];
            }
            catch
            {
                return "";
            }
            
        }

        public override bool BiosPasswordRequired
        {
            get { return false; }
        }


        private void InitialisePluginDictionary()
        {
            pluginDictionary = new Dictionary<string, object>();
            pluginInfoManager[featureType] = pluginDictionary;
        }

        
        /// <summary>
        /// Builds the summary dictionary with the labels as keys, for example IsSetPassword "True"
        /// plus _SetupPassword "abc" gives {"Apply New Password": "True", "New Password": "Set"};
        /// with an empty new password the value becomes "Remove BIOS Password", and with "False" it
        /// becomes "Not Set".
        /// </summary>
        Dictionary<string, object> GenerateSummaryDataDictionary(Dictionary<string, object> pluginDict)
        {
            Dictionary<string, object> summaryPageDataDictionary = new Dictionary<string, object>();

            if (pluginDict.ContainsKey("CurrentPassword"))
            {
                // The cast needs each stored value to be a BCUData, as
                // PopulatePluginDictionaryFromUI writes it.
                var CurrentPassword = (BCUData)pluginDict["CurrentPassword"];
                string CurrentPasswordTextbox = CurrentPassword.propertyValue; 
                if (CurrentPasswordTextbox != null && CurrentPasswordTextbox.Length > 0)
                {
                    summaryPageDataDictionary[propertyDisplayNames["CurrentPassword"]] = "Set";
                }
                else
                {
                    summaryPageDataDictionary["CurrentPassword"] = "Currently BIOS Password Not Set";
                }
            }
           
            

            if (pluginDict.ContainsKey("IsSetPassword"))
            {
                var IsSetPassword = (BCUData)pluginDict["IsSetPassword"];
                string SetRemPasswordButton = IsSetPassword.propertyValue;
                summaryPageDataDictionary[propertyDisplayNames["IsSetPassword"]] = SetRemPasswordButton;
                // Contains is a case-sensitive substring test, so "True" anywhere in the value
                // picks this branch.
                if (SetRemPasswordButton.Contains("True"))
                {
                    var _SetupPassword = (BCUData)pluginDict["_SetupPassword"];
                    string NewPasswordBox = _SetupPassword.propertyValue;
                    if (_SetupPassword != null && NewPasswordBox != null && NewPasswordBox.Length > 0)
                        summaryPageDataDictionary[propertyDisplayNames["_SetupPassword"]] = "Set";
                    else
                        summaryPageDataDictionary[propertyDisplayNames["_SetupPassword"]] = "Remove BIOS Password";
                }
                else
                {
                    summaryPageDataDictionary[propertyDisplayNames["_SetupPassword"]] = "Not Set";
                }

            }
            return summaryPageDataDictionary;

        }


        /// <summary>
        /// Returns the base class's summaryGroups field; nothing in this class assigns it.
        /// </summary>
        public override Dictionary<string, string> SummaryGroups
        {
            get
            {
                return summaryGroups;
            }
        }

        /// <summary>
        /// Copies the page's BCUData objects into the dictionary, wrapping the plain-text strings
        /// in new BCUData entries marked ReadWrite and enforced.
        /// </summary>
        protected override void PopulatePluginDictionaryFromUI()
        {
            try
            {
                BiosPassswordManager currentManager = (navController.PageControls[0] as BiosPassswordManager);
                pluginDictionary["CurrentPassword"] = currentManager.CurrentPassword;
                pluginDictionary["CurrentPasswordPlainText"] =
                    new BCUData() { 
                        propertyAccessMode = PropertyAccessMode.ReadWrite,
                        propertyEnforcement = true,
                        propertyValue = currentManager.CurrentPasswordText
                    };

                pluginDictionary["IsSetPassword"] = currentManager.ApplyNewPassword;
                // Exact case-sensitive equality with "True" decides whether the new-password pair
                // is stored; ApplyNewPassword or its value being null throws, and the catch below
                // absorbs it.
                if (currentManager.ApplyNewPassword.propertyValue.Equals("True"))
                    {
                        pluginDictionary["_SetupPassword"] = currentManager.NewPassword;
                        pluginDictionary["_SetupPasswordPlainText"] = new
                        BCUData()
                        {
                            propertyAccessMode = PropertyAccessMode.ReadWrite,
                            propertyEnforcement = true,
                            propertyValue = currentManager.NewPasswordText
                        };
                    }
                    else
                    {
                        // When no new password is applied, both new-password keys are removed so
                        // the summary and a later reload do not show a value left over from an
                        // earlier pass.
                        if (pluginDictionary.ContainsKey("_SetupPassword"))
                        {
                            pluginDictionary.Remove("_SetupPassword");
                        }
                        if(pluginDictionary.ContainsKey("_SetupPasswordPlainText"))
                        {
                            pluginDictionary.Remove("_SetupPasswordPlainText");
                        }

                        
                    }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the stored values back into the page, first repairing the dictionary against the
        /// feature's defaults.
        /// </summary>
        protected override void PopulateUIFromPluginDictionary(IPluginInformationManager plginInformationManager)
        {
            pluginDictionary = plginInformationManager[FeatureType.Biospassword];

            BiosPassswordManager currentManager = (navController.PageControls[0] as BiosPassswordManager);
            pluginDictionary = pluginInfoManager[featureType];
            // When ValidateDictionaryData reports a mismatch, updateDictionaryData takes values
            // from the default dictionary, so the required keys can be read below.
            Dictionary<string, object> defaultDictionary = pluginInfoManager.GetDefaultDictionary(featureType);
            bool isValid = PluginHelper.ValidateDictionaryData(defaultDictionary, pluginDictionary);
            if (!isValid)
            {
                PluginHelper.updateDictionaryData(defaultDictionary, pluginDictionary);
            }

            try
            {

                // The presence of _SetupPassword means a new password was applied; the same
                // BCUData is then set as both the new password and its confirmation, so the two
                // match.
                if (pluginDictionary.ContainsKey("_SetupPassword"))
                {
                    
                    currentManager.NewPassword = (BCUData)pluginDictionary["_SetupPassword"];
                    currentManager.ConfirmNewPassword = (BCUData)pluginDictionary["_SetupPassword"];
                    currentManager.CurrentPassword = (BCUData)pluginDictionary["CurrentPassword"];
                   
                    // Expects the plain-text entries saved next to _SetupPassword by
                    // PopulatePluginDictionaryFromUI; if one is missing, the indexer throws and
                    // the rest of this block is skipped.
                    BCUData BCUTemp = (BCUData)pluginDictionary["_SetupPasswordPlainText"];
                    currentManager.NewPasswordText = BCUTemp.propertyValue;

                    BCUTemp = (BCUData)(pluginDictionary["CurrentPasswordPlainText"]);
                    currentManager.CurrentPasswordText = BCUTemp.propertyValue;
                    
                }
                else
                {
                    currentManager.CurrentPassword = (BCUData)pluginDictionary["CurrentPassword"];
                }
                // Set after the password fields, whichever branch was taken.
                currentManager.ApplyNewPassword = (BCUData)pluginDictionary["IsSetPassword"];
                // Reached only when every read above succeeded; any exception leaves IsRevoked as
                // it was.
                IsRevoked = false;   
            }
            catch
            {
            }
        }

		/// <summary>
		/// Reads the UI on each get, so the summary always matches what the control currently
		/// shows.
		/// </summary>
		public override Dictionary<string, object> SummaryDataDictionary {
			get{
                PopulatePluginDictionaryFromUI();
                return GenerateSummaryDataDictionary(pluginDictionary);				
			}
		}

        #region ITabPageNavigationNotifier Members

        /// <summary>
        /// Shows the control's warning, if any, as an OK/Cancel box: Cancel clears the message and
        /// returns false, while OK returns true with the message left as it is.
        /// </summary>
        bool ITabPageNavigationNotifier.PreSavePolicyCheck(out string message)
        {
            BiosPassswordManager bpm = (navController.PageControls[0] as BiosPassswordManager);
            bpm.PreSavePolicyWarning(out message);
            if (!string.IsNullOrEmpty(message))
            {
                DialogResult result = System.Windows.Forms.MessageBox.Show(message, PluginTitle,
                        MessageBoxButtons.OKCancel, 
                        MessageBoxIcon.Warning);
                if (result == DialogResult.Cancel)
                {
                    message = "";
                    return false;
                }
            }
            return true;
        }

        #endregion
        #region ITabPageNavigationNotifier Members


        /// <summary>
        /// Never blocks entry to a tab.
        /// </summary>
        public bool PreInitialise(string currentTabPageName)
        {
            return true;
        }

        #endregion

        #region ITabPageNavigationNotifier Members


        /// <summary>
        /// Only the BIOS Password tab is checked, and any other tab passes with true; when the
        /// control reports an error with a non-empty message, it is shown in an error box before
        /// false is returned.
        /// </summary>
        bool ITabPageNavigationNotifier.PostValidate(string tabPageName, out string message)
        {
            bool ret = true;
            message = "";
            if (tabPageName == NodeName.BIOSPassword)
            {
                BiosPassswordManager BIOS_Govern_Manager = (navController.PageControls[0] as BiosPassswordManager);
                ret = BIOS_Govern_Manager.PreSavePolicyErrorCheck(out message);
                if (!ret)
                {
                    if (!string.IsNullOrEmpty(message))
                        System.Windows.Forms.MessageBox.Show(message,PluginTitle, 
                                    System.Windows.Forms.MessageBoxButtons.OK, 
                                    System.Windows.Forms.MessageBoxIcon.Error);
                }
                
            }
            message = null;
            
            return ret;
        }

        #endregion

        #region ITabPageNavigationNotifier Members


        /// <summary>
        /// There is only one tab, so every setting ID maps to the same title.
        /// </summary>
        public string GetTabPageTitleFromSettingID(string settingID)
        {
            return NodeName.BIOSPassword;
        }

        #endregion

        public override System.Drawing.Image PluginImage
        {
            get
            {
                return BiosPasswordPluginNamespace.Properties.Resources.bios_pwd_manager;
            }
        }


        public override string PluginTitle
        {
            get { return "BIOS Password Manager"; }
        }

        /// <summary>
        /// Builds the summary rows straight from the control's check boxes and password boxes after
        /// refreshing the dictionary; IsChecked.Value throws if a check box is in the indeterminate
        /// null state.
        /// </summary>
        public override List<PluginSummaryData> SummaryPageData
        {
            get
            {
                PopulatePluginDictionaryFromUI();
                BiosPassswordManager bpm = (navController.PageControls[0] as BiosPassswordManager);


                List<PluginSummaryData> dataList = new List<PluginSummaryData>();

                string buttonName = string.Empty;

                // An unchecked password option means only the current password is given; otherwise
                // the first checked box among set, remove and change picks the action, and if none
                // is checked the action stays empty.
                if (!bpm.passwordOptionCB.IsChecked.Value)
                {
                    buttonName = "Enter Current BIOS Password";
                }
                else
                {
                    if (bpm.setPassCB.IsChecked.Value)
                    {
                        buttonName = "Set BIOS Password";
                    }
                    else if (bpm.remPassCB.IsChecked.Value)
                    {
                        buttonName = "Remove BIOS Password";
                    }
                    else if (bpm.changePassCB.IsChecked.Value)
                    {
                        buttonName = "Change BIOS Password";
                    }
                }

                // The action row is always added with ID "4"; the rows after it are chosen by
                // mode, for example change with current "x" and an empty new box gives rows 7
                // "Set" and 8 "Not Set".
                dataList.Add(new PluginSummaryData()
                {
                    SettingID = "4",
                    SettingGroupName = "BIOS Password",
                    SettingName = "BIOS Password Manager Action",
                    SettingValue = buttonName
                });

                if (!bpm.passwordOptionCB.IsChecked.Value)
                {
                    string passStatus;

                    // Only the length is tested, so the summary reports "Set" or "Not Set" and
                    // never shows the password text.
                    if (bpm.curPassBox.Password.Length == 0)
                    {
                        passStatus = "Not Set";
                    }
                    else
                    {
                        passStatus = "Set";
                    }

                    dataList.Add(new PluginSummaryData()
                    {
                        SettingID = "5",
                        SettingGroupName = "BIOS Password",
                        SettingName = "Current BIOS Password",
                        SettingValue = passStatus
                    });
                }
                else
                {
                    string passStatus;

                    // Each mode has its own ID for its password row (5 for set, 6 for remove, 7
                    // and 8 for change), so the rows stay distinct across modes.
                    if (bpm.setPassCB.IsChecked.Value)
                    {
                        if (bpm.newPassBox.Password.Length > 0)
                        {
                            passStatus = "Set";
                        }
                        else
                        {
                            passStatus = "Not Set";
                        }

                        dataList.Add(new PluginSummaryData()
                        {
                            SettingID = "5",
                            SettingGroupName = "BIOS Password",
                            SettingName = "New Password",
                            SettingValue = passStatus
                        });
                    }
                    else if (bpm.remPassCB.IsChecked.Value)
                    {
                        if (bpm.curPassBox.Password.Length > 0)
                        {
                            passStatus = "Set";
                        }
                        else
                        {
                            passStatus = "Not Set";
                        }

                        dataList.Add(new PluginSummaryData()
                        {
                            SettingID = "6",
                            SettingGroupName = "BIOS Password",
                            SettingName = "Current Password",
                            SettingValue = passStatus
                        });
                    }
                    else if (bpm.changePassCB.IsChecked.Value)
                    {
                        if (bpm.curPassBox.Password.Length > 0)
                        {
                            passStatus = "Set";
                        }
                        else
                        {
                            passStatus = "Not Set";
                        }

                        dataList.Add(new PluginSummaryData()
                        {
                            SettingID = "7",
                            SettingGroupName = "BIOS Password",
                            SettingName = "Current Password",
                            SettingValue = passStatus
                        });

                        if (bpm.newPassBox.Password.Length > 0)
                        {
                            passStatus = "Set";
                        }
                        else
                        {
                            passStatus = "Not Set";
                        }

                        dataList.Add(new PluginSummaryData()
                        {
                            SettingID = "8",
                            SettingGroupName = "BIOS Password",
                            SettingName = "New Password",
                            SettingValue = passStatus
                        });

                    }
                }

                return dataList;
            }
        }

        #region constants
        /// <summary>
        /// The constant matches the node Title set in the constructor, so PostValidate and
        /// GetTabPageTitleFromSettingID refer to the same tab name.
        /// </summary>
        private static class NodeName
        {
            public const string BIOSPassword = "BIOS Password";
        }
        #endregion
   }
}
