// Stand-in for the systems-management server's SDK: the in-memory site behind the stand-in's
// connections, not the real product. It keeps the instances per class, answers the plain
// "SELECT ... FROM <class> [WHERE <prop> = '<value>' [AND ...]]" queries and "<class>.<key>=<value>,..."
// object paths, and runs the one server method the code calls (SMS_TaskSequencePackage.SetSequence).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.ConfigurationManagement.ApplicationManagement;
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;

namespace Microsoft.ConfigurationManagement.ManagementProvider
{
    internal class SiteStore
    {
        /// <summary>
        /// Sites live in this static map only for the life of the process, keyed by server name
        /// without regard to case, so nothing outlasts the process, unlike a site server's
        /// database.
        /// </summary>
        static readonly Dictionary<string, SiteStore> sites = new Dictionary<string, SiteStore>(StringComparer.OrdinalIgnoreCase);

        // Key properties the server assigns when a new instance of the class is saved.
        static readonly Dictionary<string, string> generatedKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "SMS_Collection", "CollectionID" }, { "SMS_TaskSequencePackage", "PackageID" }, { "SMS_ObjectContentInfo", "PackageID" },
            { "SMS_Query", "QueryID" }, { "SMS_ClientSettings", "SettingsID" }, { "SMS_ConfigurationItem", "CI_ID" },
            { "SMS_Application", "CI_ID" }, { "SMS_BaselineAssignment", "AssignmentID" }, { "SMS_ApplicationAssignment", "AssignmentID" },
            { "SMS_ClientSettingsAssignment", "AssignmentID" }
        };

        /// <summary>
        /// Only a single-class SELECT with an optional WHERE of equality tests joined by AND is
        /// accepted; joins, OR, LIKE and other WQL operators raise SmsException here, though the
        /// real provider answers them.
        /// </summary>
        static readonly Regex selectPattern = new Regex(@"^\s*select\s+.+?\s+from\s+(\w+)(?:\s+where\s+(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex pathPattern = new Regex(@"^\s*(\w+)\.(.+?)\s*$", RegexOptions.Singleline);
        static readonly Regex conditionPattern = new Regex(@"\G\s*(?:\w+\.)?(\w+)\s*=\s*(?:'((?:[^'\\]|\\.)*)'|([^\s,']+))\s*(and\b|,|$)", RegexOptions.IgnoreCase);

        readonly Dictionary<string, List<Dictionary<string, object>>> classes = new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);
        int lastId = 16777216;

        internal readonly string ScopeId = "ScopeId_" + Guid.NewGuid().ToString("D").ToUpperInvariant();
        internal readonly Dictionary<string, ConfigurationItem> Items = new Dictionary<string, ConfigurationItem>(); // by ModelName
        internal readonly Dictionary<string, Application> Applications = new Dictionary<string, Application>(); // by ModelName

        internal static SiteStore ForServer(string server)
        {
            lock (sites)
            {
                SiteStore store;
                if (!sites.TryGetValue(server ?? "", out store))
                    sites[server ?? ""] = store = new SiteStore();
                return store;
            }
        }

        internal string SiteCode
        {
            get
            {
                lock (this)
                    return Rows("SMS_ProviderLocation").Select(r => Convert.ToString(Value(r, "SiteCode"))).FirstOrDefault();
            }
        }

        List<Dictionary<string, object>> Rows(string className)
        {
            List<Dictionary<string, object>> rows;
            if (!classes.TryGetValue(className, out rows))
                classes[className] = rows = new List<Dictionary<string, object>>();
            return rows;
        }

        static object Value(Dictionary<string, object> row, string name)
        {
            object value;
            row.TryGetValue(name, out value);
            return value;
        }

        internal object NewId(string keyName)
        {
            int id = ++lastId;
            if (keyName == "PackageID" || keyName == "CollectionID" || keyName == "QueryID")
                return (SiteCode ?? "SMS") + (id & 0xFFFFF).ToString("X5");
            return id;
        }

        internal void Put(IResultObject instance)
        {
            if (instance.Embedded)
                return; // embedded objects are saved with the instance that holds them
            lock (this)
            {
                if (instance.Row == null)
                {
                    string key;
                    if (generatedKeys.TryGetValue(instance.ClassName, out key) && Value(instance.Properties, key) == null)
                        instance.Properties[key] = NewId(key);
                    instance.Row = IResultObject.NewPropertySet();
                    Rows(instance.ClassName).Add(instance.Row);
                }
                instance.Row.Clear();
                foreach (KeyValuePair<string, object> property in IResultObject.Copy(instance.Properties))
                    instance.Row[property.Key] = property.Value;
            }
        }

        internal void Get(IResultObject instance)
        {
            lock (this)
            {
                if (instance.Row == null || !Rows(instance.ClassName).Contains(instance.Row))
                    throw new SmsException(String.Format("The {0} instance is not stored on the site", instance.ClassName));
                instance.Properties = IResultObject.Copy(instance.Row);
            }
        }

        internal void Delete(IResultObject instance)
        {
            lock (this)
            {
                if (instance.Row == null || !Rows(instance.ClassName).Remove(instance.Row))
                    throw new SmsException(String.Format("The {0} instance is not stored on the site", instance.ClassName));
                instance.Row = null;
            }
        }

        IResultObject Load(ConnectionManagerBase connection, string className, Dictionary<string, object> row)
            => new WqlResultObject(connection, className, false) { Row = row, Properties = IResultObject.Copy(row) };

        List<IResultObject> Find(ConnectionManagerBase connection, string className, List<KeyValuePair<string, string>> conditions)
        {
            lock (this)
                return Rows(className).Where(row => conditions.All(c => Matches(Value(row, c.Key), c.Value)))
                                      .Select(row => Load(connection, className, row)).ToList();
        }

        static bool Matches(object stored, string value)
        {
            if (stored is bool)
                return value == ((bool)stored ? "1" : "0") || String.Equals(value, stored.ToString(), StringComparison.OrdinalIgnoreCase);
            return stored != null && String.Equals(Convert.ToString(stored, CultureInfo.InvariantCulture), value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Parses "<prop> = <value>" pairs joined by AND (a query) or by commas (an object path).</summary>
        static List<KeyValuePair<string, string>> ParseConditions(string text)
        {
            List<KeyValuePair<string, string>> conditions = new List<KeyValuePair<string, string>>();
            int position = 0;
            while (text != null)
            {
                Match match = conditionPattern.Match(text, position);
                if (!match.Success)
                    throw new SmsException(String.Format("Unsupported condition \"{0}\"", text));
                string value = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
                conditions.Add(new KeyValuePair<string, string>(match.Groups[1].Value, Regex.Replace(value, @"\\(.)", "$1")));
                position = match.Index + match.Length;
                if (match.Groups[4].Length == 0)
                    break;
            }
            return conditions;
        }

        internal IResultObject Query(ConnectionManagerBase connection, string query)
        {
            Match match = selectPattern.Match(query ?? "");
            if (!match.Success)
                throw new SmsException(String.Format("Unsupported query \"{0}\"", query));
            List<KeyValuePair<string, string>> conditions = ParseConditions(match.Groups[2].Success ? match.Groups[2].Value : null);
            return new WqlQueryResultsObject(connection, Find(connection, match.Groups[1].Value, conditions));
        }

        internal IResultObject GetInstance(ConnectionManagerBase connection, string objectPath)
        {
            Match match = pathPattern.Match(objectPath ?? "");
            if (!match.Success)
                throw new SmsException(String.Format("Invalid object path \"{0}\"", objectPath));
            IResultObject instance = Find(connection, match.Groups[1].Value, ParseConditions(match.Groups[2].Value)).FirstOrDefault();
            if (instance == null)
                throw new SmsException(String.Format("No instance at \"{0}\"", objectPath));
            return instance;
        }

        internal IResultObject ExecuteMethod(ConnectionManagerBase connection, string className, string methodName, Dictionary<string, object> methodParameters)
        {
            // Only SetSequence on SMS_TaskSequencePackage runs here; any other class or method
            // throws SmsException, whereas the real provider runs the methods its classes define.
            if (!String.Equals(className, "SMS_TaskSequencePackage", StringComparison.OrdinalIgnoreCase) || methodName != "SetSequence")
                throw new SmsException(String.Format("The method {0}.{1} is not available on this site", className, methodName));

            // Stores the sequence in the package (saving a new package first) and returns its path.
            IResultObject package = (IResultObject)methodParameters["TaskSequencePackage"];
            package.SetSingleItem("Sequence", ((IResultObject)methodParameters["TaskSequence"]).Clone());
            package.Put();
            IResultObject result = new WqlResultObject(connection, "__PARAMETERS", true);
            result["SavedTaskSequencePackagePath"].StringValue = String.Format("SMS_TaskSequencePackage.PackageID=\"{0}\"", package["PackageID"].StringValue);
            return result;
        }

        /// <summary>Keeps the SMS_ConfigurationItem row of a stored configuration item up to date.</summary>
        internal void StoreItem(ConnectionManagerBase connection, ConfigurationItem item)
        {
            lock (this)
            {
                item.Version++;
                Items[item.ModelName] = item;
                List<KeyValuePair<string, string>> key = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("ModelName", item.ModelName) };
                IResultObject row = Find(connection, "SMS_ConfigurationItem", key).FirstOrDefault() ?? connection.CreateInstance("SMS_ConfigurationItem");
                row["ModelName"].StringValue = item.ModelName;
                row["LocalizedDisplayName"].StringValue = item.Name;
                row["CI_UniqueID"].StringValue = String.Format("{0}/{1}/{2}", item.AuthoringScopeId, item.LogicalName, item.Version);
                row["CIVersion"].IntegerValue = item.Version;
                row["CIType_ID"].IntegerValue = item.Type == ConfigurationItemType.Baseline ? 2 : 3;
                row["IsLatest"].BooleanValue = true;
                Put(row);
            }
        }
    }
}
