using System;
using System.Linq;
using CALLAREL.TemplateManagerModel.TemplateModels;

namespace CALLAREL.Web.Areas.Template.Models
{
    /// <summary>
    /// View model for TemplatePickerTreeViewModel, which is used to render a list of lists.
    /// </summary>
    public class TemplatePickerTreeViewModel : TemplateSelectorViewModel
    {
        public TemplatePickerTreeViewModel()
        {
        }
        /// <summary>
        /// Copies only template data. IsOwner, PermissionName, CanEdit, CanDelete, OwnerName and
        /// ChildTemplates keep their defaults, so callers must set permissions themselves.
        /// </summary>
        public TemplatePickerTreeViewModel(EditableTemplateModel etm)
        {
            Description = etm.Description;
            Keywords = etm.Keywords;
            DisplayName = etm.Name;
            Id = etm.Id;
            TemplateTypeName = etm.TemplateTypeName;
            DeleteAction = "DeleteTemplate";
            EditAction = "EditTemplate";
            NeedsSourcesReview = etm.NeedsSourcesReview;
        }

        /// <summary>True if CurrentUser is the owner of the Template.</summary>
        public bool IsOwner { get; set; }
        public string PermissionName { get; set; }
        public int Index { get; set; }
        public Guid UniqueId { get; set; }
        /// <summary>Available if this model is representing an element of a tree, null otherwise.</summary>
        public TemplatePickerTreeViewModel[] ChildTemplates { get; set; }
        public int TemplateTypeId { get; set; }
        public string TemplateTypeName { get; set; }

        /// <summary>
        /// Treats both a null array and an empty array as having no children.
        /// </summary>
        public bool HasChildren => ChildTemplates != null && ChildTemplates.Any();
        public bool IncludeSelectors { get; set; }


    }
}
