/*
 * Describes a kind of template, with a flag for widget layout and type and assembly names for a
 * model and a viewmodel. It keeps the template rows of this kind and the reference_template rows,
 * and both start as empty sets.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class template_type
    {
        public template_type()
        {
            this.reference_template = new HashSet<reference_template>();
            this.template = new HashSet<template>();
        }
    
        public int template_type_id { get; set; }
        public string template_type_name { get; set; }
        public string template_type_desc { get; set; }
        /// <summary>
        /// Type and assembly names are plain strings; nothing in this class loads or checks them.
        /// </summary>
        public string template_model_type { get; set; }
        public string template_model_assembly { get; set; }
        public string template_viewmodel_type { get; set; }
        public string template_viewmodel_assembly { get; set; }
        public bool is_widget_layoutable { get; set; }
    
        public virtual ICollection<reference_template> reference_template { get; set; }
        public virtual ICollection<template> template { get; set; }
    }
}
