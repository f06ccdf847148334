using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Text;

using IXVEVO.Server.MIK.Common;
using IXVEVO.Server.MIK.Logger;

namespace IXVEVO.Server.MIK.SDKCore
{
    /// <summary>
    /// Class which provides the interface methods which abstracts the logic of connecting to SCCM server
    /// Also provides methods to filter the policies list based on criteria
    /// </summary>
    public class MIKSCCM
    {
        /// <summary>
        /// Set only when the caller hands in a console connection. CloseConnection uses it to
        /// decide ownership: when it is non-null the connection belongs to the caller and is never
        /// closed here.
        /// </summary>
        protected ConnectionManagerBase m_ConnectionManager = null;
        /// <summary>
        /// Guards every query and store method. OpenConnection returns SUCCESS at once while it is
        /// true, so a second call never reconnects.
        /// </summary>
        public bool m_bIsConnected = false;

        private string m_sSiteServerName;
        private string m_sSiteServerCode;
        protected WqlConnectionManager m_SCCMConnection = null;

        // log from the singleton
        private static ILogger log = null;

        // Constructor
        public MIKSCCM(ConnectionManagerBase connectionManager = null)
        {
            // The logger is static and reassigned by every constructor call, so all instances
            // share whichever logger was fetched last.
            log = LogService.GetInstance();

            m_ConnectionManager = connectionManager;
        }

        // Destructor
        ~MIKSCCM()
        {
            // To make sure the connection is closed before the object is destroyed
            CloseConnection();
        }

        /// <summary>
        /// Retrieve the object which has the established connection with SCCM server
        /// </summary>
        /// <returns>WqlConnectionManager</returns>
        public ConnectionManagerBase GetConnectionObject()
        {
            return m_SCCMConnection;
        }

        /// <summary>
        /// Retrieve the site server name of the connection
        /// </summary>
        /// <returns>Returns the site server name</returns>
        public string GetSiteServerName()
        {
            return m_sSiteServerName;
        }

        /// <summary>
        /// Retrieve the site code of the connection
        /// </summary>
        /// <returns>Returns the site code</returns>
        public string GetSiteServerCode()
        {
            return m_sSiteServerCode;
        }

        /// <summary>
        /// Establish connection with the sccm server and set the class level variable accordingly
        /// </summary>
        /// <returns>ReturnType</returns>
        public ReturnType OpenConnection()
        {
            // The first path reuses the connection object passed in. Its cast throws when that
            // object is not a WqlConnectionManager, and the catch below then falls through to the
            // registry path.
            if (m_bIsConnected == false)
            {
                try
                {
                    // MIK is being run on the console is determined by whether we were passed a connection object
                    // or if there is a SCCM driver letter for a drive currently connected.
                    log.Info(String.Format("Retrieving SCCM Connection Object from SmsCustomDialog ConnectionManager property"));
                    if (m_ConnectionManager != null)
                    {
                        // The cast must be assigned before the two lookups below, because
                        // GetConnectionInfoFromConnectionObject reads m_SCCMConnection and returns
                        // null while it is unset.
                        m_SCCMConnection = (WqlConnectionManager)m_ConnectionManager;
                        m_sSiteServerName = GetConnectionInfoFromConnectionObject("ServerName");
                        m_sSiteServerCode = GetConnectionInfoFromConnectionObject("ConnectedSiteCode");

                        log.Info(String.Format("\tSite Server Name = {0}, Site Server Code = {1}", this.m_sSiteServerName, this.m_sSiteServerCode));
                        m_bIsConnected = true;
                        return ReturnType.SUCCESS;
                    }
                    else
                        log.Error(String.Format("m_ConnectionManager = null"));
                }
                catch (Exception e)
                {
                    log.Error("Unable to retrieve SCCM Connection Object from SmsCustomDialog ConnectionManager property. Retrying by reading values from registry", e);
                }
            }

            // This is reached when no connection manager was passed in or the console path threw.
            // A null manager only logs and falls through here rather than failing.
            if (m_bIsConnected == false)
            {
                try
                {
                    log.Info(String.Format("Retrieving the SCCM site server details from registry"));

                    m_sSiteServerName = GetConnectionInfoFromRegistry("ServerName");
                    m_sSiteServerCode = GetConnectionInfoFromRegistry("SiteCode");

                    // Both values must be present. A missing registry value for either one ends
                    // the attempt before any network connect is tried.
                    if (m_sSiteServerName == null || m_sSiteServerCode == null)
                    {
                        log.Error(String.Format("Unable to retrieve the SCCM site server details"));
                        return ReturnType.FAILED;
                    }

                    log.Info(String.Format("\tSite Server Name = {0}, Site Server Code = {1}", this.m_sSiteServerName, this.m_sSiteServerCode));

                    // Establish the connection to SCCM server -  Using the SCCM Providers Assembly - Microsoft.ConfigurationManagement.ManagementProvider.dll
                    log.Info(String.Format("Trying to connect to \"{0}\" server", this.m_sSiteServerName));
                    m_SCCMConnection = new WqlConnectionManager();
                    // A new connection is opened only on this path, so only this path leaves a
                    // connection that CloseConnection must close itself.
                    m_SCCMConnection.Connect(m_sSiteServerName);
                    m_bIsConnected = true;

                    log.Info(String.Format("Successfully connected to \"{0}\" server", this.m_sSiteServerName));

                    return ReturnType.SUCCESS;

                }
                catch (SmsException exc)
                {
                    log.Error("Failed to connect with error", exc);
                    return ReturnType.FAILED;
                }
                catch (UnauthorizedAccessException exc)
                {
                    log.Error("Failed to authenticate with error", exc);
                    return ReturnType.FAILED;
                }
                catch (Exception exc)
                {
                    log.Error("Failed to connect with error", exc);
                    return ReturnType.FAILED;
                }
            }
            else
                return ReturnType.SUCCESS;
        }

        /// <summary>
        /// Called to close the established connection to SCCM server
        /// </summary>
        public void CloseConnection()
        {
            if (m_bIsConnected == true)
            {
                // A connection passed in by the caller is left open and only the reference is
                // dropped. Only a connection opened from the registry details is closed here.
                if (m_ConnectionManager == null)
                {
                    log.Info(String.Format("Closing the SCCM Connection"));
                    m_SCCMConnection.Close();
                }

                m_SCCMConnection = null;

                m_bIsConnected = false;
            }
        }

        /// <summary>
        /// Read a site server connection value from the registry
        /// </summary>
        /// <returns>Returns the registry value</returns>
        public dynamic GetConnectionInfoFromRegistry(string sValueName)
        {
            // siteserver name is available under the registry key HKCU\Software\Microsoft\ConfigMgr10\AdminUI\MRU\1 with
            // named value "ServerName and "SiteCode"
            return WinRegistry.Read(RegistryHive.CurrentUser,
                                                      "Software\\Microsoft\\ConfigMgr10\\AdminUI\\MRU\\1",
                                                      sValueName);
        }

        /// <summary>
        /// Query the connection for site server name and site code
        /// </summary>
        /// <returns>Returns the named value of the connection</returns>
        public dynamic GetConnectionInfoFromConnectionObject(string sValueName)
        {
            // Returns null before a connection object exists, so OpenConnection stores null names
            // when the passed-in object lacks these keys.
            if (m_SCCMConnection != null)
                return m_SCCMConnection.NamedValueDictionary[sValueName];
            else
                return null;
        }

        // Escape a value for use inside a quoted WQL string literal
        private static string EscapeWqlString(string value)
        {
            if (value == null)
                return value;
            // Backslashes are doubled first. If quotes were escaped first, their added backslash
            // would be doubled again; for example, O'Brien must become O\'Brien, not O\\'Brien.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Method which creates the query object to query SCCM server for populating the collection
        /// </summary>
        /// <param name="query">query string to filter the MIK Policies</param>
        /// <returns>IResultObject</returns>
        private IResultObject CreateQuery(string query)
        {
            if (m_bIsConnected == true)
            {
                try
                {
                    // The query is saved as a server-side SMS_Query instance. Every caller must
                    // therefore Delete it afterwards or it stays on the site server.
                    IResultObject queryObject = m_SCCMConnection.CreateInstance("SMS_Query");
                    queryObject["Expression"].StringValue = query;
                    queryObject.Put();
                    // Get re-reads the instance after Put, so the Expression returned is the value
                    // the server stored.
                    queryObject.Get();
                    return queryObject;
                }
                catch (SmsException sms)
                {
                    log.Error("Exception occurred. Failed to run the query", sms);
                    throw sms;
                }
            }
            else
                return null;
        }

        // Public function to generate query results based on input
        public IResultObject RunQuery(string query)
        {
            try
            {
                IResultObject queryResult = null;

                // Construct an "SMS_Query" instance.
                IResultObject queryObject = CreateQuery(query);

                // Execute the query
                if (m_bIsConnected == true)
                {
                    try
                    {
                        // The expression is run from the stored instance, not from the input
                        // string.
                        queryResult = m_SCCMConnection.QueryProcessor.ExecuteQuery(queryObject["Expression"].StringValue);
                    }
                    catch (SmsException sms)
                    {
                        // The temporary SMS_Query instance is deleted before rethrowing, so a
                        // failed execute leaves nothing behind.
                        queryObject.Delete();
                        log.Error("Exception occurred. Failed to run the query", sms);
                        throw sms;
                    }
                }
                queryObject.Delete();
                return queryResult;

            }
            catch (Exception)
            {
                // Every failure, including a missing connection, is flattened to null. Callers
                // that enumerate the result without a null check then throw, and their own catch
                // blocks report it as FAILED.
                return null;
            }
        }

        // Function to store the password in the collection on the site server
        public MIKResult StorePasswordInSMSCollection(string base64Password, string collectionName)
        {
            if (m_bIsConnected == true)
            {
                try
                {
                    string collectionID = "";
                    // Build up the WQL query and execute the query.
                    string querySql = String.Format("select * from SMS_Collection where Name = '{0}'", EscapeWqlString(collectionName));
                    IResultObject query = RunQuery(querySql);

                    // Only the first matching collection is used. If several collections share a
                    // name, which one is picked depends on the order the server returns them in.
                    foreach (IResultObject obj in query)
                    {
                        collectionID = obj["CollectionID"].StringValue;
                        break;
                    }
                    if (collectionID.Equals(""))
                    {
                        log.Error(String.Format("Cannot store password. Invalid collection name \"{0}\"", collectionName));
                        return MIKResult.INVALID_COLLECTION_POOL;
                    }

                    // The full instance is fetched by key because the query results may not
                    // include lazy properties such as ISVData, which is needed before writing.
                    IResultObject colObject = m_SCCMConnection.GetInstance(String.Format("SMS_Collection.CollectionID='{0}'", collectionID));
                    byte[] bytebase64Password;
                    // The value is expected to be base64 already, so its ASCII bytes match its
                    // characters one to one. For example, "QUJD" becomes 4 bytes and ISVDataSize
                    // is set to 4.
                    bytebase64Password = System.Text.Encoding.ASCII.GetBytes(base64Password);
                    colObject["ISVData"].ByteArrayValue = bytebase64Password;
                    // The size is stored next to the bytes and kept equal to the array length.
                    colObject["ISVDataSize"].IntegerValue = bytebase64Password.Length;
                    colObject.Put();
                }
                catch (Exception e)
                {
                    log.Error(String.Format("Exception occurred"), e);
                    return MIKResult.FAILED;
                }
            }
            else
            {
                log.Error(String.Format("Unable to store password as no connection found to SCCM server"));
                return MIKResult.FAILED;
            }
            return MIKResult.SUCCESS;
        }

        /// <summary>
        /// Making this as public so it can be unit tested without impacting production code
        /// </summary>
        /// <param name="base64Password"></param>
        /// <param name="collectionName"></param>
        /// <returns></returns>
        public MIKResult RetrievePasswordFromSMSCollection(ref string base64Password, string collectionName)
        {
            if (m_bIsConnected == true)
            {
                try
                {
                    string collectionID = "";
                    // Build up the WQL query and execute the query.
                    string querySql = String.Format("select * from SMS_Collection where Name = '{0}'", EscapeWqlString(collectionName));
                    IResultObject query = RunQuery(querySql);

                    foreach (IResultObject obj in query)
                    {
                        collectionID = obj["CollectionID"].StringValue;
                        break;
                    }
                    if (collectionID.Equals(""))
                    {
                        log.Error(String.Format("Password not yet stored for the collection. Invalid collection name \"{0}\"", collectionName));
                        return MIKResult.INVALID_COLLECTION_POOL;
                    }

                    IResultObject colObject = m_SCCMConnection.GetInstance(String.Format("SMS_Collection.CollectionID='{0}'", collectionID));

                    // ISVDataSize is read but not used here. The decoded length comes only from
                    // the byte array.
                    byte[] storedPassword = colObject["ISVData"].ByteArrayValue;
                    int size = colObject["ISVDataSize"].IntegerValue;

                    if (storedPassword != null && storedPassword.Length != 0)
                    {
                        System.Text.UTF8Encoding encode = new System.Text.UTF8Encoding();
                        // The bytes were written as ASCII, and ASCII is a subset of UTF-8, so this
                        // decoding returns the same base64 text.
                        base64Password = encode.GetString(storedPassword);

                        return MIKResult.SUCCESS;
                    }
                    else
                    {
                        log.Error(String.Format("Password not yet set for the collection \"{0}\"", collectionName));
                        return MIKResult.BIOS_PASSWORD_NOT_YET_SET;
                    }

                }
                catch (Exception e)
                {
                    log.Error(String.Format("Exception occurred"), e);
                    return MIKResult.FAILED;
                }
            }
            else
            {
                log.Error(String.Format("Unable to retrieve the stored password as no connection found to SCCM server"));
                return MIKResult.FAILED;
            }
        }

        public MIKResult StorePropertyInSiteControlFile(string propertyName, string propertyValue)
        {
            try
            {
                // Build up the WQL query and execute the query.
                string querySql = String.Format("SELECT * FROM SMS_SCI_ClientComp WHERE ClientComponentName = 'Client Agent' AND SiteCode = '{0}'", EscapeWqlString(m_sSiteServerCode));

                Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlQueryResultsObject queryResults = GetConnectionObject().QueryProcessor.ExecuteQuery(querySql) as Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlQueryResultsObject;

                foreach (IResultObject result in queryResults)
                {
                    // If value string is empty, it means we just need to delete the named property in SCF
                    if ("".Equals(propertyValue))
                    {
                        bool res = WriteScfEmbeddedProperty(result, propertyName, 0, propertyValue, "");
                        if (res == false)
                        {
                            return MIKResult.FAILED;
                        }

                        // Now remove the property
                        Dictionary<string, IResultObject> dict = result.EmbeddedProperties;
                        // A second Put is needed because WriteScfEmbeddedProperty already saved
                        // the reset value. Removing the key changes the object again.
                        dict.Remove(propertyName);
                        result.EmbeddedProperties = dict;
                        result.Put();
                    }
                    else
                    {
                        // Value 1 marks a set property. RetrievePropertyInSiteControlFile treats
                        // only Value 1 as holding a valid Value1.
                        bool res = WriteScfEmbeddedProperty(result, propertyName, 1, propertyValue, "");
                        if (res == false)
                        {
                            return MIKResult.FAILED;
                        }
                    }
                }
            }
            catch (SmsException ex)
            {
                log.Error("Failed to write Site Control File property: ", ex);
                // Every SDK failure is reported as insufficient privileges, even when the cause is
                // something else.
                throw new MIKInSufficientPrivilegesException();
            }

            return MIKResult.SUCCESS;
        }

        public MIKResult RetrievePropertyInSiteControlFile(string propertyName, ref string propertyValue)
        {
            try
            {
                // Build up the WQL query and execute the query.
                string querySql = String.Format("SELECT * FROM SMS_SCI_ClientComp WHERE ClientComponentName = 'Client Agent' AND SiteCode = '{0}'", EscapeWqlString(m_sSiteServerCode));

                Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlQueryResultsObject queryResults = GetConnectionObject().QueryProcessor.ExecuteQuery(querySql) as Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlQueryResultsObject;

                // Only the first client component row decides the result, because every branch
                // inside returns.
                foreach (IResultObject result in queryResults)
                {
                    int Value = 0;
                    string Value1 = "";
                    string Value2 = "";

                    bool ret = GetScfEmbeddedProperty(result, propertyName, ref Value, ref Value1, ref Value2);
                    if (ret)
                    {
                        // A property that exists with Value 0 is treated as unset and returns
                        // FAILED.
                        if (Value == 1)
                        {
                            propertyValue = Value1;
                            return MIKResult.SUCCESS;
                        }
                        else
                            return MIKResult.FAILED;
                    }
                    else
                        return MIKResult.FAILED;
                }
            }
            catch (SmsException ex)
            {
                log.Error("Failed to read Site Control File property: ", ex);
                throw new MIKInSufficientPrivilegesException();
            }

            // SUCCESS with propertyValue unchanged when the query returns no rows. Callers cannot
            // tell this from a real read.
            return MIKResult.SUCCESS;
        }

        /// <summary>
        /// Rerieve the Site Control File property stored in the site server. This function does the same actions
        /// as the ReferenceConfigurationManagerGroup.GetProperty() does, but with enhanced exception handling
        /// </summary>
        /// <param name="resource"></param>
        /// <param name="propertyName"></param>
        /// <param name="value"></param>
        /// <param name="value1"></param>
        /// <param name="value2"></param>
        /// <returns></returns>
        public bool GetScfEmbeddedProperty(IResultObject resource, string propertyName, ref int value, ref string value1, ref string value2)
        {
            // The outputs are reset first, so a missing property never leaves the caller's old
            // values in place.
            value = 0;
            value1 = "";
            value2 = "";
            try
            {
                if (resource.EmbeddedProperties.ContainsKey(propertyName))
                {
                    value = resource.EmbeddedProperties[propertyName]["Value"].IntegerValue;
                    value1 = resource.EmbeddedProperties[propertyName]["Value1"].StringValue;
                    value2 = resource.EmbeddedProperties[propertyName]["Value2"].StringValue;
                    return true;
                }
            }
            catch (SmsException ex)
            {
                log.Error("Error while retrieving the property: ", ex);
                throw new MIKInSufficientPrivilegesException();
            }

            return false;
        }

        /// <summary>
        /// Store the Site Control File property stored in the site server. This function does the same actions
        /// as the ReferenceConfigurationManagerGroup.SetProperty() does, but with enhanced exception handling
        /// </summary>
        /// <param name="resource"></param>
        /// <param name="propertyName"></param>
        /// <param name="value"></param>
        /// <param name="value1"></param>
        /// <param name="value2"></param>
        /// <returns></returns>
        public bool WriteScfEmbeddedProperty(IResultObject resource, string propertyName, int value, string value1, string value2)
        {
            try
            {
                // The dictionary is changed and then assigned back, because the change only
                // reaches the resource through that assignment before Put.
                Dictionary<string, IResultObject> embeddedPropertyList = resource.EmbeddedProperties;
                IResultObject prop;

                if (embeddedPropertyList.ContainsKey(propertyName))
                {
                    prop = embeddedPropertyList[propertyName];
                }
                else
                {
                    ConnectionManagerBase connection = resource.ConnectionManager;
                    prop = connection.CreateEmbeddedObjectInstance("SMS_EmbeddedProperty");
                    embeddedPropertyList.Add(propertyName, prop);
                }

                // PropertyName is set even on an existing entry, which keeps it equal to the
                // dictionary key.
                prop["PropertyName"].StringValue = propertyName;
                prop["Value"].IntegerValue = value;
                prop["Value1"].StringValue = value1;
                prop["Value2"].StringValue = value2;

                resource.EmbeddedProperties = embeddedPropertyList;

                // Every call saves to the server at once, so each property write is a separate
                // round trip.
                resource.Put();
            }
            catch (SmsException ex)
            {
                log.Error("Failed to write property: ", ex);
                throw new MIKInSufficientPrivilegesException();
            }

            // Returns true on every path that does not throw, so the false checks in callers never
            // trigger.
            return true;
        }
    }
}
