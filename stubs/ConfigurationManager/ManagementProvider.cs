// Stand-in for the systems-management server's SDK (ManagementProvider): a plain in-memory
// replacement of the server's provider, not the real product. The instances the code creates are
// kept per server name in SiteStore and given back by GetInstance, ExecuteQuery and ExecuteMethod.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;

namespace Microsoft.ConfigurationManagement.ManagementProvider
{
    public class SmsException : Exception
    {
        public SmsException(string message) : base(message) { }
    }

    public abstract class QueryProcessorBase
    {
        public abstract IResultObject ExecuteQuery(string query);
    }

    /// <summary>A connection to one site; Connect (WqlConnectionManager) binds it to the site's store.</summary>
    public abstract class ConnectionManagerBase
    {
        internal SiteStore site;

        public Dictionary<string, object> NamedValueDictionary { get; } = new Dictionary<string, object>();

        internal SiteStore Site
        {
            get
            {
                if (site == null)
                    throw new SmsException("The connection is not connected to a site server");
                return site;
            }
        }

        public QueryProcessorBase QueryProcessor => new WqlQueryProcessor(this);

        public IResultObject CreateInstance(string className) => new WqlResultObject(this, className, false);

        public IResultObject CreateEmbeddedObjectInstance(string className) => new WqlResultObject(this, className, true);

        public IResultObject GetInstance(string objectPath) => Site.GetInstance(this, objectPath);

        public IResultObject ExecuteMethod(string className, string methodName, Dictionary<string, object> methodParameters)
            => Site.ExecuteMethod(this, className, methodName, methodParameters);

        /// <summary>
        /// Close only unbinds this connection from the in-memory site, after which any site access
        /// throws SmsException; the real connection manager closes its connection to the provider.
        /// </summary>
        public void Close() => site = null;
    }

    /// <summary>One instance (or, for query results, a list of instances) of a server class.</summary>
    public abstract class IResultObject : IEnumerable, IDisposable
    {
        const string EmbeddedKey = "EmbeddedProperties";
        internal Dictionary<string, object> Properties = NewPropertySet();
        internal Dictionary<string, object> Row; // the stored copy this object was read from or saved to
        internal readonly string ClassName;
        internal readonly bool Embedded;

        internal IResultObject(ConnectionManagerBase connection, string className, bool embedded)
        {
            ConnectionManager = connection;
            ClassName = className;
            Embedded = embedded;
        }

        public ConnectionManagerBase ConnectionManager { get; }

        public ResultProperty this[string name] => new ResultProperty(Properties, name);

        /// <summary>The plain (non-object) properties as strings.</summary>
        public Dictionary<string, string> PropertyList =>
            Properties.Where(p => !(p.Value is IEnumerable) || p.Value is string)
                      .ToDictionary(p => p.Key, p => Convert.ToString(p.Value, CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, IResultObject> EmbeddedProperties
        {
            get
            {
                object value;
                if (!Properties.TryGetValue(EmbeddedKey, out value))
                    Properties[EmbeddedKey] = value = new Dictionary<string, IResultObject>();
                return (Dictionary<string, IResultObject>)value;
            }
            set { Properties[EmbeddedKey] = value; }
        }

        public List<IResultObject> GetArrayItems(string name)
        {
            object value;
            return Properties.TryGetValue(name, out value) ? new List<IResultObject>((List<IResultObject>)value) : new List<IResultObject>();
        }

        public void SetArrayItems(string name, List<IResultObject> items) => Properties[name] = new List<IResultObject>(items);

        public IResultObject GetSingleItem(string name)
        {
            object value;
            return Properties.TryGetValue(name, out value) ? (IResultObject)value : null;
        }

        public void SetSingleItem(string name, IResultObject item) => Properties[name] = item;

        /// <summary>
        /// Put writes a deep copy into the in-memory site kept per server name instead of saving to
        /// a site server's provider, so later edits to this object stay unstored until the next
        /// Put.
        /// </summary>
        public void Put() => ConnectionManager.Site.Put(this);

        /// <summary>
        /// Get reloads from that stored copy and throws SmsException when this object was never put
        /// or has been deleted, instead of rereading the instance from the provider.
        /// </summary>
        public void Get() => ConnectionManager.Site.Get(this);

        public void Delete() => ConnectionManager.Site.Delete(this);

        public void Dispose() { }

        public virtual IEnumerator GetEnumerator() { yield break; }

        internal IResultObject Clone() => new WqlResultObject(ConnectionManager, ClassName, Embedded) { Properties = Copy(Properties) };

        internal static Dictionary<string, object> NewPropertySet() => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Copies a property set, with its embedded objects, so a stored copy never shares state.</summary>
        internal static Dictionary<string, object> Copy(Dictionary<string, object> source)
        {
            Dictionary<string, object> copy = NewPropertySet();
            foreach (KeyValuePair<string, object> property in source)
            {
                object value = property.Value;
                if (value is IResultObject)
                    value = ((IResultObject)value).Clone();
                else if (value is List<IResultObject>)
                    value = ((List<IResultObject>)value).Select(item => item.Clone()).ToList();
                else if (value is Dictionary<string, IResultObject>)
                    value = ((Dictionary<string, IResultObject>)value).ToDictionary(e => e.Key, e => e.Value.Clone());
                else if (value is Array)
                    value = ((Array)value).Clone();
                copy[property.Key] = value;
            }
            return copy;
        }
    }

    /// <summary>Typed access to one property of an instance.</summary>
    public class ResultProperty
    {
        readonly Dictionary<string, object> properties;
        readonly string name;

        internal ResultProperty(Dictionary<string, object> properties, string name)
        {
            this.properties = properties;
            this.name = name;
        }

        object Value
        {
            get
            {
                object value;
                properties.TryGetValue(name, out value);
                return value;
            }
            set { properties[name] = value; }
        }

        public string StringValue { get { return Value == null ? null : Convert.ToString(Value, CultureInfo.InvariantCulture); } set { Value = value; } }
        public int IntegerValue { get { return Value == null ? 0 : Convert.ToInt32(Value, CultureInfo.InvariantCulture); } set { Value = value; } }
        public long LongValue { get { return Value == null ? 0 : Convert.ToInt64(Value, CultureInfo.InvariantCulture); } set { Value = value; } }
        public bool BooleanValue { get { return Value != null && Convert.ToBoolean(Value, CultureInfo.InvariantCulture); } set { Value = value; } }
        public DateTime DateTimeValue { get { return Value == null ? DateTime.MinValue : Convert.ToDateTime(Value, CultureInfo.InvariantCulture); } set { Value = value; } }
        public byte[] ByteArrayValue { get { return (byte[])Value; } set { Value = value; } }
        public int[] IntegerArrayValue { get { return (int[])Value; } set { Value = value; } }
    }
}
