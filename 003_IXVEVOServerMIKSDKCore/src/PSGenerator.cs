/*
 * Builds PowerShell discovery and remediation scripts by loading a template embedded in this
 * assembly and filling its numbered String.Format placeholders. Each generator checks that
 * InitializePSGenerator has run and that a plugin was supplied, then reads the template through
 * Resource. It then replaces characters that are invalid in folder names in the configuration item
 * name, turns that name into a log folder expression, and appends any plugin-specific strings
 * after the fixed arguments. The log folder root is instance state, read from the registry during
 * initialization or left as a PowerShell environment expression. Failures come back as null rather
 * than as exceptions, so callers must check the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using IXVEVO.Server.MIK.Logger;
using IXVEVO.Server.MIK.Common;

namespace IXVEVO.Server.MIK.SDKCore
{
    /// <summary>
    /// The intended order of calls is: construct with a plugin, call InitializePSGenerator once,
    /// then call any Generate method. Each Generate method is independent and changes no instance
    /// state, so the same object can produce many scripts.
    /// </summary>
    public class PSGenerator
    {
        /// <summary>
        /// Supplies the template resource names for GeneratePSDiscoveryContent and
        /// GeneratePSRemediationContent. The other generators take the resource name as an argument
        /// but still refuse to run when this is null.
        /// </summary>
        private MIKPlugin m_MIKPlugin = null;

        /// <summary>
        /// The default is PowerShell expression text, not a literal path. GetClientLogFolder
        /// detects the "$Env:" marker in it and appends the item name with a PowerShell string
        /// concatenation instead of quoting the whole value.
        /// </summary>
        private string m_sPluginLogFolder = @"$Env:ProgramData + '\IXVEVO\IXVEVO MIK\Logs'";
        
        /// <summary>
        /// Static, so all instances share one logger; every constructor call reassigns it from
        /// LogService.
        /// </summary>
        private static ILogger log = null;

        /// <summary>
        /// Only InitializePSGenerator sets this to true. Until then, each Generate method logs an
        /// error and returns null.
        /// </summary>
        private bool bIsInstanceInitialized = false;

        public PSGenerator(MIKPlugin mikPlugin)
        {
            // Every new instance reassigns the static logger, so a logger obtained here also
            // serves instances created earlier.
            log = LogService.GetInstance();
            m_MIKPlugin = mikPlugin;
            // Even with a valid plugin, the object is not usable until InitializePSGenerator runs.
            this.bIsInstanceInitialized = false;
        }

        public int InitializePSGenerator()
        {
            // Reads the log folder root from the registry, then marks the instance ready for the
            // Generate methods.
            log.Info("Initializing the PSGenerator Object");

            //get log folder
            String logFolder = Common.WinRegistry.Read(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\IXVEVO\MIK\Paths", "ClientPluginLogPath");
            // When no registry value comes back, the default environment expression stays in
            // place. Any non-null value replaces it, and that value is treated as a literal path
            // unless it contains "$Env:".
            if (logFolder != null)
            {
                m_sPluginLogFolder = logFolder;
            }

            log.Info(String.Format("Plugin Log Folder = {0}", m_sPluginLogFolder));
                        
            this.bIsInstanceInitialized = true;
            // Returns 0 on every path shown; no failure code is produced here.
            return 0;
        }

        /// <summary>
        /// Fills the plugin's discovery template with seven fixed arguments, {0} through {6}, the
        /// last being sXMLPayload. Plugin-specific strings continue the numbering, so
        /// pluginSpecificData[0] becomes {7}.
        /// </summary>
        public string GeneratePSDiscoveryContent(FeatureType featureType, string sConfigurationItemName, ProviderInfo providerInfo, string sPropertyName, object sPropertyValue, string sXMLPayload, params string[] pluginSpecificData)
        {
            log.Info(String.Format("Creating the Discovery PowerShell Script for feature \"{0}\" & application name \"{1}\"",
                                    featureType.ToString(), sConfigurationItemName));
            // The initialization check comes before the plugin check, so an uninitialized instance
            // reports only that error.
            if (!bIsInstanceInitialized)
            {
                log.Error("Instance is not initialized");
                return null;
            }

            //Get policy path from plugin
            string sDiscoveryResourceName = null;
            if (m_MIKPlugin == null)
            {
                log.Error("Policy undefined in MIK SDK");
                return null;
            }
            else
            {
                // The template name comes from the plugin, not from the caller, which is how this
                // differs from the SansPayload variant.
                sDiscoveryResourceName = m_MIKPlugin.sTemplateResourceNameDiscoveryScript;
            }
            
            // Discovery content forms a part of the script payload
            string outputScript = null;
            try
            {
                // Resource looks the name up in the assembly that calls it, which is this one, so
                // the template must be embedded here under its full namespaced name. A missing
                // resource gives null rather than an exception.
                string resourceContent = Resource.GetEmbeddedResourceStreamData(sDiscoveryResourceName);
                if (resourceContent == null)
                {
                    log.Error(string.Format("Unable to retrieve embedded resource discovery script \"{0}\"", sDiscoveryResourceName));
                    return null;
                }
                // The sanitized name is reassigned to the same variable, so both the log folder
                // path and placeholder {1} receive the sanitized form, not the caller's original.
                sConfigurationItemName = ConfirmToFolderNameConventions(sConfigurationItemName);
                string sLogFolder = GetClientLogFolder(sConfigurationItemName);

                // Form initial Parameter List
                // {0} : <sLogFolder>
                var parameterList = new object[]
                {
                    sLogFolder, // Client PlugIn Log folder
                    sConfigurationItemName,
                    providerInfo.sProviderNamespace,
                    providerInfo.sProviderClassName,
                    sPropertyName,
                    sPropertyValue,
                    sXMLPayload
                };

                // Augment plugin specific data if any passed
                int baseParamLength = parameterList.Length;
                // Because this runs inside the try, a null array passed explicitly for
                // pluginSpecificData throws here and the method returns null.
                if (pluginSpecificData.Length > 0)
                {
                    // Grows the array so the extra values take the next indices. Example: with 7
                    // fixed arguments and 2 extra strings, the length becomes 9 and the extras
                    // fill {7} and {8}.
                    Array.Resize(ref parameterList, parameterList.Length + pluginSpecificData.Length);
                    for (int index=0;index < pluginSpecificData.Length; index++)
                    {
                        parameterList[baseParamLength + index] = pluginSpecificData[index];
                    }
                }

                // Literal braces in the PowerShell template must be written doubled, as {{ and }}.
                // A single brace, or a placeholder beyond the list length, makes String.Format
                // throw a FormatException, which the catch below turns into null.
                outputScript = String.Format(resourceContent, parameterList);
            }
            catch (Exception)
            {
                // Here, unlike the remediation generators, the exception message is not logged;
                // the caller only sees null.
                return null;
            }
            return outputScript;
        }

        /// <summary>
        /// Same steps as GeneratePSDiscoveryContent, but the caller names the template and no XML
        /// payload is passed. There are six fixed arguments, {0} to {5}, so plugin-specific data
        /// starts at {6}.
        /// </summary>
        public string GeneratePSDiscoveryContentSansPayload(FeatureType featureType, string sConfigurationItemName, ProviderInfo providerInfo, string sPropertyName, object sPropertyValue, string sTemplateResourceName, params string[] pluginSpecificData)
        {
            log.Info(String.Format("Creating the Discovery PowerShell Script for feature \"{0}\" & application name \"{1}\"",
                                    featureType.ToString(), sConfigurationItemName));
            if (!bIsInstanceInitialized)
            {
                log.Error("Instance is not initialized");
                return null;
            }

            //Get policy path from plugin
            if (m_MIKPlugin == null)
            {
                log.Error("Policy undefined in MIK SDK");
                return null;
            }

            // Discovery content forms a part of the script payload
            string outputScript = null;
            try
            {
                // The caller-supplied name must include namespaces and refer to a resource
                // embedded in this assembly.
                string resourceContent = Resource.GetEmbeddedResourceStreamData(sTemplateResourceName);
                if (resourceContent == null)
                {
                    log.Error(string.Format("Unable to retrieve embedded resource discovery script \"{0}\"", sTemplateResourceName));
                    return null;
                }
                sConfigurationItemName = ConfirmToFolderNameConventions(sConfigurationItemName);
                string sLogFolder = GetClientLogFolder(sConfigurationItemName);
                // Form initial Parameter List
                // {0} : <sLogFolder>
                var parameterList = new object[]
                {
                    sLogFolder, // Client PlugIn Log folder
                    sConfigurationItemName,
                    providerInfo.sProviderNamespace,
                    providerInfo.sProviderClassName,
                    sPropertyName,
                    sPropertyValue
                };

                // Augment plugin specific data if any passed
                int baseParamLength = parameterList.Length;
                // Appends extras after {5}. Example: one extra string becomes {6}.
                if (pluginSpecificData.Length > 0)
                {
                    Array.Resize(ref parameterList, parameterList.Length + pluginSpecificData.Length);
                    for (int index = 0; index < pluginSpecificData.Length; index++)
                    {
                        parameterList[baseParamLength + index] = pluginSpecificData[index];
                    }
                }

                outputScript = String.Format(resourceContent, parameterList);
            }
            catch (Exception)
            {
                return null;
            }
            return outputScript;
        }

        /// <summary>
        /// Fills the plugin's remediation template with nine fixed arguments, {0} through {8},
        /// including the provider method name and both XML payloads. Plugin-specific strings
        /// therefore begin at {9}.
        /// </summary>
        public string GeneratePSRemediationContent(FeatureType featureType, string sConfigurationItemName, ProviderInfo providerInfo, string sXMLDiscoveryPayload,
                                                   string sXMLRemediationPayload, string sPropertyName, object sPropertyValue, params string[] pluginSpecificData)
        {
            log.Info(String.Format("Creating the Remediation PowerShell Script for feature \"{0}\" & application name \"{1}\"",
                                    featureType.ToString(), sConfigurationItemName));
            if (!bIsInstanceInitialized)
            {
                log.Error("Instance is not initialized");
                return null;
            }

            //Get policy path from plugin
            string sRemediationResourceName = null;
            if (m_MIKPlugin == null)
            {
                log.Error("Policy undefined in MIK SDK");
                return null;
            }
            else
            {
                // The template name is taken from the plugin's remediation property, so callers
                // cannot choose another template here.
                sRemediationResourceName = m_MIKPlugin.sTemplateResourceNameRemediationScript;
            }

            // Remediation content forms a part of the script payload
            string outputScript = null;
            try
            {
                string resourceContent = Resource.GetEmbeddedResourceStreamData(sRemediationResourceName);
                if (resourceContent == null)
                {
                    log.Error(string.Format("Unable to retrieve embedded resource remediation script \"{0}\"", sRemediationResourceName));
                    return null;
                }
                sConfigurationItemName = ConfirmToFolderNameConventions(sConfigurationItemName);
                string sLogFolder = GetClientLogFolder(sConfigurationItemName);

                // Form a fixed Parameter List
                // {0} : <cpu.log>
                // {1} : <cpu>
                // {2} : <root/hpq/CPU>
                // {3} : <HP_ProcComponentSettings>
                // {4} : <irc_escalate>
                // {5) : <passed_XML>
                // {6) : <passed_XML>
                // {7) : <FanTable>
                // {8) : <3,0,2, 4,0,2, 25,255,3>
                var parameterList = new object[]
                {
                    sLogFolder, // Client Log folder
                    sConfigurationItemName,
                    providerInfo.sProviderNamespace,
                    providerInfo.sProviderClassName,
                    providerInfo.sProviderMethodName,
                    sXMLDiscoveryPayload,
                    sXMLRemediationPayload,
                    sPropertyName,
                    sPropertyValue
                };
                // Augment plugin specific data if any passed
                int baseParamLength = parameterList.Length;
                // With nine fixed arguments, three extra strings give a list of twelve, filling
                // {9}, {10} and {11}.
                if (pluginSpecificData.Length > 0)
                {
                    Array.Resize(ref parameterList, parameterList.Length + pluginSpecificData.Length);
                    for (int index = 0; index < pluginSpecificData.Length; index++)
                    {
                        parameterList[baseParamLength + index] = pluginSpecificData[index];
                    }
                }

                outputScript = String.Format(resourceContent, parameterList);
            }
            catch (Exception ex)
            {
                // The message goes through a fresh LogService instance rather than the static
                // field, then null is returned.
                LogService.GetInstance().Error(ex.Message);
                return null;
            }
            return outputScript;
        }

        /// <summary>
        /// A remediation variant without XML payloads. Its nine fixed arguments are the log folder,
        /// item name, provider namespace, class and method, the property to put, and the discovery
        /// property name and value used for checking. Plugin data starts at {9}.
        /// </summary>
        public string GeneratePSRemediationContentSansPayload(FeatureType featureType, string sConfigurationItemName, ProviderInfo providerInfo,
                                                             string sPropertyName, object sPropertyValue, string sDiscoveryPropertyName, string sDiscoveryPropertyValue, string sTemplateResourceName, params string[] pluginSpecificData)
        {
            log.Info(String.Format("Creating the Remediation PowerShell Script for feature \"{0}\" & application name \"{1}\"",
                                    featureType.ToString(), sConfigurationItemName));
            if (!bIsInstanceInitialized)
            {
                log.Error("Instance is not initialized");
                return null;
            }

            if (m_MIKPlugin == null)
            {
                log.Error("Policy undefined in MIK SDK");
                return null;
            }

            // Remediation content forms a part of the script payload
            string outputScript = null;
            try
            {
                string resourceContent = Resource.GetEmbeddedResourceStreamData(sTemplateResourceName);
                if (resourceContent == null)
                {
                    log.Error(string.Format("Unable to retrieve embedded resource remediation script \"{0}\"", sTemplateResourceName));
                    return null;
                }
                sConfigurationItemName = ConfirmToFolderNameConventions(sConfigurationItemName);
                string sLogFolder = GetClientLogFolder(sConfigurationItemName);

                // Index order here is what the template's placeholders must match: {5}/{6} are the
                // put property name and value, and {7}/{8} are the discovery property name and
                // value.
                var parameterList = new object[]
                {
                    sLogFolder, // Client Log folder
                    sConfigurationItemName,
                    providerInfo.sProviderNamespace,
                    providerInfo.sProviderClassName,
                    providerInfo.sProviderMethodName,
		    sPropertyName,
		    sPropertyValue,
		    sDiscoveryPropertyName,
		    sDiscoveryPropertyValue
                };
                // Augment plugin specific data if any passed
                int baseParamLength = parameterList.Length;
                // Extras follow {8}; for example, a single extra string becomes {9}.
                if (pluginSpecificData.Length > 0)
                {
                    Array.Resize(ref parameterList, parameterList.Length + pluginSpecificData.Length);
                    for (int index = 0; index < pluginSpecificData.Length; index++)
                    {
                        parameterList[baseParamLength + index] = pluginSpecificData[index];
                    }
                }

                outputScript = String.Format(resourceContent, parameterList);
            }
            catch (Exception ex)
            {
                LogService.GetInstance().Error(ex.Message);
                return null;
            }
            return outputScript;
        }

        /// <summary>
        /// The smallest remediation variant: seven fixed arguments, {0} to {6}, ending with the
        /// property name and value to put, with plugin data from {7}.
        /// </summary>
        public string GeneratePSRemediationContentOnlyPut(FeatureType featureType, string sConfigurationItemName, ProviderInfo providerInfo,
                                                             string sPropertyName, object sPropertyValue, string sTemplateResourceName, params string[] pluginSpecificData)
        {
            log.Info(String.Format("Creating the Remediation PowerShell Script for feature \"{0}\" & application name \"{1}\"",
                                    featureType.ToString(), sConfigurationItemName));
            if (!bIsInstanceInitialized)
            {
                log.Error("Instance is not initialized");
                return null;
            }

            if (m_MIKPlugin == null)
            {
                log.Error("Policy undefined in MIK SDK");
                return null;
            }

            // Remediation content forms a part of the script payload
            string outputScript = null;
            try
            {
                string resourceContent = Resource.GetEmbeddedResourceStreamData(sTemplateResourceName);
                if (resourceContent == null)
                {
                    log.Error(string.Format("Unable to retrieve embedded resource remediation script \"{0}\"", sTemplateResourceName));
                    return null;
                }
                sConfigurationItemName = ConfirmToFolderNameConventions(sConfigurationItemName);
                string sLogFolder = GetClientLogFolder(sConfigurationItemName);

                // The property value is passed as an object, so String.Format renders it through
                // its ToString when filling {6}.
                var parameterList = new object[]
                {
		    sLogFolder, // Client Log folder
                    sConfigurationItemName,
                    providerInfo.sProviderNamespace,
                    providerInfo.sProviderClassName,
                    providerInfo.sProviderMethodName,
                    sPropertyName,
                    sPropertyValue
                };
                // Augment plugin specific data if any passed
                int baseParamLength = parameterList.Length;
                // Extras continue after {6}, so the first one becomes {7}.
                if (pluginSpecificData.Length > 0)
                {
                    Array.Resize(ref parameterList, parameterList.Length + pluginSpecificData.Length);
                    for (int index = 0; index < pluginSpecificData.Length; index++)
                    {
                        parameterList[baseParamLength + index] = pluginSpecificData[index];
                    }
                }
                outputScript = String.Format(resourceContent, parameterList);
            }
            catch (Exception ex)
            {
                LogService.GetInstance().Error(ex.Message);
                return null;
            }
            return outputScript;
        }

        /// <summary>
        /// Turns a list of file paths into three generated PowerShell blocks and fills them into
        /// the template as {6}, {7} and {8}. The raw property value is not passed. Plugin data
        /// starts at {9}.
        /// </summary>
        public string GeneratePSRemediationContentForFilesList(FeatureType featureType, string sConfigurationItemName, ProviderInfo providerInfo,
                                                             string sPropertyName, object sPropertyValue, string sTemplateResourceName, params string[] pluginSpecificData)
        {
            log.Info(String.Format("Creating the Remediation PowerShell Script for feature \"{0}\" & application name \"{1}\"",
                                    featureType.ToString(), sConfigurationItemName));
            if (!bIsInstanceInitialized)
            {
                log.Error("Instance is not initialized");
                return null;
            }

            if (m_MIKPlugin == null)
            {
                log.Error("Policy undefined in MIK SDK");
                return null;
            }

            // Remediation content forms a part of the script payload
            string outputScript = null;
            try
            {
                string resourceContent = Resource.GetEmbeddedResourceStreamData(sTemplateResourceName);
                if (resourceContent == null)
                {
                    log.Error(string.Format("Unable to retrieve embedded resource remediation script \"{0}\"", sTemplateResourceName));
                    return null;
                }

                // The sanitized item name feeds both the log folder and {1}, as in the other
                // generators.
                sConfigurationItemName = ConfirmToFolderNameConventions(sConfigurationItemName);
                string sLogFolder = GetClientLogFolder(sConfigurationItemName);

                // sPropertyValue must be a List<string>. Any other type throws
                // InvalidCastException, which the catch turns into null.
                var lstFilePaths = (List<string>)sPropertyValue;
                // A null list skips the template entirely and returns a fixed two-line script that
                // writes "0" and exits with code 0.
                if (lstFilePaths == null) return "Write - Output \"0\"" + Environment.NewLine + "[System.Environment]::Exit(0)"; ;
                // An empty list produces the same fixed script as a null list, so no template is
                // loaded into the output.
                if (lstFilePaths.Count == 0)
                {
                    return "Write - Output \"0\"" + Environment.NewLine + "[System.Environment]::Exit(0)";
                }


                // These three builders become placeholders {6}, {7} and {8}. Each builder gets
                // exactly one line per path, in list order.
                StringBuilder filesBuilder = new StringBuilder();
                StringBuilder encodePathsBuilder = new StringBuilder();
                StringBuilder instancePathsBuilder = new StringBuilder();

                // Numbering starts at 1, so the first path yields $filePath1 and $encodedPath1,
                // and the put_value entries reference the same numbers.
                int i = 1;

                // Writes a heading line to the script's $logFile before the per-path assignments;
                // $logFile must be defined by the template.
                filesBuilder.Append("echo \" ====================== Paths list ====================== \" | Out-File $logFile -Append");
                filesBuilder.AppendLine();

                // The encoded-path and instance blocks start with a bare carriage return, so their
                // first entry is not on the template line where the placeholder sits.
                encodePathsBuilder.Append("\r");

                instancePathsBuilder.Append("\r");

                foreach (var filePath in lstFilePaths)
                {
                    string currentFile = filePath;

                    // A null entry throws NullReferenceException, and an empty string makes Last()
                    // throw InvalidOperationException. Either way the catch returns null.
                    if (currentFile.Last() == '\\')
                    {
                        // Drops one trailing backslash, so "C:\Data\" becomes "C:\Data". A path
                        // ending in two backslashes keeps one.
                        currentFile = currentFile.Remove(currentFile.Length - 1);
                    }

                    // The path goes into a single-quoted literal, so PowerShell does not expand $
                    // inside it. Quotes are doubled first; for example, C:\it's becomes $filePath1
                    // = 'C:\it''s'.
                    filesBuilder.Append(string.Format("$filePath{0} = '{1}'", i, EscapePSSingleQuoted(currentFile)));
                    filesBuilder.AppendLine();

                    // The double-quoted echo lets PowerShell expand $filePath{i} at run time, so
                    // the logged path is the variable's value, not text written here.
                    filesBuilder.Append(string.Format("echo \"Path = $filePath{0}\" | Out-File $logFile -Append", i,currentFile));

                    // Encodes the path as Base64 over its UTF-16 bytes, keeping characters such as
                    // < or & out of the XML entry that references it. For i=2 this reads
                    // $filePath2 and sets $encodedPath2.
                    encodePathsBuilder.Append(string.Format("$encodedPath{0} = [Convert]::ToBase64String([Text.Encoding]::Unicode.GetBytes($filePath{0}))", i));

                    // {1} is the property name and {0} is the counter, so each entry names the
                    // same property with a different encoded variable.
                    instancePathsBuilder.Append(string.Format("<si:put_value name='{1}' interpretAs='string'>$encodedPath{0}</si:put_value>", i, sPropertyName));

                    // Every entry ends with CRLF in all three builders, keeping the blocks aligned
                    // one path per line.
                    filesBuilder.Append("\r\n");
                    encodePathsBuilder.Append("\r\n");
                    instancePathsBuilder.Append("\r\n");

                    i++;
                }
                // The three generated blocks take {6}, {7} and {8}, in place of a property value.
                var parameterList = new object[]
                {
                    sLogFolder, // Client Log folder
                    sConfigurationItemName,
                    providerInfo.sProviderNamespace,
                    providerInfo.sProviderClassName,
                    providerInfo.sProviderMethodName,
                    sPropertyName,
                    filesBuilder.ToString(),
                    encodePathsBuilder.ToString(),
                    instancePathsBuilder.ToString()
                };
                // Augment plugin specific data if any passed
                int baseParamLength = parameterList.Length;
                // With nine fixed arguments, plugin strings continue at {9}.
                if (pluginSpecificData.Length > 0)
                {
                    Array.Resize(ref parameterList, parameterList.Length + pluginSpecificData.Length);
                    for (int index = 0; index < pluginSpecificData.Length; index++)
                    {
                        parameterList[baseParamLength + index] = pluginSpecificData[index];
                    }
                }

                outputScript = String.Format(resourceContent, parameterList);
            }
            catch (Exception ex)
            {
                LogService.GetInstance().Error(ex.Message);
                return null;
            }
            return outputScript;
        }

        /*
        * The generated content is expected not to have any white space around after passing values into
        * the placeholders, since this would result in CI creation failures.
        */
        public string GenerateScheduleImageDownloadRemediationContent(
            FeatureType featureType, string sConfigurationItemName, ProviderInfo providerInfo, object sPropertyValue, object scheduleTime, object scheduleDays, string sTemplateResourceNameRemediationScript, params string[] pluginSpecificData)
        {
            // Same pattern as the other remediation generators, but fills the schedule time and
            // days as {5} and {6}. The values are inserted as given, with no trimming here.
            log.Info(String.Format("Creating the Remediation PowerShell Script for feature \"{0}\" & application name \"{1}\"", featureType.ToString(), sConfigurationItemName));
            if (!bIsInstanceInitialized)
            {
                log.Error("Instance is not initialized");
                return null;
            }

            string sRemediationResourceName = null;
            if (m_MIKPlugin == null)
            {
                log.Error("Policy undefined in MIK SDK");
                return null;
            }
            else
            {
                // The template comes from the argument, not from the plugin's remediation
                // property. The plugin must still be non-null to reach this point.
                sRemediationResourceName = sTemplateResourceNameRemediationScript;
            }

            // Remediation content forms a part of the script payload
            string outputScript = null;
            try
            {
                string resourceContent = Resource.GetEmbeddedResourceStreamData(sRemediationResourceName);
                if (resourceContent == null)
                {
                    log.Error(string.Format("Unable to retrieve embedded resource remediation script \"{0}\"", sRemediationResourceName));
                    return null;
                }
                sConfigurationItemName = ConfirmToFolderNameConventions(sConfigurationItemName);
                string sLogFolder = GetClientLogFolder(sConfigurationItemName);

                // Form a fixed Parameter List
                // {0} : Client Log folder
                // {1} : Application/Configuration Item (CI) name
                // {2} : Provider Namespace
                // {3} : Provider Class name
                // {4} : Property value
                // {5} : Schedule time
                // {6} : Schedule days
                var parameterList = new object[]
                {
                    sLogFolder, // Client Log folder
                    sConfigurationItemName,
                    providerInfo.sProviderNamespace,
                    providerInfo.sProviderClassName,
                    sPropertyValue,
                    scheduleTime,
                    scheduleDays
                };
                // Augment plugin specific data if any passed
                int baseParamLength = parameterList.Length;
                // Seven fixed arguments, so the first extra string becomes {7}.
                if (pluginSpecificData.Length > 0)
                {
                    Array.Resize(ref parameterList, parameterList.Length + pluginSpecificData.Length);
                    for (int index = 0; index < pluginSpecificData.Length; index++)
                    {
                        parameterList[baseParamLength + index] = pluginSpecificData[index];
                    }
                }

                // scheduleTime and scheduleDays are objects, so their ToString output is what
                // appears in the script.
                outputScript = String.Format(resourceContent, parameterList);
            }
            catch (Exception ex)
            {
                LogService.GetInstance().Error(ex.Message);
                return null;
            }
            return outputScript;
        }

        /*
         * Invalid characters: \ / : * ? " < > |
         */
        private string ConfirmToFolderNameConventions(string sLogFolder)
        {
            // Replaces each character in the class with a hyphen; the extra | signs inside the
            // class only repeat the pipe. Example: "App:1/2" becomes "App-1-2". A null name
            // throws, which callers catch and return null.
            return Regex.Replace(sLogFolder, @"[\\|*|/|:|?|""|<|>|\||]", "-");
        }

        /*
         * Doubles every PowerShell single-quote character so the value can be placed in a single-quoted literal
         */
        private static string EscapePSSingleQuoted(string sValue)
        {
            // $0$0 writes each matched quote twice, covering the ASCII quote and the three
            // typographic single quotes. Example: it’s becomes it’’s.
            return Regex.Replace(sValue, "['\u2018\u2019\u201A\u201B]", "$0$0");
        }

        private string GetClientLogFolder(string sConfigurationItemName)
        {
            string sLogFolder;
            // The check is ordinal and case-sensitive, so a registry value containing "$env:" in
            // lower case takes the literal-path branch.
            if (m_sPluginLogFolder.Contains("$Env:"))
            {
                // Builds a PowerShell concatenation. For the default root and item "CPU", this
                // gives $Env:ProgramData + '\IXVEVO\IXVEVO MIK\Logs' + '\CPU'.
                sLogFolder = m_sPluginLogFolder + " + '\\" + EscapePSSingleQuoted(sConfigurationItemName) + "'";
            }
            else
            {
                // Wraps the whole path in one single-quoted literal; for example, root D:\Logs and
                // item CPU give 'D:\Logs\CPU'. The root is quote-escaped here, but in the
                // environment branch it is used verbatim.
                sLogFolder = "'" + EscapePSSingleQuoted(m_sPluginLogFolder) + "\\" + EscapePSSingleQuoted(sConfigurationItemName) + "'";
            }

            // The result is PowerShell source text, already quoted, so templates place {0} where
            // an expression is expected, without adding quotes of their own.
            return sLogFolder;
        }
    }
}
