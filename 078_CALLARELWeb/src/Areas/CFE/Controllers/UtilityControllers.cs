/*
 * Defines two mutable data holders: a string ID with error, warning and enabled flags, and a Guid
 * paired with an integer order.
 */
using System;

namespace CALLAREL.Web.Areas.CFE.Controllers
{
    public class BranchNodeStatus
    {
        public string ID { get; set; }
        public bool HasErrors { get; set; }
        public bool HasWarnings { get; set; }
        public bool IsEnabled { get; set; }
    }

    public class ModifiedCatRefOrder
    {
        public Guid DataFieldDefID { get; set; }
        public int CatRefOrder { get; set; }
    }
}
