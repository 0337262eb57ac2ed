/*
 * Records one category's switch from an old to a new reference data field.
 */
using CALLAREL.Parsing;

namespace CALLAREL.DataManagerModel
{
    public class CatRefDataSourceChange
    {
        public DataFieldCategorySourceId ChangedCatRefSource { get; set; }
        public DataFieldSourceId OldOriginatingDataFieldSource { get; set; }
        public DataFieldSourceId NewOriginatingDataFieldSource { get; set; }
        /// <summary>
        /// True only for changes caused by a message failover.
        /// </summary>
        public bool IsFaulted { get; set; }
    }
}
