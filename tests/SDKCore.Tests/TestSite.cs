/*
 * Seeds a new site with a provider location, a client agent component and one collection. It then
 * opens a second connection to the same server name and builds the MIKCore over it, so every test
 * starts from those three objects. Add is the shared helper that creates and saves any instance
 * from name and value pairs.
 */
using System;
using System.IO;
using IXVEVO.Server.MIK.SDKCore;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;

namespace SDKCore.Tests
{
    /// <summary>A fresh stand-in site (own server name) with a site code, a client agent component and one collection.</summary>
    class TestSite
    {
        public const string SiteCode = "T01";
        public readonly ConnectionManagerBase Connection;
        public readonly MIKCore Core;
        public readonly string CollectionID;

        public TestSite()
        {
            WqlConnectionManager setup = new WqlConnectionManager();
            // The GUID makes each server name unique, so no two TestSite instances share one.
            setup.Connect("site-" + Guid.NewGuid().ToString("N"));
            Add(setup, "SMS_ProviderLocation", "SiteCode", SiteCode);
            Add(setup, "SMS_SCI_ClientComp", "ClientComponentName", "Client Agent", "SiteCode", SiteCode);
            // CollectionID is read back from the saved instance after Put.
            CollectionID = Add(setup, "SMS_Collection", "Name", "All Desktops")["CollectionID"].StringValue;

            WqlConnectionManager connection = new WqlConnectionManager();
            // The server name comes from what setup recorded when it connected.
            connection.Connect((string)setup.NamedValueDictionary["ServerName"]);
            Connection = connection;
            Core = MIKCore.GetInstance(connection);
        }

        public static IResultObject Add(ConnectionManagerBase connection, string className, params string[] properties)
        {
            IResultObject instance = connection.CreateInstance(className);
            // Properties alternate name and value, so an odd count makes the read of i + 1 go out
            // of range.
            for (int i = 0; i < properties.Length; i += 2)
                instance[properties[i]].StringValue = properties[i + 1];
            instance.Put();
            return instance;
        }

        public static string Data(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);

        /// <summary>Stores the P21 certificates (both from Data/p21.pfx) in the site control file.</summary>
        public void StoreP21Certificates()
        {
            // The pfx bytes go in as one Base64 string, and the same text is stored under both
            // keys.
            string pfx = Convert.ToBase64String(File.ReadAllBytes(Data("p21.pfx")));
            Core.mikSCCM.StorePropertyInSiteControlFile(P21Data.sP21CertificateKEKey, pfx);
            Core.mikSCCM.StorePropertyInSiteControlFile(P21Data.sP21CertificateSKKey, pfx);
        }
    }
}
