/*
 * Plain data shapes for a named string value tagged with a timestamp and port; the broadcast
 * subclass adds a GUID that data annotations mark as the key.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.DataDisseminationModel
{
    public class SendDataBaseModel 
    {
        public DateTime Timestamp { get; set; }
        public Int32 Port { get; set; }
        public string DisplayName { get; set; }
        public string Value { get; set; }
    }
    public class ACQUDPBroadcastModel : SendDataBaseModel
    {
        [Key]
        public Guid MessageID { get; set; }
    }
}
