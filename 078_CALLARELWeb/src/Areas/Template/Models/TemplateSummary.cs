/*
 * Summarizes one template for listing: id, name, description, keywords, optional owner id, owner
 * name, edit permission, review flag and type name.
 */
using System;

namespace CALLAREL.Web.Areas.Template.Models
{
    public class TemplateSummary
    {
        public Guid TemplateId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Keywords { get; set; }
        public Guid? OwnerId { get; set; }
        public string OwnerName { get; set; }
        public bool CanEdit { get; set; }
        public bool NeedsSourcesReview { get; set; }
        public string TemplateTypeName { get; set; }
    }
}
