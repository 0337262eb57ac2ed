/*
 * Ties a photo submission date to a ship and to a callarel_file row, under the photo's own Guid.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class instrument_mast_photo
    {
        public System.Guid instrument_mast_photo_id { get; set; }
        public int ship_id { get; set; }
        public System.Guid callarel_file_id { get; set; }
        public System.DateTime instrument_mast_photo_submit_date { get; set; }
    
        public virtual ship ship { get; set; }
        public virtual callarel_file callarel_file { get; set; }
    }
}
