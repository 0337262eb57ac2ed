/*
 * Holds one setting as a key string and a value string. user_id is nullable, so a setting can
 * exist with no user attached.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class user_setting
    {
        public short user_setting_id { get; set; }
        public Nullable<System.Guid> user_id { get; set; }
        public string user_setting_key { get; set; }
        public string user_setting_value { get; set; }
    
        public virtual user user { get; set; }
    }
}
