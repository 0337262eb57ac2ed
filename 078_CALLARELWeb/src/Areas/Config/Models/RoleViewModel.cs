/*
 * Carries a role's identifier and name to and from a view.
 */
using System;

namespace CALLAREL.Web.Areas.Config.Models
{
    public class RoleViewModel
    {
        public Guid RoleId { get; set; }

        public string Name { get; set; }

    }
}
