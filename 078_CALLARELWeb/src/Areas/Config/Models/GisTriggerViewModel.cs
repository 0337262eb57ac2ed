/*
 * Carries the list of rule types offered when defining GIS triggers.
 */
using System.Collections.Generic;
using CALLAREL.CFEModel.Models;

namespace CALLAREL.Web.Areas.Config.Models
{
    public class GisTriggerViewModel
    {
        public IEnumerable<RefModel> RuleTypes { get; set; }
    }
}
