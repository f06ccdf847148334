// Stand-in for the systems-management server's SDK (ApplicationManagement and the admin console's
// AppManFoundation): a plain in-memory replacement, not the real product. A saved application is
// kept in the connected site and listed there as its latest SMS_Application revision; one with
// content also gets its SMS_ObjectContentInfo package.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ConfigurationManagement.ApplicationManagement;
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.SystemsManagementServer.DesiredConfigurationManagement.Rules;

namespace Microsoft.ConfigurationManagement.ApplicationManagement
{
    /// <summary>
    /// These enums hold only the values the callers name; the real ones have more, such as
    /// DetectionMethod.ProductCode, UserInteractionMode.Normal and ExecutionContext.User.
    /// </summary>
    public enum DetectionMethod { Enhanced }
    public enum ContentHandlingMode { Download, DoNothing }
    public enum UserInteractionMode { Hidden }
    public enum ExecutionContext { System }

    public class Application
    {
        public string Title { get; set; }
        public string Scope { get; internal set; }
        public string Name { get; internal set; }
        public int? Version { get; internal set; }
        public AppDisplayInfoCollection DisplayInfo { get; } = new AppDisplayInfoCollection();
        public List<DeploymentType> DeploymentTypes { get; } = new List<DeploymentType>();
    }

    public class AppDisplayInfoCollection : List<AppDisplayInfo>
    {
        public string DefaultLanguage { get; set; }
    }

    public class AppDisplayInfo
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string Language { get; set; }
    }

    public abstract class Installer
    {
        public List<Content> Contents { get; } = new List<Content>();
    }

    public class MsiInstaller : Installer
    {
        public bool RequiresElevatedRights { get; set; }
        public string InstallCommandLine { get; set; }
        public DetectionMethod DetectionMethod { get; set; }
        public EnhancedDetectionMethod EnhancedDetectionMethod { get; set; }
        public UserInteractionMode UserInteractionMode { get; set; }
        public ExecutionContext ExecutionContext { get; set; }
        public int ExecuteTime { get; set; }
        public ContentRef InstallContent { get; set; }
    }

    public class EnhancedDetectionMethod
    {
        public List<SimpleSetting> Settings { get; } = new List<SimpleSetting>();
        public Rule Rule { get; set; }
    }

    public class DeploymentType
    {
        /// <summary>
        /// This stub drops technology and hostType; the real DeploymentType keeps them as its
        /// Technology and HostType.
        /// </summary>
        public DeploymentType(Installer installer, string technology, string hostType)
        {
            Installer = installer;
        }

        public Installer Installer { get; }
        public string Title { get; set; }
        public string Description { get; set; }
    }

    public class Content
    {
        public string Location { get; set; }
        public ContentHandlingMode OnFastNetwork { get; set; }
        public ContentHandlingMode OnSlowNetwork { get; set; }
        public bool FallbackToUnprotectedDP { get; set; }
    }

    public class ContentRef
    {
        /// <summary>
        /// The content is dropped in this stub, while the real ContentRef refers to the content it
        /// is given.
        /// </summary>
        public ContentRef(Content content) { }
    }

    public static class ContentImporter
    {
        /// <summary>Content whose source is the folder.</summary>
        public static Content CreateContentFromFolder(string folder) => new Content { Location = folder };
    }
}

namespace Microsoft.ConfigurationManagement.AdminConsole.AppManFoundation
{
    public class ApplicationFactory
    {
        /// <summary>
        /// Gives the wrapped application its identity (first save) and next revision, and points the
        /// wrapper's result object at the application's SMS_Application instance, ready to Put.
        /// </summary>
        public void PrepareResultObject(AppManWrapper wrapper)
        {
            Application application = (Application)wrapper.InnerAppManObject;
            ConnectionManagerBase connection = wrapper.Connection;
            SiteStore site = connection.Site;
            if (application.Scope == null)
            {
                application.Scope = site.ScopeId;
                application.Name = "Application_" + Guid.NewGuid().ToString("D");
            }
            application.Version = application.Version.GetValueOrDefault() + 1;
            string modelName = application.Scope + "/" + application.Name;
            lock (site)
                site.Applications[modelName] = application;

            IResultObject instance = FindOne(connection, "SMS_Application", modelName) ?? connection.CreateInstance("SMS_Application");
            instance["ModelName"].StringValue = modelName;
            instance["LocalizedDisplayName"].StringValue = application.Title;
            instance["CI_UniqueID"].StringValue = String.Format("{0}/{1}/{2}", application.Scope, application.Name, application.Version);
            instance["IsLatest"].BooleanValue = true;
            wrapper.InnerResultObject = instance;

            if (application.DeploymentTypes.Any(dt => dt.Installer.Contents.Count > 0) && FindOne(connection, "SMS_ObjectContentInfo", modelName) == null)
            {
                IResultObject contentInfo = connection.CreateInstance("SMS_ObjectContentInfo");
                contentInfo["ObjectID"].StringValue = modelName;
                contentInfo.Put();
            }
        }

        static IResultObject FindOne(ConnectionManagerBase connection, string className, string modelName)
        {
            string property = className == "SMS_Application" ? "ModelName" : "ObjectID";
            foreach (IResultObject instance in connection.QueryProcessor.ExecuteQuery(
                String.Format("SELECT * FROM {0} WHERE {1} = '{2}'", className, property, modelName.Replace("\\", "\\\\").Replace("'", "\\'"))))
                return instance;
            return null;
        }
    }

    public class AppManWrapper
    {
        internal ConnectionManagerBase Connection;

        public object InnerAppManObject { get; set; }
        public IResultObject InnerResultObject { get; set; }

        public static AppManWrapper Create(ConnectionManagerBase connection, ApplicationFactory factory)
            => new AppManWrapper { Connection = connection };

        /// <summary>Wraps the application an SMS_Application instance stands for.</summary>
        public static AppManWrapper WrapExisting(IResultObject instance, ApplicationFactory factory)
        {
            SiteStore site = instance.ConnectionManager.Site;
            Application application;
            lock (site)
                site.Applications.TryGetValue(instance["ModelName"].StringValue ?? "", out application);
            return new AppManWrapper { Connection = instance.ConnectionManager, InnerAppManObject = application, InnerResultObject = instance };
        }
    }
}
