using System.Data;

namespace ImageInfo
{
    /// <summary>
    /// Base of the system-information sections (/ImagePal/SystemInfo).
    /// </summary>
    public class InfoSystem : InfoBase
    {
        /// <summary>
        /// A sorted view of the first table; null when the set has none.
        /// </summary>
        public static DataView GetDataView(DataSet ds, string sort)
        {
            if (ds == null || ds.Tables.Count == 0)
            {
                return null;
            }
            return new DataView(ds.Tables[0], string.Empty, sort, DataViewRowState.CurrentRows);
        }
    }
}
