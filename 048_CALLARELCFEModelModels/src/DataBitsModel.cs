/*
 * Reference entry for a data-bits option that also carries a priority, exposed through
 * IPrioritized and set through Load.
 */
using CALLAREL.CFEModel.Interfaces;
using System;

namespace CALLAREL.CFEModel.Models
{
	public class DataBitsModel : RefModel, IPrioritized
	{
        public Int16 Priority { get; private set; }

        public void Load(Int32 id, String name, String description, Int16 priority)
        {
            Load(id, name, description);

            Priority = priority;
        }
    }
}
