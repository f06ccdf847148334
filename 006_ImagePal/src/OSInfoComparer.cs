using System;
using System.Collections.Generic;
using HPIAResources;

namespace ImagePal
{
    /// <summary>
    /// OSInfo comparer
    /// </summary>
    public class OSInfoComparer : IEqualityComparer<OSInfo>, IComparer<OSInfo>
    {
        /// <summary>
        /// Compare two OSInfo objects in sorted order
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public int Compare(OSInfo x, OSInfo y)
        {
            if (x == null)
            {
                if (y == null)
                    return 0;
                else
                    return 1;
            }
            else
            {
                if (y == null)
                {
                    return -1;
                }
                else
                {
                    int xValue = 0;
                    int yValue = 0;
                    // If either id is not numeric the pair counts as equal, so an ordering that
                    // uses this comparer leaves such items unordered relative to the rest.
                    bool convertX = int.TryParse(x.SupportedOSID, out xValue);
                    bool convertY = int.TryParse(y.SupportedOSID, out yValue);
                    if (convertX && convertY)
                    {
                        if (xValue != yValue)
                        {
                            // Sorts descending: for example, ids 10 and 7 put 10 first.
                            return ((xValue > yValue) ? -1 : 1);
                        }
                    }
                    else
                    {
                        // exception case
                        return 0;
                    }
                    return 0;
                }
            }
        } 

        /// <summary>
        /// Determines if two OSInfo's are equal. Uses the SupportedOSID for testing
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public bool Equals(OSInfo x, OSInfo y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            // Equality and the hash both use SupportedOSID, so OSInfo values with equal ids
            // land in the same bucket in a HashSet or Distinct.
            return (x.SupportedOSID.Equals(y.SupportedOSID));
        }

        /// <summary>
        /// Used to hash the object to determine unique objects. Uses the SupportedOSID as a key
        /// </summary>
        /// <param name="os"></param>
        /// <returns></returns>
        public int GetHashCode(OSInfo os)
        {
            if (os == null) return 0;
            return (os.SupportedOSID == null) ? 0 : os.SupportedOSID.GetHashCode();
        }
    }
}
