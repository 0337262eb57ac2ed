/*
 * Ties one callarel_file to a physical device on a ship as an image, with display name, order,
 * comment, description and keywords.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class device_image
    {
        public System.Guid device_image_id { get; set; }
        public System.Guid physical_device_id { get; set; }
        public System.Guid callarel_file_id { get; set; }
        public int ship_id { get; set; }
        public string display_name { get; set; }
        /// <summary>
        /// display_order is a short, so ordering values stay within the short range.
        /// </summary>
        public short display_order { get; set; }
        public string comment { get; set; }
        public string description { get; set; }
        public string keywords { get; set; }

        public virtual ship ship { get; set; }
        public virtual physical_device physical_device { get; set; }
        public virtual callarel_file callarel_file { get; set; }
    }
}
