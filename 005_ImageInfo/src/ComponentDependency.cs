using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace ImageInfo
{
    /// <summary>
    /// A prerequisite of a recommendation's installation.
    /// </summary>
    public interface IComponentDependency
    {
        string DisplayName { get; }
        string DisplayNameLink { get; }
        IEnumerable<IComponentDependency> Dependencies { get; }
        /// <summary>The last evaluation; null when unknown.</summary>
        bool? IsMet { get; }
        bool? Evaluate(Recommendations recommendations);
    }

    public abstract class ComponentDependency : IComponentDependency
    {
        /// <summary>The softpaq that provides the prerequisite, if one does.</summary>
        [XmlAttribute] public string DepId { get; set; }
        [XmlAttribute] public string DisplayName { get; set; }
        [XmlAttribute] public string DisplayNameLink { get; set; }
        [XmlIgnore] public IEnumerable<IComponentDependency> Dependencies { get; set; }
        [XmlIgnore] public bool? IsMet { get; protected set; }

        public abstract bool? Evaluate(Recommendations recommendations);

        /// <summary>
        /// A prerequisite is met when the softpaq that provides it (depId) is selected among the
        /// recommendations, to be installed with them. True, with result set, in that case.
        /// </summary>
        public static bool Evaluate(string depId, IComponentDependency dep, Recommendations recommendations, ref bool result)
        {
            if (string.IsNullOrEmpty(depId) || recommendations?.Items == null) return false;
            if (recommendations.Items.Any(r => r.IsSelected && string.Equals(Solutions.GetSolution(r)?.Info.Id, depId, StringComparison.OrdinalIgnoreCase)))
            {
                result = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A .NET Framework of at least Version (and service pack SP, release Release) on the
        /// target.
        /// </summary>
        public class DotNetFramework : ComponentDependency
        {
            [XmlAttribute] public string Version { get; set; }
            [XmlAttribute] public string SP { get; set; }
            [XmlAttribute] public string Release { get; set; }

            public bool IsTrue(string version, string sp, string release)
            {
                var srv = TRService.Default;
                if (string.IsNullOrEmpty(version) || srv.CompareVersion(version, Version, true) < 0) return false;
                if (srv.CompareVersion(version, Version, true) > 0) return true;
                return srv.CompareVersion(sp ?? "0", string.IsNullOrEmpty(SP) ? "0" : SP) >= 0
                    && srv.CompareVersion(release ?? "0", string.IsNullOrEmpty(Release) ? "0" : Release) >= 0;
            }

            public override bool? Evaluate(Recommendations recommendations)
            {
                InfoDotNet target = KnowledgeBase.Instance.TargetInfo?.SystemInfo?.DotNetFramework;
                IsMet = target?.Evaluate(this, recommendations);
                return IsMet;
            }
        }
    }
}
