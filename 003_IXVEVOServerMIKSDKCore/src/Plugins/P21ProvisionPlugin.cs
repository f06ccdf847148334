/*
 * Turns a dictionary of plugin properties into configuration item compliance entries for a P21
 * provision policy, each with an expected discovery output and a remediation script. Most
 * attributes become entries that echo their own value. The P21CommandType attribute instead runs
 * one of three handlers, which build a signed exec XML request; that request and a get XML query
 * for "Provisioned" go to the PS generator as remediation content. The handlers share
 * GenerateP21DataBlob, which packs a command counter and a public key modulus into a
 * CommandType12h structure that P21Utils signs over the SCCM connection. The finished entries are
 * passed to AddDataToCIPropertiesDictionary.
 */
using System;
using System.Collections.Generic;
using IXVEVO.Server.MIK.Common;

namespace IXVEVO.Server.MIK.SDKCore.Plugins
{
    /// <summary>
    /// This class serves the objective of the P21 provision plugin.
    /// In the instantiation, loads the WMI provider which is the 
    /// end point of this Plugin.
    /// </summary>
    class P21ProvisionPlugin : MIKPlugin
    {
        #region CONSTRUCTORS

        /// <summary>
        /// [Default Constructor] Initializes a new instance of P21 Provision class
        /// </summary>
        public P21ProvisionPlugin()
        {
            // Only the provider is registered on this path; the feature type, plugin name,
            // description, template names and password attribute name set by the overloaded
            // constructor are not assigned here.
            FillProviderInfo();
        } // end of constructor P21 Provision


        /// <summary>
        /// [Overloaded Constructor] Initializes a new instance of P21 Provision class
        /// </summary>
        /// <param name="mikSCCM"></param>
        /// <param name="sBaselineName"></param>
        public P21ProvisionPlugin(MIKSCCM mikSCCM, string sBaselineName = "") : base(mikSCCM, sBaselineName)
        {
            // featureType must be set before SetPluginName because it is passed in, and it is
            // later read again to name the FeatureType entry and to generate remediation content.
            featureType = FeatureType.P21_PROVISION_POLICY;
            SetPluginName(featureType, sBaselineName);

            sPluginDescription = "MIK P21 Provision Policy";
            sProgressMessageSubString = "P21 Provision Policy";
            // Both names are built from MIKPlugin's namespace, giving "<that
            // namespace>.Scripts.Templates.P21Provision-Discovery.ps1", so moving MIKPlugin to
            // another namespace changes which embedded resources are looked up.
            sTemplateResourceNameDiscoveryScript = string.Format("{0}.Scripts.Templates.P21Provision-Discovery.ps1", typeof(MIKPlugin).Namespace);
            sTemplateResourceNameRemediationScript = string.Format("{0}.Scripts.Templates.P21Provision-Remediation.ps1", typeof(MIKPlugin).Namespace);

            FillProviderInfo();

            // InitializeCISettingsDictionary reads the password under this key and fails when the
            // key is absent.
            sPasswordAttributeName = "withPasswordPlainText";

            // These keys match the ones InitializeCISettingsDictionary adds or produces:
            // FeatureType, PolicyGUID and PolicyVersion in the properties dictionary, and
            // P21MethodInvoker in the CI entries.
            addOnPluginPropertiesStoreList.Add("FeatureType", 1);
            addOnPluginPropertiesStoreList.Add("PolicyGUID", 1);
            addOnPluginPropertiesStoreList.Add("PolicyVersion", 1);
            addOnPluginPropertiesStoreList.Add("P21MethodInvoker", 1);
        } // end of constructor P21 Provision

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// This method is used to initialize class specific WMI Provider information
        /// </summary>
        public override void FillProviderInfo()
        {
            // Both constructors call this method, so a failure here is logged rather than thrown
            // out of construction.
            try
            {
                // Dictionary.Add throws ArgumentException when the key already exists, for example
                // if this method runs twice on one instance; the catch logs it and keeps the
                // earlier entry.
                providerInfoDictionary.Add("SW_HPHEPCore", new ProviderInfo(@"root\IXVEVO\InstrumentedServices\v1", "SW_HPHEPCore", "exec"));
            }
            catch (Exception exception)
            {
                log.Error("Exception occurred", exception);
            }
        } // end of method FillProviderInfo
          

        #endregion PUBLIC METHODS

        #region OVERRIDDEN PUBLIC METHODS

        /// <summary>
        /// This method will form the Configuration Item Settings Dictionary
        /// using the CI Storage from the Plugin Properties Dictionary
        /// </summary>
        /// <param name="pluginPropertiesDictionary"></param>
        /// <returns></returns>
        public override ReturnType InitializeCISettingsDictionary(Dictionary<string, object> pluginPropertiesDictionary, string policyGUID = "", string policyVersion = "")
        {
            // The generator is created lazily on the first call and reused afterwards;
            // InitializePSGenerator reports failure with a result greater than zero.
            if (psGenerator == null)
            {
                psGenerator = new PSGenerator(this);
                int initializePSGenerator = psGenerator.InitializePSGenerator();
                if (initializePSGenerator > 0)
                {
                    log.Error("Unable to Initialize PS Generator");
                    return ReturnType.FAILURE;
                }
            }

            // A FeatureType supplied by the caller is kept; otherwise the plugin's own name is
            // added. Either way it later becomes an echo entry in the loop.
            if (!pluginPropertiesDictionary.ContainsKey("FeatureType"))
            {
                pluginPropertiesDictionary.Add("FeatureType", GetPluginName(featureType));
            }

            // When this is true, every attribute that is not ignored takes the echo branch,
            // including P21CommandType, so no provisioning handler runs and no signed request is
            // built.
            bool unmanage = IsPluginUnmanaged(pluginPropertiesDictionary);

            // Precedence is the caller's GUID, then one stored under PolicyGUID, then a freshly
            // generated one.
            if (policyGUID == "")
            {
                policyGUID = pluginPropertiesDictionary.ContainsKey("PolicyGUID") ? (string)pluginPropertiesDictionary["PolicyGUID"] : Guid.NewGuid().ToString();
            }

            // An empty version starts at "1"; a given version is incremented, so "3" becomes "4".
            // int.Parse throws FormatException on non-numeric text, and nothing here catches it.
            if (policyVersion == "")
            {
                policyVersion = "1";
            }
            else
            {
                int iPolicyVersion = int.Parse(policyVersion);
                iPolicyVersion++;
                policyVersion = iPolicyVersion.ToString();
            }

            // PolicyGUID is only added when absent, so a stored GUID stays in the dictionary even
            // when the caller passed a different one, which is the one the scripts use.
            if (!pluginPropertiesDictionary.ContainsKey("PolicyGUID"))
            {
                pluginPropertiesDictionary.Add("PolicyGUID", policyGUID);                
            }

            // Unlike PolicyGUID, PolicyVersion is always overwritten with the computed version.
            if (!pluginPropertiesDictionary.ContainsKey("PolicyVersion"))
            {
                pluginPropertiesDictionary.Add("PolicyVersion", policyVersion);
            }
            else
            {
                pluginPropertiesDictionary["PolicyVersion"] = policyVersion;
            }

            // The key must be present even if its value is an empty string; when it is missing,
            // the call fails before any entry is built.
            string password = "";
            if (pluginPropertiesDictionary.ContainsKey(sPasswordAttributeName))
            {
                password = (dynamic)pluginPropertiesDictionary[sPasswordAttributeName];
            }
            else
            {
                log.Error("BIOS Password missing from plugin dictionary");
                return ReturnType.FAILURE;
            }

            Dictionary<string, PluginComplianceData> ciDictionary = new Dictionary<string, PluginComplianceData>();
            foreach (KeyValuePair<string, object> kvp in pluginPropertiesDictionary)
            {
                string attribute = kvp.Key;
                dynamic value = kvp.Value;
                // Non-command entries keep "False" here; the command cases replace it with the
                // formatted exec XML handed to the PS generator.
                string readOnly = false.ToString();

                // Ignored attributes produce no CI entry at all.
                if (pluginPropertiesIgnoreList.ContainsKey(attribute))
                {
                    continue;
                }

                ProviderInfo providerInfo = null;
                // Takes whichever provider the dictionary enumerates first and stops; an empty
                // dictionary fails the whole call on the first attribute that is not ignored.
                foreach (KeyValuePair<string, ProviderInfo> kvp1 in providerInfoDictionary)
                {
                    providerInfo = kvp1.Value;
                    break;
                }

                if (providerInfo == null)
                {
                    log.Error("Unable to retrieve the provider information");
                    return ReturnType.FAILURE;
                }

                string discoveryScript = "";
                string discoveryScriptExpectedOutput = "";

                // Echo entry: the expected output is Write-Host "<value>", and the remediation
                // script writes 0 and exits with code 0.
                if (attribute.Equals("FeatureType") || attribute.Equals("Unmanage") || unmanage)
                {
                    discoveryScriptExpectedOutput = string.Format("Write-Host \"{0}\"", value);
                    string remediationNoncomplianceScript = "Write-Output \"0\"\r\n[System.Environment]::Exit(0)";

                    ciDictionary.Add(attribute, new PluginComplianceData(attribute, value, discoveryScriptExpectedOutput, remediationNoncomplianceScript));
                    continue;
                }
                else if (attribute.Equals("P21CommandType"))
                {
                    // The command type itself is recorded as an echo entry before the command
                    // runs, so both P21CommandType and P21MethodInvoker end up in ciDictionary.
                    discoveryScriptExpectedOutput = string.Format("Write-Host \"{0}\"", value);
                    string remediationNoncomplianceScript = "Write-Output \"0\"\r\n[System.Environment]::Exit(0)";
                    ciDictionary.Add(attribute, new PluginComplianceData(attribute, value, discoveryScriptExpectedOutput, remediationNoncomplianceScript));

                    Type valueType = value.GetType();
                    // The type is matched by its name only; a value of any other type, such as a
                    // string holding a command name, logs "Invalid command" and fails the whole
                    // call.
                    if (valueType.Name.Equals("P21Commands"))
                    {
                        // Start with out parameter xml string
                        MIKSiamXml mikSiamXmlOut = null;

                        // Each case runs its handler, renames the entry to P21MethodInvoker with a
                        // readable label as its value, and passes the exec XML (readOnly) and the
                        // "Provisioned" get XML (discoveryScript) to GeneratePSRemediationContent.
                        // The expected output is the fixed text "Non-Compliant" rather than the
                        // value.
                        switch ((P21Commands)value)
                        {
                            case P21Commands.INITIAL_PROVISION:
                                MIKSiamXml mikSiamXmlExec;
                                MIKResult mikResultInitial = HandleInitialP21Provision(password, out mikSiamXmlExec);
                                if (mikResultInitial != MIKResult.SUCCESS)
                                {
                                    return ReturnType.FAILURE;
                                }
                                attribute = "P21MethodInvoker";
                                value = "Initial Provision";
                                readOnly = FormatXMLString(mikSiamXmlExec.GetXMLString());                                                                
                                    
                                mikSiamXmlOut = new MIKSiamXml();
                                string p21ProvisionedMeta = "Provisioned";
                                mikSiamXmlOut.CreateSiamGetXml(p21ProvisionedMeta);
                                discoveryScript = FormatXMLString(mikSiamXmlOut.GetXMLString());
                                discoveryScriptExpectedOutput = string.Format("Write-Host \"Non-Compliant\"");
                                remediationNoncomplianceScript = psGenerator.GeneratePSRemediationContent(featureType, sPluginName, providerInfo, discoveryScript, readOnly, attribute, value, unmanage.ToString(), policyGUID, policyVersion);
                                
                                ciDictionary.Add(attribute, new PluginComplianceData(attribute, value, discoveryScriptExpectedOutput, remediationNoncomplianceScript));

                                break;

                            case P21Commands.UPDATE_PROVISION:
                                MIKSiamXml mikSiamXmlExec2;
                                MIKResult mikResultUpdate = HandleUpdateP21Provision(password, out mikSiamXmlExec2);
                                if (mikResultUpdate != MIKResult.SUCCESS)
                                {
                                    return ReturnType.FAILURE;
                                }
                                attribute = "P21MethodInvoker";
                                value = "Update Provision";
                                readOnly = FormatXMLString(mikSiamXmlExec2.GetXMLString());
                                    
                                mikSiamXmlOut = new MIKSiamXml();
                                string p21ProvisionedMeta2 = "Provisioned";
                                mikSiamXmlOut.CreateSiamGetXml(p21ProvisionedMeta2);
                                discoveryScript = FormatXMLString(mikSiamXmlOut.GetXMLString());
                                discoveryScriptExpectedOutput = string.Format("Write-Host \"Non-Compliant\"");
                                remediationNoncomplianceScript = psGenerator.GeneratePSRemediationContent(featureType, sPluginName, providerInfo, discoveryScript, readOnly, attribute, value, unmanage.ToString(), policyGUID, policyVersion);

                                ciDictionary.Add(attribute, new PluginComplianceData(attribute, value, discoveryScriptExpectedOutput, remediationNoncomplianceScript));

                                break;

                            // Here a MIKCertificateFetchException raised while signing reaches the
                            // caller as an exception, while other non-SUCCESS results become
                            // ReturnType.FAILURE.
                            case P21Commands.DE_PROVISION:
                                MIKSiamXml mikSiamXmlExec3;
                                try
                                {
                                    MIKResult mikResultDeprovision = HandleP21Deprovision(password, out mikSiamXmlExec3);
                                    if (mikResultDeprovision != MIKResult.SUCCESS)
                                    {
                                        return ReturnType.FAILURE;
                                    }
                                }
                                catch (MIKCertificateFetchException ex)
                                {
                                    throw ex;
                                }
                                attribute = "P21MethodInvoker";
                                value = "De-Provision";
                                readOnly = FormatXMLString(mikSiamXmlExec3.GetXMLString());
                                    
                                mikSiamXmlOut = new MIKSiamXml();
                                string p21ProvisionedMeta3 = "Provisioned";
                                mikSiamXmlOut.CreateSiamGetXml(p21ProvisionedMeta3);
                                discoveryScript = FormatXMLString(mikSiamXmlOut.GetXMLString());
                                discoveryScriptExpectedOutput = string.Format("Write-Host \"Non-Compliant\"");
                                remediationNoncomplianceScript = psGenerator.GeneratePSRemediationContent(featureType, sPluginName, providerInfo, discoveryScript, readOnly, attribute, value, unmanage.ToString(), policyGUID, policyVersion);

                                ciDictionary.Add(attribute, new PluginComplianceData(attribute, value, discoveryScriptExpectedOutput, remediationNoncomplianceScript));

                                break;

                            // Enum values without a case move on to the next attribute, leaving
                            // only the P21CommandType echo entry.
                            default:
                                continue;
                        }
                    }
                    else
                    {
                        log.Error("Invalid command");
                        return ReturnType.FAILURE;
                    }
                    continue;
                }                

                // An empty string becomes "NULL", so the expected output reads Write-Host "NULL".
                // For values that are not strings, Equals("") is false and the value is kept.
                if (value.Equals(""))
                {
                    value = "NULL";
                }

                discoveryScriptExpectedOutput = string.Format("Write-Host \"{0}\"", value);
                string remediationNoncomplianceScript2 = "Write-Output \"0\"\r\n[System.Environment]::Exit(0)";
                ciDictionary.Add(attribute, new PluginComplianceData(attribute, value, discoveryScriptExpectedOutput, remediationNoncomplianceScript2));
            }

            // Every earlier failure returns before this point, so a partly built ciDictionary is
            // discarded and never stored.
            return AddDataToCIPropertiesDictionary(ciDictionary);
        } // end of method InitializeCISettingsDictionary

        #endregion OVERRIDDEN PUBLIC METHODS

        #region PRIVATE METHODS

        /// <summary>
        /// mikSiamXmlExec stays null on every early return; the caller reads it only after SUCCESS.
        /// </summary>
        private MIKResult HandleInitialP21Provision(string plainTextPassword, out MIKSiamXml mikSiamXmlExec)
        {
            mikSiamXmlExec = null;
            if (m_MIKSCCM == null)
            {
                log.Error("SCCM Connection object is not present");
                return MIKResult.FAILED_TO_CONNECT_WITH_SCCM_SERVER;
            }

            mikSiamXmlExec = new MIKSiamXml();
            P21Utils p21UtilsObj = new P21Utils(m_MIKSCCM);

            byte[] p21Certificate;
            MIKResult mikResult;

            // set_blackjack_initial_provision
            mikResult = p21UtilsObj.RetrieveP21Certificate(P21Data.sP21CertificateKEKey, out p21Certificate);

            if (mikResult != MIKResult.SUCCESS)
            {
                return mikResult;
            }

            // The retrieved bytes are parsed as an X509 certificate and re-exported in DER form
            // for the kek parameter; bytes that do not parse throw CryptographicException, which
            // is not caught here.
            System.Security.Cryptography.X509Certificates.X509Certificate keCertificate = new System.Security.Cryptography.X509Certificates.X509Certificate(p21Certificate);
            byte[] keCertStringBytes = keCertificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert);
            string b64KEKey = Convert.ToBase64String(keCertStringBytes);

            byte[] DataBlob;
            // Passing false makes the blob carry the modulus read from the certificate under
            // sP21CertificateSKKey.
            mikResult = GenerateP21DataBlob(false, out DataBlob);
            if (mikResult != MIKResult.SUCCESS)
            {
                return mikResult;
            }

            // The data parameter carries the unsigned blob, and the sign parameter carries the
            // signature over those same bytes.
            string b64Data = Convert.ToBase64String(DataBlob);

            byte[] signDataBlob;

            // A signing failure is returned as a non-SUCCESS result on this path.
            mikResult = p21UtilsObj.SignP21Data(P21Data.sP21CertificateKEKey, DataBlob, out signDataBlob);
            if (mikResult != MIKResult.SUCCESS)
            {
                return mikResult;
            }
            string b64DataBlob = Convert.ToBase64String(signDataBlob);

            // Parameters are added in the order kek, data, sign, password; on this path the
            // password is always added, even when it is an empty string.
            string methodStart = "set-blackjack-initial-provision";
            mikSiamXmlExec.CreateSiamExecXml(methodStart);
            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("kek", b64KEKey);
            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("data", b64Data);
            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("sign", b64DataBlob);
            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("password", plainTextPassword);

            return MIKResult.SUCCESS;
        }

        /// <summary>
        /// Same flow as the initial provision, except that no certificate is retrieved and no kek
        /// parameter is sent.
        /// </summary>
        private MIKResult HandleUpdateP21Provision(string plainTextPassword, out MIKSiamXml mikSiamXmlExec)
        {
            mikSiamXmlExec = null;
            if (m_MIKSCCM == null)
            {
                log.Error("SCCM Connection object is not present");
                return MIKResult.FAILED_TO_CONNECT_WITH_SCCM_SERVER;
            }

            mikSiamXmlExec = new MIKSiamXml();
            P21Utils p21UtilsObj = new P21Utils(m_MIKSCCM);

            byte[] DataBlob;
            MIKResult mikResult;

            // set_blackjack_update_provision            
            mikResult = GenerateP21DataBlob(false, out DataBlob);
            if (mikResult != MIKResult.SUCCESS)
            {
                return mikResult;
            }

            string b64Data = Convert.ToBase64String(DataBlob);

            byte[] signDataBlob;

            // As in the initial provision, the signing result is checked before signDataBlob
            // is encoded.
            mikResult = p21UtilsObj.SignP21Data(P21Data.sP21CertificateKEKey, DataBlob, out signDataBlob);
            if (mikResult != MIKResult.SUCCESS)
            {
                return mikResult;
            }
            string b64DataBlob = Convert.ToBase64String(signDataBlob);

            string methodStart = "set-blackjack-update-provision";
            mikSiamXmlExec.CreateSiamExecXml(methodStart);                       
            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("data", b64Data);
            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("sign", b64DataBlob);
            // An empty password is left out of the request instead of being sent as an empty
            // parameter.
            if (!plainTextPassword.Equals(""))
            {
                mikSiamXmlExec.CreateSiamExecXmlMethodParameter("password", plainTextPassword);
            }
            return MIKResult.SUCCESS;
        }

        /// <summary>
        /// Passing true to GenerateP21DataBlob skips reading the stored modulus; the request
        /// otherwise has the same shape as the update request.
        /// </summary>
        private MIKResult HandleP21Deprovision(string plainTextPassword, out MIKSiamXml mikSiamXmlExec)
        {
            mikSiamXmlExec = null;
            if (m_MIKSCCM == null)
            {
                log.Error("SCCM Connection object is not present");
                return MIKResult.FAILED_TO_CONNECT_WITH_SCCM_SERVER;
            }

            mikSiamXmlExec = new MIKSiamXml();
            P21Utils p21UtilsObj = new P21Utils(m_MIKSCCM);

            byte[] DataBlob;
            MIKResult mikResult;
            // set_blackjack_deprovision            
            mikResult = GenerateP21DataBlob(true, out DataBlob);
            if (mikResult != MIKResult.SUCCESS)
            {
                return mikResult;
            }

            string b64Data = Convert.ToBase64String(DataBlob);

            byte[] signDataBlob;            
            try
            {
                // The de-provision path checks the signing result and passes a
                // MIKCertificateFetchException up to the caller.
                mikResult = p21UtilsObj.SignP21Data(P21Data.sP21CertificateKEKey, DataBlob, out signDataBlob);
                if (mikResult != MIKResult.SUCCESS)
                {
                    return mikResult;
                }
            }
            catch (MIKCertificateFetchException ex)
            {
                throw ex;
            }

            string b64DataBlob = Convert.ToBase64String(signDataBlob);

            string methodStart = "set-blackjack-deprovision";
            mikSiamXmlExec.CreateSiamExecXml(methodStart);            
            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("data", b64Data);
            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("sign", b64DataBlob);
            if (!plainTextPassword.Equals(""))
            {
                mikSiamXmlExec.CreateSiamExecXmlMethodParameter("password", plainTextPassword);
            }

            return MIKResult.SUCCESS;
        }

        /// <summary>
        /// Builds the unsigned CommandType12h payload shared by all three handlers. Each call asks
        /// P21Utils for a command counter value, so every handler call goes through
        /// UpdateP21CommandCounter once.
        /// </summary>
        private MIKResult GenerateP21DataBlob(bool resetSignKey, out byte[] dataBlob)
        {
            dataBlob = null;

            P21Utils p21UtilsObj = new P21Utils(m_MIKSCCM);
            CommandType12h commandType12h = new CommandType12h();

            string p21CommandCounter;
            MIKResult mikResult = p21UtilsObj.UpdateP21CommandCounter(out p21CommandCounter);
            if (mikResult != MIKResult.SUCCESS)
            {
                return mikResult;
            }

            // The counter text is parsed as a 32-bit integer and converted to 4 bytes in the
            // machine's byte order; on a little-endian machine "5" becomes 05 00 00 00.
            // Non-numeric text throws FormatException.
            byte[] p21Counter = BitConverter.GetBytes(Convert.ToInt32(p21CommandCounter));
            byte[] p21SignPublicKeyModulus;
            if (resetSignKey == false)
            {
                mikResult = p21UtilsObj.GetPublicKeyModulus(P21Data.sP21CertificateSKKey, out p21SignPublicKeyModulus);
                if (mikResult != MIKResult.SUCCESS)
                {
                    return mikResult;
                }
            }
            else
            {
                // Instead of reading a modulus, a new 256-byte array is used.
                p21SignPublicKeyModulus = new byte[256];
            }

            commandType12h.p21Counter = p21Counter;
            commandType12h.p21SignPublicKeyModulus = p21SignPublicKeyModulus;
            // Both fields must be assigned before serializing, because StructureToByteArray
            // converts the whole structure into the returned blob.
            dataBlob = P21Data.StructureToByteArray(commandType12h);
            return MIKResult.SUCCESS;
        }

        #endregion
    }
}
