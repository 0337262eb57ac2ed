using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.Web.Areas.Config.Models
{
    /// <summary>
    /// This is basically the GisTrigger with only the properties required to show lists rather than full definition
    /// </summary>
    public class GisTriggerItemViewModel
    {
        /// <summary>
        /// Marks ID as the row identity, so grid updates and deletes match on it.
        /// </summary>
        [Key]
        public Guid ID { get; set; }
        public string Name { get; set; }
        [DisplayName("Enabled")]
        public bool IsEnabled { get; set; }
        public string Description { get; set; }
    }
}
