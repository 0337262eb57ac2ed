using System;

namespace CALLAREL.Web.Models
{
    /// <summary>Opens the reference data source grid of one data field category (_CategoryReferenceDataSources).</summary>
    public class CatRefDataSourcesViewModel
    {
        public int DataFieldCategoryID { get; set; }

        public bool IsOrderEditable { get; set; }

        public Guid? DataFieldDefID { get; set; }
    }

    /// <summary>One reference data source of a category: a data field, in its reference order.</summary>
    public class CatRefDataSourceViewModel
    {
        public Guid UID { get; set; }

        public Guid MessageDefId { get; set; }

        public Guid DataFieldDefID { get; set; }

        public int DataFieldCatID { get; set; }

        public string CategoryName { get; set; }

        public string SystemName { get; set; }

        public string DisplayName { get; set; }

        public int ReferenceOrder { get; set; }

        public bool IsCurrentCategoryRef { get; set; }

        public bool IsQAQCFaulted { get; set; }
    }

    /// <summary>A latitude/longitude source: the row's field and the other field of its pair.</summary>
    public class CatLatLonRefDataSourceViewModel : CatRefDataSourceViewModel
    {
        public Guid OtherDataFieldDefID { get; set; }

        public string OtherSystemName { get; set; }

        public string OtherDisplayName { get; set; }
    }
}
