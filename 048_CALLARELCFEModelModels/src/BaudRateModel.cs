/*
 * A reference entry for a baud rate that also carries a short priority, exposed through
 * IPrioritized. Load fills the base id, name and description first and then sets the priority.
 */
using CALLAREL.CFEModel.Infrastructure;
using CALLAREL.CFEModel.Interfaces;

namespace CALLAREL.CFEModel.Models
{
    public class BaudRateModel : RefModel, IPrioritized
    {
        #region Class Properties

        public short Priority { get; private set; }

        #endregion
        #region Class Methods

        public void Load(int id, string name, string description, short priority)
        {
            this.Load(id, name, description);
            this.Priority = priority;
        }

        #endregion

    }
}
