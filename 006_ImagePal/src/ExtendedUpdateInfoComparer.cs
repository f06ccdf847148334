using System;
using System.Collections.Generic;
using ImageInfo;

namespace ImagePal
{
    /// <summary>
    /// ExtendedUpdateInfo equality comparer
    /// </summary>
    public class ExtendedUpdateInfoComparer : IEqualityComparer<ExtendedUpdateInfo>
    {
        /// <summary>
        /// Two updates are equal when their Ids match, even if they are different objects. Two null
        /// references are equal to each other.
        /// </summary>
        public bool Equals(ExtendedUpdateInfo x, ExtendedUpdateInfo y)
        {

            if (Object.ReferenceEquals(x, y)) return true;

            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                return false;

            //Check whether the Ids are equal.
            return x.Id.Equals(y.Id);
        }

        public int GetHashCode(ExtendedUpdateInfo info)
        {
            //Check whether the object is null
            if (Object.ReferenceEquals(info, null)) return 0;

            //Get hash code for the Id field if it is not null.
            return info.Id == null ? 0 : info.Id.GetHashCode();
        }
    }
}
