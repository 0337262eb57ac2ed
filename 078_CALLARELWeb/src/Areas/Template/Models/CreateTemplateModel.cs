/*
 * Carries the type id, name, description, keys and permission name for a new template.
 */
namespace CALLAREL.Web.Areas.Template.Models
{
    public class CreateTemplateModel
    {
        public int TypeId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Keys { get; set; }
        public string PermissionName { get; set; }
    }
}
