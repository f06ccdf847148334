/*
 * Builds the configuration item settings for a platform recovery policy.
 * InitializeCISettingsDictionary walks the plugin properties and turns each one into a
 * PluginComplianceData entry that carries a discovery and a remediation PowerShell script. Most
 * attributes get scripts that only print their value and exit compliant. PlatformRecovery and
 * ScheduleImageDownload get generated remediation scripts. For PlatformRecovery, a chain of Handle
 * methods each builds a binary command packet with a Generate method, signs it through P21Utils,
 * and calls CreateSiamExecXml on one shared MIKSiamXml object with base64 "data" and "sign"
 * parameters. The call order differs between enabling and disabling, and each packet generator
 * asks P21Utils for an updated command counter.
 */
using IXVEVO.Server.MIK.Logger;
using System.Collections.Generic;
using IXVEVO.Server.MIK.SDK;
using IXVEVO.Server.MIK.Common;
using System;
using System.Management;
using System.Text;
using System.IO;
using System.Security.Cryptography;


namespace IXVEVO.Server.MIK.SDKCore.Plugins
{
    /// <summary>
    /// Platform Recovery Feature
    /// </summary>
    internal class PlatformRecoveryPlugin : MIKPlugin
    {
        #region Constructors
        /// <summary>
        /// Only the provider table is filled here. The feature type, plugin name, script template
        /// names and password attribute name are set only by the other constructor.
        /// </summary>
        public PlatformRecoveryPlugin() : base()
        {
            FillProviderInfo();
        }

        public PlatformRecoveryPlugin(MIKSCCM mikSCCM, String sBaselineName = "") : base(mikSCCM, sBaselineName)
        {
            //setting the featuretype before 
            this.featureType = FeatureType.PLATFORM_RECOVERY_POLICY;
            SetPluginName(featureType, sBaselineName);
            
            this.sPluginDescription = "MIK Platform Recovery Policy";
            this.sProgressMessageSubString = "Platform Recovery Policy";
            // Both template names are formed under the namespace of MIKPlugin rather than this
            // class's namespace. InitializeCISettingsDictionary can later replace the remediation
            // template name when it processes a ScheduleImageDownload attribute.
            this.sTemplateResourceNameDiscoveryScript = String.Format("{0}.Scripts.Templates.PlatformRecovery-Discovery.ps1", typeof(MIKPlugin).Namespace);
            this.sTemplateResourceNameRemediationScript = String.Format("{0}.Scripts.Templates.PlatformRecovery-Remediation.ps1", typeof(MIKPlugin).Namespace);
            FillProviderInfo();
            // InitializeCISettingsDictionary expects the BIOS password under this key in the
            // properties dictionary. A dictionary without it is rejected before any CI entry is
            // built.
            this.sPasswordAttributeName = "withPasswordPlainText";
            
            //These are the PluginPropertiesStore attribute information to mark these bytes to be skipped while encrypting, saved to db, add to poh and again back being decrypted from db to create CI Xmls as they are binary data which cannot be deserialized
            this.addOnPluginPropertiesStoreList.Add("FeatureType", 1);
            this.addOnPluginPropertiesStoreList.Add("PolicyGUID", 1);
            this.addOnPluginPropertiesStoreList.Add("PolicyVersion", 1);
            // PlatformRecoveryMethodInvoker is not supplied by the caller.
            // InitializeCISettingsDictionary creates it as the name of the extra CI entry it
            // produces for the PlatformRecovery attribute.
            this.addOnPluginPropertiesStoreList.Add("PlatformRecoveryMethodInvoker", 1);

        }
        #endregion

        #region Overridden Methods
        /// <summary>
        /// Registers the single WMI provider (namespace, class and method name) that
        /// InitializeCISettingsDictionary picks for its scripts. Dictionary.Add throws on a
        /// duplicate key, so a second call on the same instance lands in the catch. The catch only
        /// logs the error and keeps the existing entry.
        /// </summary>
        public override void FillProviderInfo()
        {
            try
            {
                providerInfoDictionary.Add("SW_HPHEPCPR", new ProviderInfo(@"root\HP\InstrumentedServices\v1", "SW_HPHEPCPR", "exec"));
            }
            catch (Exception e)
            {
                log.Error("Exception occurred", e);
            }

        }

        /// <summary>
        /// Returns INVALID_ARGUMENT when PSGenerator initialization fails, when the password key is
        /// missing, when no provider is registered, or when any packet handler fails. Otherwise it
        /// returns whatever AddDataToCIPropertiesDictionary returns for the collected entries. The
        /// caller's dictionary is modified in place: FeatureType, PolicyGUID and PolicyVersion are
        /// written into it.
        /// </summary>
        public override ReturnType InitializeCISettingsDictionary(Dictionary<String, dynamic> pluginPropertiesDictionary, String policyGUID = "", String policyVersion = "")
        {
            // The PSGenerator is created lazily and kept on the instance. A result above zero from
            // InitializePSGenerator counts as failure.
            if (psGenerator == null)
            {
                this.psGenerator = new PSGenerator(this);

                int result = this.psGenerator.InitializePSGenerator();
                if (result > 0)
                {
                    log.Error("Unable to Initialize PS Generator");
                    return ReturnType.INVALID_ARGUMENT;
                }
            }

            // FeatureType is added only when absent, so a caller-supplied value wins. Because it
            // is added before the loop, it is then visited like any other attribute and takes the
            // echo-only branch.
            if (pluginPropertiesDictionary.ContainsKey("FeatureType") == false)
            {
                pluginPropertiesDictionary.Add("FeatureType", PlatformRecoveryPlugin.GetPluginName(featureType));
            }

            // When this is true, every attribute takes the echo-only branch below.
            // PlatformRecovery then produces no packets.
            Boolean isUnmanagedPlugin = IsPluginUnmanaged(pluginPropertiesDictionary);

            if (policyGUID == "")
            {
                // The GUID comes from the argument first, then from the dictionary, then from a
                // new GUID. A dictionary value must be a string, or the cast throws.
                policyGUID = pluginPropertiesDictionary.ContainsKey("PolicyGUID") ? (String)pluginPropertiesDictionary["PolicyGUID"] : System.Guid.NewGuid().ToString();
            }

            // An empty version starts at "1". Any other value is parsed and incremented, for
            // example "3" becomes "4". A non-numeric value makes int.Parse throw, and nothing in
            // this method catches it.
            if (policyVersion == "")
            {
                policyVersion = "1";
            }
            else
            {
                int versionInt = int.Parse(policyVersion);
                versionInt++;
                policyVersion = versionInt.ToString();
            }


            if (pluginPropertiesDictionary.ContainsKey("PolicyGUID") == false)
            {
                pluginPropertiesDictionary.Add("PolicyGUID", policyGUID);
            }

            // The stored version is always replaced with the computed one, so after this call the
            // dictionary holds the incremented version.
            if (pluginPropertiesDictionary.ContainsKey("PolicyVersion") == false)
            {
                pluginPropertiesDictionary.Add("PolicyVersion", policyVersion);
            }
            else
            {
                pluginPropertiesDictionary["PolicyVersion"] = policyVersion;
            }

            String tempPasswordValue = "";
            // This check runs before the loop, so a missing password returns before any CI entry
            // or packet is created.
            if (pluginPropertiesDictionary.ContainsKey(this.sPasswordAttributeName))
            {
                tempPasswordValue = pluginPropertiesDictionary[this.sPasswordAttributeName];
            }
            else
            {
                log.Error("BIOS Password missing from plugin dictionary");
                return ReturnType.INVALID_ARGUMENT;
            }

            // In order to be more modular and add new services easily without creating new plugins for services, we will create the CIDictionary within the plugin
            Dictionary<String, PluginComplianceData> CIDictionary = new Dictionary<String, PluginComplianceData>();

            // Each remaining attribute yields zero, one or two CI entries. CIDictionary.Add throws
            // if the same name is produced twice.
            foreach (KeyValuePair<String, dynamic> pluginPropertiesEntry in pluginPropertiesDictionary)
            {
                string attributeName = pluginPropertiesEntry.Key;
                dynamic attributeValue = pluginPropertiesEntry.Value;
                // The time-frequency flag reaches the generators as the string "False", not as a
                // bool.
                string isTimeFrequencyMandatory = false.ToString();

                // Attributes on the ignore list get no CI entry at all.
                if (this.pluginPropertiesIgnoreList.ContainsKey(attributeName) == true)
                {
                    continue;
                }
                //Retrieving My Provider
                ProviderInfo myProvider = null;
                // The loop stops at the first entry. With only the SW_HPHEPCPR provider registered
                // by FillProviderInfo, that provider is always used. The lookup is repeated for
                // every attribute.
                foreach (KeyValuePair<String, ProviderInfo> providerEntry in providerInfoDictionary)
                {
                    myProvider = providerEntry.Value;
                    break;
                }

                // This is reached only when the provider table is empty.
                if (myProvider == null)
                {
                    log.Error("Unable to retrieve the provider information");
                    return ReturnType.INVALID_ARGUMENT;
                }

                // A get XML naming the current attribute is built for every attribute. Only the
                // generator calls in the PlatformRecovery and ScheduleImageDownload branches use
                // it.
                MIKSiamXml mikSiamXmlGet = new MIKSiamXml();

                mikSiamXmlGet.CreateSiamGetXml(attributeName);

                String siamGetXmlString = FormatXMLString(mikSiamXmlGet.GetXMLString());

                String siamExecXmlString = "";

                // The unmanaged check comes first. On an unmanaged plugin, PlatformRecovery and
                // ScheduleImageDownload therefore also get only echo scripts, and no packet is
                // built or signed.
                if ((attributeName.Equals("FeatureType") || attributeName.Equals("Unmanage")) == true || isUnmanagedPlugin == true)
                {
                    // The value is printed as a quoted PowerShell literal. For example, the value
                    // Enable gives the script Write-Host 'Enable'.
                    String discoveryCheckScript = String.Format("Write-Host {0}", ToPSSingleQuotedLiteral(attributeValue));

                    // Always return compliant so the generic siam xml get works. 
                    String remediationScript = "Write-Output \"0\"\r\n[System.Environment]::Exit(0)";

                    CIDictionary.Add(attributeName, new PluginComplianceData(attributeName, attributeValue, discoveryCheckScript, remediationScript));
                }
                else if (attributeName.Equals("PlatformRecovery"))
                {
                    // The PlatformRecovery attribute itself gets a plain echo entry. The signed
                    // packets go into a second entry, added below under the name
                    // PlatformRecoveryMethodInvoker.
                    String discoveryCheckScript = String.Format("Write-Host {0}", ToPSSingleQuotedLiteral(attributeValue));

                    // Always return compliant so the generic siam xml get works. 
                    String remediationScript = "Write-Output \"0\"\r\n[System.Environment]::Exit(0)";

                    CIDictionary.Add(attributeName, new PluginComplianceData(attributeName, attributeValue, discoveryCheckScript, remediationScript));

                    // If enabled, provision the platform recovery
                    if (attributeValue.Equals("Enable"))
                    {
                        // Generating Deprovision
                        MIKSiamXml miksiamXMLExecSchedulePR = new MIKSiamXml();
                        // On enable, the handlers run in this order. Deprovision sends a 23h
                        // packet with type 31. Agent recovery data sends a 20h packet, skipped for
                        // the HP location. Custom OS data sends a 21h packet, also skipped for HP.
                        // The schedule step sends a 26h packet or a 23h removal. Configuration
                        // sends a 24h packet with the network recovery flag. Any non-SUCCESS
                        // result makes the whole method return INVALID_ARGUMENT, and the entries
                        // gathered so far are discarded.
                        MIKResult returnCode = HandlePlatformRecoveryDeprovision(pluginPropertiesDictionary, ref miksiamXMLExecSchedulePR);
                        if (returnCode != MIKResult.SUCCESS)
                        {
                            return ReturnType.INVALID_ARGUMENT;
                        }

                        // Generating Agent Recovery Configuration Data
                        returnCode = HandleAgentRecoveryConfigurationData(pluginPropertiesDictionary, ref miksiamXMLExecSchedulePR);
                        if (returnCode != MIKResult.SUCCESS)
                        {
                            return ReturnType.INVALID_ARGUMENT;
                        }

                        // Generating Custom Recovery Configuration Data
                        returnCode = HandleCustomOSRecoveryConfigurationData(pluginPropertiesDictionary, ref miksiamXMLExecSchedulePR);
                        if (returnCode != MIKResult.SUCCESS)
                        {
                            return ReturnType.INVALID_ARGUMENT;
                        }

                        // Generating Schedule 
                        returnCode = HandleScheduledPlatformRecoveryData(pluginPropertiesDictionary, ref miksiamXMLExecSchedulePR);
                        if (returnCode != MIKResult.SUCCESS)
                        {
                            return ReturnType.INVALID_ARGUMENT;
                        }

                        // Generating Platform Recovery Config packet.
                        returnCode = this.HandlePlatformRecoveryConfiguration(pluginPropertiesDictionary, ref miksiamXMLExecSchedulePR, false);
                        if (returnCode != MIKResult.SUCCESS)
                        {
                            return ReturnType.INVALID_ARGUMENT;
                        }

                        // Generating Counter
                        P21Utils p21Utils = new P21Utils(m_MIKSCCM);
                        String CounterValue = "0";
                        p21Utils.RetrieveP21CommandCounter(out CounterValue);

                        // Name of the method witin the exec_xml
                        attributeName = "PlatformRecoveryMethodInvoker";

                        // The exec XML string reflects every CreateSiamExecXml call the handlers
                        // above made on the shared object.
                        siamExecXmlString = FormatXMLString(miksiamXMLExecSchedulePR.GetXMLString());

                        // Discovery always reports Non-Compliant, so the remediation script
                        // carrying the signed packets runs on each evaluation.
                        discoveryCheckScript = string.Format("Write-Host \"Non-Compliant\"");

                        remediationScript = this.psGenerator.GeneratePSRemediationContent(featureType, this.sPluginName, myProvider, siamGetXmlString, siamExecXmlString, attributeName, attributeValue, isTimeFrequencyMandatory, policyGUID, policyVersion, CounterValue);

                        CIDictionary.Add(attributeName, new PluginComplianceData(attributeName, attributeValue, discoveryCheckScript, remediationScript));
                    }
                    else
                    {   // If disabled, remove the schedule and deprovision the platform recovery

                        // Generating Schedule 
                        MIKSiamXml miksiamXMLExecSchedulePR = new MIKSiamXml();
                        // On disable, the order is different. The schedule step comes first and
                        // sends a 23h removal with type 16 unless SchedulePlatformRecovery is
                        // Enable. Configuration follows with isDeprovision set, leaving only the
                        // base flags. A 23h deprovision with type 31 comes last. No 20h or 21h
                        // packet is built on this path.
                        MIKResult returnCode = HandleScheduledPlatformRecoveryData(pluginPropertiesDictionary, ref miksiamXMLExecSchedulePR);
                        if (returnCode != MIKResult.SUCCESS)
                        {
                            return ReturnType.INVALID_ARGUMENT;
                        }

                        // Generating Platform Recovery Config packet.
                        returnCode = this.HandlePlatformRecoveryConfiguration(pluginPropertiesDictionary, ref miksiamXMLExecSchedulePR, true);
                        if (returnCode != MIKResult.SUCCESS)
                        {
                            return ReturnType.INVALID_ARGUMENT;
                        }

                        // Generating Deprovision
                        returnCode = HandlePlatformRecoveryDeprovision(pluginPropertiesDictionary, ref miksiamXMLExecSchedulePR);
                        if (returnCode != MIKResult.SUCCESS)
                        {
                            return ReturnType.INVALID_ARGUMENT;
                        }

                        // Generating Counter
                        P21Utils p21Utils = new P21Utils(m_MIKSCCM);
                        String CounterValue = "0";
                        p21Utils.RetrieveP21CommandCounter(out CounterValue);

                        // Name of the method witin the exec_xml
                        attributeName = "PlatformRecoveryMethodInvoker";

                        siamExecXmlString = FormatXMLString(miksiamXMLExecSchedulePR.GetXMLString());

                        // Unlike the enable path, discovery here is a generated script built from
                        // the get XML, provider and policy identity, rather than a fixed
                        // Non-Compliant.
                        discoveryCheckScript = this.psGenerator.GeneratePSDiscoveryContent(featureType, this.sPluginName, myProvider, attributeName, attributeValue, siamGetXmlString, isTimeFrequencyMandatory, policyGUID, policyVersion);

                        remediationScript = this.psGenerator.GeneratePSRemediationContent(featureType, this.sPluginName, myProvider, siamGetXmlString, siamExecXmlString, attributeName, attributeValue, isTimeFrequencyMandatory, policyGUID, policyVersion, CounterValue);

                        CIDictionary.Add(attributeName, new PluginComplianceData(attributeName, attributeValue, discoveryCheckScript, remediationScript));
                    }


                }
                else if (attributeName.Equals("ScheduleImageDownload") == true)
                {
                    // Both keys must exist and hold strings. There is no try block in this branch,
                    // so a missing key throws KeyNotFoundException out of the method.
                    String ImageDownloadTime = (String)pluginPropertiesDictionary["ImageDownloadTime"];
                    String ImageDownloadDays = (String)pluginPropertiesDictionary["ImageDownloadDays"];
                    // Each comma becomes quote-comma-quote. For example, "Mon,Wed" becomes
                    // Mon","Wed. The result travels in the argument slot otherwise used for the
                    // exec XML.
                    String ModifiedImageDownloadDays = ImageDownloadDays.Replace(",", "\",\"");

                    siamExecXmlString = ModifiedImageDownloadDays;
                    String discoveryCheckScript = string.Format("Write-Host \"Non-Compliant\"");

                    // This overwrites the instance field set by the constructor. The plugin keeps
                    // the image download template name for any later use of that field on this
                    // instance.
                    this.sTemplateResourceNameRemediationScript = String.Format("{0}.Scripts.Templates.ImageDownloadSchedule-Remediation.ps1", typeof(MIKPlugin).Namespace);
                    // Generate the script\xml contents.
                    String remediationScript = this.psGenerator.GenerateScheduleImageDownloadRemediationContent(featureType, this.sPluginName, myProvider, attributeValue, ImageDownloadTime, siamExecXmlString, this.sTemplateResourceNameRemediationScript, isTimeFrequencyMandatory, policyGUID, policyVersion);

                    CIDictionary.Add(attributeName, new PluginComplianceData(attributeName, attributeValue, discoveryCheckScript, remediationScript));
                }
                else
                {
                    try
                    {
                        // Empty values get no CI entry. A null value makes the dynamic Equals call
                        // throw; the catch logs it, the attribute is skipped, and the loop
                        // continues.
                        if (!attributeValue.Equals(""))
                        {
                            String discoveryCheckScript = String.Format("Write-Host {0}", ToPSSingleQuotedLiteral(attributeValue));

                            // Always return compliant so the generic siam xml get works. 
                            String remediationScript = "Write-Output \"0\"\r\n[System.Environment]::Exit(0)";

                            CIDictionary.Add(attributeName, new PluginComplianceData(attributeName, attributeValue, discoveryCheckScript, remediationScript));
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Exception occurred", e);
                    }
                }
                
            }
            
            // The collected entries are handed to the shared base helper, and its result becomes
            // this method's result.
            return AddDataToCIPropertiesDictionary(CIDictionary);

        }


        /// <summary>
        /// Handle Custom Recovery Environment Location Configuration Data
        /// </summary>
        private MIKResult HandleCustomRecoveryEnvironmentConfigurationData(Dictionary<String, dynamic> pluginPropertiesDictionary, ref MIKSiamXml mikSiamXmlExec)
        {
            // The P21Utils instance used for signing is built from m_MIKSCCM, so a null value
            // fails before any packet is generated.
            if (m_MIKSCCM == null)
            {
                return MIKResult.FAILED;
            }

            // Nothing is added to the exec XML when the location is absent or equals the string
            // name of PRRecoveryEnvironmentLocation.HP. This comparison is against the enum's
            // name, not the enum value used by the == checks in the other handlers.
            if (pluginPropertiesDictionary.ContainsKey("RecoveryEnvironmentLocation") == false || pluginPropertiesDictionary["RecoveryEnvironmentLocation"].Equals(PRRecoveryEnvironmentLocation.HP.ToString()))
            {
                return MIKResult.SUCCESS;
            }

            byte[] packetData;
            // Builds the same 20h packet that HandleAgentRecoveryConfigurationData builds, and
            // sends it under the same command name.
            MIKResult mikResult = Generate20hPacket(pluginPropertiesDictionary, out packetData);

            if (mikResult != MIKResult.SUCCESS)
            {
                return mikResult;
            }
            String packetString = System.Convert.ToBase64String(packetData);

            // Add Signing
            P21Utils p21Utils = new P21Utils(m_MIKSCCM);
            
            byte[] signing;
            // The signature covers the raw packet bytes, not their base64 text. Both the packet
            // and the signature are then base64 encoded for the XML.
            mikResult = p21Utils.SignP21Data(P21Data.sP21CertificateSKKey, packetData, out signing);
            if (mikResult != MIKResult.SUCCESS)
            {
                return mikResult;
            }
            String signingString = System.Convert.ToBase64String(signing);


            string command = "set-cpr-re-data";

            // This is the shape every handler gives the exec XML: a command name followed by a
            // "data" parameter and a "sign" parameter.
            mikSiamXmlExec.CreateSiamExecXml(command);

            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("data", packetString);
            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("sign", signingString);
            return MIKResult.SUCCESS;
        }

        /// <summary>
        /// Handle Custom OS Recovery Configuration Data
        /// </summary>
        private MIKResult HandleCustomOSRecoveryConfigurationData(Dictionary<String, dynamic> pluginPropertiesDictionary, ref MIKSiamXml mikSiamXmlExec)
        {
            // As in the other handlers, signing needs m_MIKSCCM, so a null value returns FAILED
            // first.
            if (m_MIKSCCM == null)
            {
                return MIKResult.FAILED;
            }

            // With == on a dynamic value, the stored value must compare equal to the enum member.
            // A string such as "IXVEVO" would compare as unequal, so the custom path would be
            // taken.
            if (pluginPropertiesDictionary.ContainsKey("RecoveryImageLocation") == false || pluginPropertiesDictionary["RecoveryImageLocation"] == PRRecoveryImageLocation.HP)
            {
                return MIKResult.SUCCESS;
            }

            byte[] packetData;
            // The 21h packet reads RecoveryImageLocation, CustomKeyForRecoveryPath, Username,
            // Password and CustomRecoveryLocation from the dictionary.
            MIKResult mikResult = Generate21hPacket(pluginPropertiesDictionary, out packetData);

            if (mikResult != MIKResult.SUCCESS)
            {
                return mikResult;
            }
            String packetString = System.Convert.ToBase64String(packetData);

            // Add Signing
            P21Utils p21Utils = new P21Utils(m_MIKSCCM);

            byte[] signing;
            mikResult = p21Utils.SignP21Data(P21Data.sP21CertificateSKKey, packetData, out signing);
            if (mikResult != MIKResult.SUCCESS)
            {
                return mikResult;
            }
            String signingString = System.Convert.ToBase64String(signing);


            // The 21h data goes out under set-cpr-os-data, separate from the set-cpr-re-data
            // command used for 20h packets.
            string command = "set-cpr-os-data";

            mikSiamXmlExec.CreateSiamExecXml(command);

            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("data", packetString);
            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("sign", signingString);
            return MIKResult.SUCCESS;
        }

        /// <summary>
        /// Handle Agent Recovery Configuration Data
        /// </summary>
        private MIKResult HandleAgentRecoveryConfigurationData(Dictionary<String, dynamic> pluginPropertiesDictionary, ref MIKSiamXml mikSiamXmlExec)
        {
            if (m_MIKSCCM == null)
            {
                return MIKResult.FAILED;
            }

            // When the agent location is absent or equals PRAgentRecoveryImageLocation.HP, this
            // returns SUCCESS without building anything. The HP branch inside Generate20hPacket is
            // therefore not reached through this handler.
            if (pluginPropertiesDictionary.ContainsKey("RecoveryAgentImageLocation") == false || pluginPropertiesDictionary["RecoveryAgentImageLocation"] == PRAgentRecoveryImageLocation.HP)
            {
                return MIKResult.SUCCESS;
            }

            byte[] packetData;
            MIKResult mikResult = Generate20hPacket(pluginPropertiesDictionary, out packetData);

            if (mikResult != MIKResult.SUCCESS)
            {
                return mikResult;
            }
            String packetString = System.Convert.ToBase64String(packetData);

            // Add Signing
            P21Utils p21Utils = new P21Utils(m_MIKSCCM);

            byte[] signing;
            // A signing failure's own MIKResult is returned, and the caller turns any non-SUCCESS
            // value into INVALID_ARGUMENT.
            mikResult = p21Utils.SignP21Data(P21Data.sP21CertificateSKKey, packetData, out signing);
            if (mikResult != MIKResult.SUCCESS)
            {
                return mikResult;
            }
            String signingString = System.Convert.ToBase64String(signing);


            // This is the same command name the custom recovery environment handler uses; both
            // send 20h packets.
            string command = "set-cpr-re-data";

            mikSiamXmlExec.CreateSiamExecXml(command);

            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("data", packetString);
            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("sign", signingString);
            return MIKResult.SUCCESS;
        }

        /// <summary>
        /// Handle Platform Recovery Configuration
        /// </summary>
        private MIKResult HandlePlatformRecoveryConfiguration(Dictionary<String, dynamic> pluginPropertiesDictionary, ref MIKSiamXml mikSiamXmlExec, bool isDeprovision = false)
        {
            if (m_MIKSCCM == null)
            {
                return MIKResult.FAILED;
            }

            // Unlike the other handlers, this one never skips. It always emits
            // set-cpr-configuration, with the packet contents depending on isDeprovision.
            string command = "set-cpr-configuration";

            byte[] packetData;
            // isDeprovision is passed straight through. When true, the 24h packet carries only the
            // base BIOS and RE flags.
            MIKResult mikResult = Generate24hPacket(pluginPropertiesDictionary, out packetData, isDeprovision);

            if (mikResult != MIKResult.SUCCESS)
            {
                return mikResult;
            }
            String packetString = System.Convert.ToBase64String(packetData);

            // Add Signing
            P21Utils p21Utils = new P21Utils(m_MIKSCCM);

            byte[] signing;
            mikResult = p21Utils.SignP21Data(P21Data.sP21CertificateSKKey, packetData, out signing);
            if (mikResult != MIKResult.SUCCESS)
            {
                return mikResult;
            }
            String signingString = System.Convert.ToBase64String(signing);

            mikSiamXmlExec.CreateSiamExecXml(command);

            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("data", packetString);
            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("sign", signingString);
            return MIKResult.SUCCESS;
        }

        /// <summary>
        /// Handle Platform Recovery Schedule
        /// </summary>
        private MIKResult HandleScheduledPlatformRecoveryData(Dictionary<String, dynamic> pluginPropertiesDictionary, ref MIKSiamXml mikSiamXmlExec)
        {
            if (m_MIKSCCM == null)
            {
                return MIKResult.FAILED;
            }

            string command;

            byte[] packetData;
            MIKResult mikResult;

            // If the schedule is enabled
            if (pluginPropertiesDictionary.ContainsKey("SchedulePlatformRecovery") == true && pluginPropertiesDictionary["SchedulePlatformRecovery"].Equals("Enable"))
            {
                
                command = "set-cpr-schedule";

                
                mikResult = Generate26hPacket(pluginPropertiesDictionary, out packetData);

                if (mikResult != MIKResult.SUCCESS)
                {
                    return mikResult;
                }

            }
            else
            {
                // When disabled - should be no schedule.
                command = "remove-cpr-schedule";

                // Type 16 marks schedule removal here, while the deprovision handlers pass 31 to
                // the same generator.
                byte prProvisionType = 16;

                mikResult = Generate23hPacket(prProvisionType, out packetData);

                if (mikResult != MIKResult.SUCCESS)
                {
                    return mikResult;
                }

            }

            
            // Both branches arrive here with packetData set, so signing and XML building are
            // shared.
            String packetString = System.Convert.ToBase64String(packetData);

            // Add Signing
            P21Utils p21Utils = new P21Utils(m_MIKSCCM);

            byte[] signing;
            mikResult = p21Utils.SignP21Data(P21Data.sP21CertificateSKKey, packetData, out signing);
            if (mikResult != MIKResult.SUCCESS)
            {
                return mikResult;
            }
            String signingString = System.Convert.ToBase64String(signing);
            
            mikSiamXmlExec.CreateSiamExecXml(command);

            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("data", packetString);
            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("sign", signingString);
            return MIKResult.SUCCESS;

        }


        /// <summary>
        /// Handle Platform Recovery Deprovision
        /// </summary>
        private MIKResult HandlePlatformRecoveryDeprovision(Dictionary<String, dynamic> pluginPropertiesDictionary, ref MIKSiamXml mikSiamXmlExec)
        {
            if (m_MIKSCCM == null)
            {
                return MIKResult.FAILED;
            }

            string command = "cpr-deprovision";

            byte[] packetData;

            // This same provision type is also used by HandleOSRecoveryConfiguration.
            byte prProvisionType = 31;

            // A 23h packet contains only the counter and this provision type.
            MIKResult mikResult = Generate23hPacket(prProvisionType, out packetData);

            if (mikResult != MIKResult.SUCCESS)
            {
                return mikResult;
            }

            String packetString = System.Convert.ToBase64String(packetData);

            // Add Signing
            P21Utils p21Utils = new P21Utils(m_MIKSCCM);

            byte[] signing;
            mikResult = p21Utils.SignP21Data(P21Data.sP21CertificateSKKey, packetData, out signing);
            if (mikResult != MIKResult.SUCCESS)
            {
                return mikResult;
            }
            String signingString = System.Convert.ToBase64String(signing);

            mikSiamXmlExec.CreateSiamExecXml(command);

            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("data", packetString);
            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("sign", signingString);
            return MIKResult.SUCCESS;

        }

        /// <summary>
        /// Handle OS Recovery Configuration
        /// </summary>
        private MIKResult HandleOSRecoveryConfiguration(Dictionary<String, dynamic> pluginPropertiesDictionary, ref MIKSiamXml mikSiamXmlExec)
        {
            if (m_MIKSCCM == null)
            {
                return MIKResult.FAILED;
            }

            // Despite its name, this method builds exactly what HandlePlatformRecoveryDeprovision
            // builds: a cpr-deprovision command carrying a signed 23h packet of type 31.
            string command = "cpr-deprovision";

            byte[] packetData;

            byte prProvisionType = 31;

            MIKResult mikResult = Generate23hPacket(prProvisionType, out packetData);

            if (mikResult != MIKResult.SUCCESS)
            {
                return mikResult;
            }

            String packetString = System.Convert.ToBase64String(packetData);

            // Add Signing
            P21Utils p21Utils = new P21Utils(m_MIKSCCM);

            byte[] signing;
            mikResult = p21Utils.SignP21Data(P21Data.sP21CertificateSKKey, packetData, out signing);
            if (mikResult != MIKResult.SUCCESS)
            {
                return mikResult;
            }
            String signingString = System.Convert.ToBase64String(signing);

            mikSiamXmlExec.CreateSiamExecXml(command);

            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("data", packetString);
            mikSiamXmlExec.CreateSiamExecXmlMethodParameter("sign", signingString);
            return MIKResult.SUCCESS;

        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Quote a value as a PowerShell single-quoted string literal
        /// </summary>
        private static String ToPSSingleQuotedLiteral(Object value)
        {
            // Convert.ToString turns null into an empty string, so a null value becomes ''.
            String text = Convert.ToString(value);
            // PowerShell treats the typographic single quotes U+2018 to U+201B like an apostrophe,
            // so each one is doubled as well. For example, the value it's becomes 'it''s'.
            text = text.Replace("'", "''").Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019").Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B");
            return "'" + text + "'";
        }

        /// <summary>
        /// Generate 20h Packet
        /// </summary>
        private MIKResult Generate20hPacket(Dictionary<String, dynamic> pluginPropertiesDictionary, out byte[] dataBlob)
        {

            // dataBlob stays null on every failure path, including exceptions caught below.
            dataBlob = null;

            try
            {
                P21Utils p21Utils = new P21Utils(m_MIKSCCM);
                CommandType20h commandType20h = new CommandType20h();


                PRAgentRecoveryImageLocation pr20Index = PRAgentRecoveryImageLocation.HP;
                if (pluginPropertiesDictionary.ContainsKey("RecoveryAgentImageLocation"))
                {
                    // The dictionary value is converted to PRAgentRecoveryImageLocation at
                    // runtime. If that conversion throws, the catch below returns FAILED.
                    pr20Index = pluginPropertiesDictionary["RecoveryAgentImageLocation"];
                }

                String OSRecoveryCounter;
                // A failed counter update returns its own result before any bytes are produced.
                MIKResult mikResult = p21Utils.UpdateP21CommandCounter(out OSRecoveryCounter);

                if (mikResult != MIKResult.SUCCESS)
                {
                    return mikResult;
                }
                                
                // The counter string is parsed twice: as a 4-byte UInt32 counter and as a 2-byte
                // UInt16 version, both in machine byte order. For example, "7" gives 07 00 00 00
                // and 07 00 on little-endian hardware. A counter above 65535 makes ToUInt16 throw,
                // which ends in FAILED.
                byte[] OSRecoveryCounterBytes = BitConverter.GetBytes(Convert.ToUInt32(OSRecoveryCounter));

                byte[] versionBytes = BitConverter.GetBytes(Convert.ToUInt16(OSRecoveryCounter));
                byte[] modulusPublicKeyBytes = null;
                byte[] usernameBytes = null;
                byte[] passwordBytes = null;
                byte[] customRecoveryEnvironmentLocationBytes = null;

                if (pr20Index == PRAgentRecoveryImageLocation.HP)
                {
                    // 4 * 64 gives 256 zero bytes, so the key field keeps its length when no key
                    // is sent.
                    modulusPublicKeyBytes = new byte[4 * 64];

                }
                else
                {
                    if (pluginPropertiesDictionary.ContainsKey("CustomAgentKeyForRecoveryPath"))
                    {
                        String publicKey = (String)pluginPropertiesDictionary["CustomAgentKeyForRecoveryPath"];
                        // The public key text is parsed by RsaKeyHelper. A null modulus returns
                        // INVALID_CERTIFICATE and writes nothing.
                        IRsaKey iRSAPublic = RsaKeyHelper.keyFactory(publicKey);
                        modulusPublicKeyBytes = iRSAPublic.modulus();

                        if (modulusPublicKeyBytes == null)
                        {
                            log.Error("Unable to retrieve modulus from public key");
                            return MIKResult.INVALID_CERTIFICATE;
                        }

                        // The modulus byte order is reversed in place before it is written.
                        Array.Reverse(modulusPublicKeyBytes);
                    }
                    else
                    {
                        // clearing key.  therefore clearing the keys in bios.
                        modulusPublicKeyBytes = new byte[4 * 64];
                    }

                    // Each of the three agent fields is optional. A missing key leaves its bytes
                    // null, which produces a zero size byte or no location bytes below.
                    if (pluginPropertiesDictionary.ContainsKey("AgentUsername"))
                    {
                        usernameBytes = Encoding.UTF8.GetBytes(pluginPropertiesDictionary["AgentUsername"]);
                        commandType20h.username = usernameBytes;
                    }
                    if (pluginPropertiesDictionary.ContainsKey("AgentPassword"))
                    {
                        passwordBytes = Encoding.UTF8.GetBytes(pluginPropertiesDictionary["AgentPassword"]);
                        commandType20h.password = passwordBytes;
                    }
                    if (pluginPropertiesDictionary.ContainsKey("CustomAgentRecoveryLocation"))
                    {
                        customRecoveryEnvironmentLocationBytes = Encoding.UTF8.GetBytes(pluginPropertiesDictionary["CustomAgentRecoveryLocation"]);
                        commandType20h.customRecoveryEnvironmentLocation = customRecoveryEnvironmentLocationBytes;
                    }



                }


                commandType20h.osRecoveryCounter = OSRecoveryCounterBytes;
                commandType20h.version = versionBytes;

                commandType20h.modulusPublicKey = modulusPublicKeyBytes;

                if (usernameBytes != null)
                {
                    // The size is the UTF-8 byte count, not the character count; for example, "é"
                    // counts as 2. Convert.ToByte throws for more than 255 bytes, and the catch
                    // returns FAILED.
                    commandType20h.userNameSize = Convert.ToByte(usernameBytes.Length);
                }
                else
                {
                    commandType20h.userNameSize = 0;
                }
                if (passwordBytes != null)
                {
                    commandType20h.passwordSize = Convert.ToByte(passwordBytes.Length);
                }
                else
                {
                    commandType20h.passwordSize = 0;
                }
                if (customRecoveryEnvironmentLocationBytes != null)
                {
                    commandType20h.customRecoveryEnvironmentLocation = customRecoveryEnvironmentLocationBytes;
                }

                // The layout is counter (4), version (2), modulus (256 when zeroed), user name
                // size (1), user name, password size (1), password, then location. The location
                // has no length prefix and runs to the end. With the HP location that totals
                // 4+2+256+1+1 = 264 bytes.
                BinaryWriter binaryWriterData = new BinaryWriter(new MemoryStream());

                binaryWriterData.Write(commandType20h.osRecoveryCounter);
                binaryWriterData.Write(commandType20h.version);
                binaryWriterData.Write(commandType20h.modulusPublicKey);
                binaryWriterData.Write(commandType20h.userNameSize);
                // A zero size byte is written with no data after it, so empty fields take just one
                // byte.
                if (commandType20h.userNameSize != 0)
                {
                    binaryWriterData.Write(commandType20h.username);
                }
                binaryWriterData.Write(commandType20h.passwordSize);
                if (commandType20h.passwordSize != 0)
                {
                    binaryWriterData.Write(commandType20h.password);
                }
                if (commandType20h.customRecoveryEnvironmentLocation != null)
                {
                    binaryWriterData.Write(commandType20h.customRecoveryEnvironmentLocation);
                }
                // The reader wraps the same MemoryStream, which is rewound to 0 so that all
                // written bytes are read back.
                BinaryReader binaryreaderData = new BinaryReader(binaryWriterData.BaseStream);
                binaryreaderData.BaseStream.Position = 0;
                dataBlob = binaryreaderData.ReadBytes((int)binaryWriterData.BaseStream.Length);

                return MIKResult.SUCCESS;


            }
            catch (Exception e)
            {
                log.Error("Unable to generate CommandType20h packet", e);
                return MIKResult.FAILED;
            }
        }

        /// <summary>
        /// Generate 21h Packet
        /// </summary>
        private MIKResult Generate21hPacket(Dictionary<String, dynamic> pluginPropertiesDictionary, out byte[] dataBlob)
        {
            // dataBlob is null whenever this returns something other than SUCCESS.
            dataBlob = null;

            try
            {
                P21Utils p21Utils = new P21Utils(m_MIKSCCM);
                CommandType21h commandType21h = new CommandType21h();

                PRRecoveryImageLocation pr21Index = PRRecoveryImageLocation.HP;
                if (pluginPropertiesDictionary.ContainsKey("RecoveryImageLocation"))
                {
                    // As with the 20h packet, the stored value must convert to
                    // PRRecoveryImageLocation at runtime; a failed conversion ends in the catch.
                    pr21Index = pluginPropertiesDictionary["RecoveryImageLocation"];
                }
                                
                String OSRecoveryCounter;
                MIKResult mikResult = p21Utils.UpdateP21CommandCounter(out OSRecoveryCounter);

                if (mikResult != MIKResult.SUCCESS)
                {
                    return mikResult;
                }
                
                // The counter and version are derived exactly as in Generate20hPacket: a 4-byte
                // counter plus a 2-byte version from the same counter value.
                byte[] OSRecoveryCounterBytes = BitConverter.GetBytes(Convert.ToUInt32(OSRecoveryCounter));

                byte[] versionBytes = BitConverter.GetBytes(Convert.ToUInt16(OSRecoveryCounter));
                byte[] modulusPublicKeyBytes = null;
                byte[] usernameBytes = null;
                byte[] passwordBytes = null;
                byte[] customRecoveryLocationBytes = null;

                if (pr21Index == PRRecoveryImageLocation.HP)
                {
                    // With the HP location, no key or credentials are read, and the packet ends
                    // after the two zero size bytes.
                    modulusPublicKeyBytes = new byte[4 * 64];

                }
                else
                {
                    if (pluginPropertiesDictionary.ContainsKey("CustomKeyForRecoveryPath"))
                    {
                        String publicKey = (String)pluginPropertiesDictionary["CustomKeyForRecoveryPath"];
                        IRsaKey iRSAPublic = RsaKeyHelper.keyFactory(publicKey);
                        modulusPublicKeyBytes = iRSAPublic.modulus();
                        if (modulusPublicKeyBytes == null)
                        {
                            log.Error("Unable to retrieve modulus from public key");
                            return MIKResult.INVALID_CERTIFICATE;
                        }
                        // The modulus bytes are reversed in place, the same as in the 20h packet.
                        Array.Reverse(modulusPublicKeyBytes);
                    }
                    else
                    {
                        // clearing key.  therefore clearing the keys in bios.
                        modulusPublicKeyBytes = new byte[4 * 64];
                    }


                    // In this packet the credentials are only read here and copied into the
                    // structure afterward. Absent keys give zero size bytes.
                    if (pluginPropertiesDictionary.ContainsKey("Username"))
                    {
                        usernameBytes = Encoding.UTF8.GetBytes(pluginPropertiesDictionary["Username"]);
                    }
                    if (pluginPropertiesDictionary.ContainsKey("Password"))
                    {
                        passwordBytes = Encoding.UTF8.GetBytes(pluginPropertiesDictionary["Password"]);
                    }
                    if (pluginPropertiesDictionary.ContainsKey("CustomRecoveryLocation"))
                    {
                        customRecoveryLocationBytes = Encoding.UTF8.GetBytes(pluginPropertiesDictionary["CustomRecoveryLocation"]);
                    }

                }


                commandType21h.osRecoveryCounter = OSRecoveryCounterBytes;
                commandType21h.version = versionBytes;

                commandType21h.modulusPublicKey = modulusPublicKeyBytes;

                if (usernameBytes != null)
                {
                    // The same 255-byte limit applies as in the 20h packet. A longer UTF-8 value
                    // throws and the method returns FAILED.
                    commandType21h.userNameSize = Convert.ToByte(usernameBytes.Length);
                    commandType21h.username = usernameBytes;
                }
                else
                {
                    commandType21h.userNameSize = 0;
                }
                if (passwordBytes != null)
                {
                    commandType21h.passwordSize = Convert.ToByte(passwordBytes.Length);
                    commandType21h.password = passwordBytes;
                }
                else
                {
                    commandType21h.passwordSize = 0;
                }

                if (customRecoveryLocationBytes != null)
                {
                    commandType21h.customRecoveryLocation = customRecoveryLocationBytes;
                }

                // The byte layout matches the 20h packet: counter, version, modulus, size-prefixed
                // user name and password, then the unprefixed location.
                BinaryWriter binaryWriterData = new BinaryWriter(new MemoryStream());

                binaryWriterData.Write(commandType21h.osRecoveryCounter);
                binaryWriterData.Write(commandType21h.version);
                binaryWriterData.Write(commandType21h.modulusPublicKey);
                binaryWriterData.Write(commandType21h.userNameSize);
                if (commandType21h.userNameSize != 0)
                {
                    binaryWriterData.Write(commandType21h.username);
                }
                binaryWriterData.Write(commandType21h.passwordSize);
                if (commandType21h.passwordSize != 0)
                {
                    binaryWriterData.Write(commandType21h.password);
                }
                if (commandType21h.customRecoveryLocation != null)
                {
                    binaryWriterData.Write(commandType21h.customRecoveryLocation);
                }
                BinaryReader binaryreaderData = new BinaryReader(binaryWriterData.BaseStream);
                binaryreaderData.BaseStream.Position = 0;
                // ReadBytes gets the whole stream length, so dataBlob holds exactly the bytes
                // written above.
                dataBlob = binaryreaderData.ReadBytes((int)binaryWriterData.BaseStream.Length);
                
                return MIKResult.SUCCESS;
            }
            catch (Exception e)
            {
                log.Error("Unable to generate CommandType21h packet", e);
                return MIKResult.FAILED;
            }
        }

        /// <summary>
        /// Generate 24h Packet
        /// </summary>
        private MIKResult Generate24hPacket(Dictionary<String, dynamic> pluginPropertiesDictionary, out byte[] dataBlob, bool isDeprovision)
        {
            dataBlob = null;

            try
            {
                P21Utils p21Utils = new P21Utils(m_MIKSCCM);
                CommandType24h commandType24h = new CommandType24h();
                
                // These two BIOS flags and the rollback prevention RE flag are always set. A
                // deprovision packet therefore carries exactly these and nothing more.
                PRBIOSConfigurationFlags biosConfigurationFlags = PRBIOSConfigurationFlags.ENABLE_RECOVERY_SECURE_STORAGE | PRBIOSConfigurationFlags.ENFORCE_ROLLBACK_PREVENTION;
                PRREConfigurationFlags reConfigurationFlags = PRREConfigurationFlags.ENFORCE_ROLLBACK_PREVENTION;

                String counterValue;
                MIKResult mikResult = p21Utils.UpdateP21CommandCounter(out counterValue);

                if (mikResult != MIKResult.SUCCESS)
                {
                    return mikResult;
                }
                // The counter is parsed as Int32 here, while the other packets use UInt32. Both
                // give 4 bytes.
                byte[] counterBytes = BitConverter.GetBytes(Convert.ToInt32(counterValue));



                if (isDeprovision == false)
                {
                    // Network-based recovery, secure erase and the driver option apply only when
                    // provisioning.
                    biosConfigurationFlags |= PRBIOSConfigurationFlags.ENABLE_NETWORK_BASED_RECOVERY;

                    // set Secure Erase on Security Alert - Disabled by default
                    if (pluginPropertiesDictionary.ContainsKey("SecureErase"))
                    {
                        // Only the exact string "Enable" sets secure erase. A missing key or any
                        // other value leaves it off.
                        if (pluginPropertiesDictionary["SecureErase"].Equals("Enable"))
                        {
                            biosConfigurationFlags |= PRBIOSConfigurationFlags.SECURE_ERASE_UNIT;
                        }
                    }


                    // set Platform Driver on Recovery - Disabled by default
                    if (pluginPropertiesDictionary.ContainsKey("PlatformDriver"))
                    {
                        if (pluginPropertiesDictionary["PlatformDriver"].Equals("Enable"))
                        {
                            // INCLUDE_DRDVD is added to the RE flags, so
                            // ENFORCE_ROLLBACK_PREVENTION stays set.
                            reConfigurationFlags |= PRREConfigurationFlags.INCLUDE_DRDVD;
                        }
                    }
                }

                commandType24h.osRecoveryCounter = counterBytes;
                // Each flag set is stored as a 4-byte array. StructureToByteArray then serializes
                // the structure using the CommandType24h definition's layout.
                commandType24h.biosConfigurationFlags = BitConverter.GetBytes(Convert.ToUInt32(biosConfigurationFlags));
                commandType24h.reConfigurationFlags = BitConverter.GetBytes(Convert.ToUInt32(reConfigurationFlags));

                dataBlob = P21Data.StructureToByteArray(commandType24h);



                return MIKResult.SUCCESS;
            }
            catch (Exception e)
            {
                log.Error("Unable to generate CommandType24h packet", e);
                return MIKResult.FAILED;
            }
        }

        /// <summary>
        /// Generate 26h Packet
        /// </summary>
        private MIKResult Generate26hPacket(Dictionary<String, dynamic> pluginPropertiesDictionary,  out byte[] dataBlob)
        {
            dataBlob = null;
            try
            {
                P21Utils p21Utils = new P21Utils(m_MIKSCCM);
                CommandType26h commandType26h = new CommandType26h();

                String OSRecoveryCounter;
                MIKResult mikResult = p21Utils.UpdateP21CommandCounter(out OSRecoveryCounter);

                if (mikResult != MIKResult.SUCCESS)
                {
                    return mikResult;
                }
                // The 26h counter uses the same 4-byte form as the other packets.
                byte[] OSRecoveryCounterBytes = BitConverter.GetBytes(Convert.ToUInt32(OSRecoveryCounter));

                PRDayOfTheWeek dayOfTheWeek = PRDayOfTheWeek.INVALID_DAY;
                if (pluginPropertiesDictionary.ContainsKey("DayOfTheWeek"))
                {
                    // DayOfTheWeek may hold a number or a numeric string; for example, "3" gives
                    // 3. The cast to PRDayOfTheWeek does not check that the value is a defined
                    // member. When the key is missing, INVALID_DAY is sent.
                    dayOfTheWeek = (PRDayOfTheWeek)System.Convert.ToByte(pluginPropertiesDictionary["DayOfTheWeek"]);
                }
                byte dayOfTheWeekInt = (Byte)dayOfTheWeek;
                string hourString = "0";
                if (pluginPropertiesDictionary.ContainsKey("Hour"))
                {
                    // Hour and Minute must be strings because of the casts, and they default to
                    // "0". Convert.ToByte only enforces 0–255, so a value such as "25" is accepted
                    // here.
                    hourString = (String)pluginPropertiesDictionary["Hour"];

                }
                Byte hour = Convert.ToByte(hourString);
                string minuteString = "0";
                if (pluginPropertiesDictionary.ContainsKey("Minute"))
                {
                    minuteString = (String)pluginPropertiesDictionary["Minute"];
                }
                Byte minute = Convert.ToByte(minuteString);

                commandType26h.osRecoveryCounter = OSRecoveryCounterBytes;
                commandType26h.dayOfTheWeek = dayOfTheWeekInt;
                commandType26h.hour = hour;
                commandType26h.minute = minute;
                commandType26h.windowsSize = 60; // Windows size to be fixed to 60.


                // The struct's own layout determines the packet bytes; there are no
                // variable-length fields.
                dataBlob = P21Data.StructureToByteArray(commandType26h);

                return MIKResult.SUCCESS;
            }
            catch (Exception e)
            {
                log.Error("Unable to generate CommandType26h packet", e);
                return MIKResult.FAILED;
            }

        }

        /// <summary>
        /// Generate 23h Packet
        /// </summary>
        private MIKResult Generate23hPacket(Byte prProvisionType, out byte[] dataBlob)
        {
            dataBlob = null;
            try
            {
                P21Utils p21Utils = new P21Utils(m_MIKSCCM);
                CommandType23h commandType23h = new CommandType23h();

                String OSRecoveryCounter;
                MIKResult mikResult = p21Utils.UpdateP21CommandCounter(out OSRecoveryCounter);

                if (mikResult != MIKResult.SUCCESS)
                {
                    return mikResult;
                }
                // Each 23h packet takes a fresh counter from UpdateP21CommandCounter. A counter
                // value that cannot be parsed as UInt32 throws, and the catch returns FAILED.
                byte[] OSRecoveryCounterBytes = BitConverter.GetBytes(Convert.ToUInt32(OSRecoveryCounter));
                                
                commandType23h.osRecoveryCounter = OSRecoveryCounterBytes;
                // The provision type is passed through unchanged, for example 16 for schedule
                // removal and 31 for deprovision.
                commandType23h.provisionType = Convert.ToByte(prProvisionType);

                dataBlob = P21Data.StructureToByteArray(commandType23h);

                return MIKResult.SUCCESS;
            }
            catch (Exception e)
            {
                log.Error("Unable to generate CommandType23h packet", e);
                return MIKResult.FAILED;
            }

        }
        #endregion
    }
}
