/*
 * Two plain data holders: one pairs a parameter base message's display name and ID, and the other
 * adds a field's display name and ID; both have empty constructors.
 */
using CALLAREL.CFEModel.Models;
using System;

namespace CALLAREL.Web.Areas.QAQC.Models
{
    public class ParameterBaseMessage
    {
        public ParameterBaseMessage()
        {
        }

        public string ParameterBaseDisplayName { get; set; }
        public Guid ParameterBaseMessageId { get; set; }
    }

    public class ParameterBaseField
    {
        public ParameterBaseField()
        {
        }

        public string ParameterBaseDisplayName { get; set; }
        public Guid ParameterBaseMessageId { get; set; }
        public string ParameterBaseFieldDisplayName { get; set; }
        public Guid ParameterBaseFieldId { get; set; }
    }
}
