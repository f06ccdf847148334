using System.Collections.Generic;
using ImageInfo;

namespace ImagePal
{
    /// <summary>
    /// Advisories are the same when their document ids are, so a list of them holds each once.
    /// </summary>
    public class CDSPlusDocComparer : IEqualityComparer<CDSPlusDoc>
    {
        public bool Equals(CDSPlusDoc x, CDSPlusDoc y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            return string.Equals(x.DocId, y.DocId, System.StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(CDSPlusDoc doc)
        {
            return doc?.DocId == null ? 0 : doc.DocId.ToLowerInvariant().GetHashCode();
        }
    }
}
