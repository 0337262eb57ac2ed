/*
 * Carries the date range of a WCF raw-file export request; both dates must be present on
 * deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace CALLAREL.NetCdf.Models.WCF
{
    [DataContract]
    public class RawFileExportContract
    {
        [DataMember(IsRequired = true)]
        public DateTime StartDate { get; set; }

        [DataMember(IsRequired = true)]
        public DateTime EndDate { get; set; }
    }
}
