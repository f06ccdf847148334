using System.Collections.Generic;
using ImageInfo;

namespace ImagePal
{
    /// <summary>
    /// Prerequisites are the same when their display names are, so a list of them holds each once.
    /// </summary>
    public class IComponentDependenciesComparer : IEqualityComparer<IComponentDependency>
    {
        public bool Equals(IComponentDependency x, IComponentDependency y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            return string.Equals(x.DisplayName, y.DisplayName, System.StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(IComponentDependency dep)
        {
            return dep?.DisplayName == null ? 0 : dep.DisplayName.ToLowerInvariant().GetHashCode();
        }
    }
}
