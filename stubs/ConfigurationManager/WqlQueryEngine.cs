// Stand-in for the systems-management server's SDK (WqlQueryEngine): a plain in-memory
// replacement, not the real product. Connect succeeds for any server name; each server name has
// its own in-memory site (SiteStore), shared by every connection to it in the process.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine
{
    public class WqlConnectionManager : ConnectionManagerBase
    {
        /// <summary>
        /// Binds the connection to the site of that server name. The site code is the one of the
        /// site's SMS_ProviderLocation instance, as the server's provider reports it.
        /// </summary>
        public bool Connect(string server)
        {
            site = SiteStore.ForServer(server);
            NamedValueDictionary["ServerName"] = server;
            NamedValueDictionary["ConnectedSiteCode"] = site.SiteCode;
            return true;
        }
    }

    public class WqlResultObject : IResultObject
    {
        internal WqlResultObject(ConnectionManagerBase connection, string className, bool embedded)
            : base(connection, className, embedded) { }
    }

    public class WqlQueryResultsObject : IResultObject
    {
        readonly List<IResultObject> results;

        internal WqlQueryResultsObject(ConnectionManagerBase connection, List<IResultObject> results)
            : base(connection, null, true)
        {
            this.results = results;
        }

        public override IEnumerator GetEnumerator() => results.GetEnumerator();
    }

    internal class WqlQueryProcessor : QueryProcessorBase
    {
        readonly ConnectionManagerBase connection;

        internal WqlQueryProcessor(ConnectionManagerBase connection)
        {
            this.connection = connection;
        }

        public override IResultObject ExecuteQuery(string query) => connection.Site.Query(connection, query);
    }
}
