using System;

namespace CALLAREL.Web.Areas.Template.Models
{
    /// <summary>
    /// View model for TemplateSelectorViewModel, which is used to render a list.
    /// </summary>
    public class TemplateSelectorViewModel
    {
        /// <summary>
        /// Key the edit and delete actions receive for this template.
        /// </summary>
        public Guid Id { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Keywords { get; set; }
        public string OwnerName { get; set; }
        /// <summary>
        /// CanEdit and CanDelete are separate flags, but ArrangementPickerViewModel gives both the
        /// same value.
        /// </summary>
        public bool CanEdit { get; set; }
        /// <summary>Name of the web method to use for editing this template.</summary>
        public string EditAction { get; set; }
        public bool CanDelete { get; set; }
        /// <summary>Name of the web method to use for deleting this template.</summary>
        public string DeleteAction { get; set; }
        public bool NeedsSourcesReview { get; set; }

        /// <summary>
        /// Without an assignment this stays DateTime.MinValue.
        /// </summary>
        public DateTime LastUsedDate { get; set; }

    }
}
