/*
 * A named permission with the set of templates that carry it, empty at construction.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class permission
    {
        public permission()
        {
            this.template = new HashSet<template>();
        }
    
        public int permission_id { get; set; }
        public string permission_name { get; set; }
    
        public virtual ICollection<template> template { get; set; }
    }
}
