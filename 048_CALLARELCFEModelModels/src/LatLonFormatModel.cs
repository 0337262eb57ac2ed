/*
 * Reference item with a priority. Load fills the base id, name and description, then sets
 * Priority, which has no public setter.
 */
using CALLAREL.CFEModel.Interfaces;

namespace CALLAREL.CFEModel.Models
{
    public class LatLonFormatModel : RefModel, IPrioritized
    {
        #region Properties

        public short Priority { get; private set; }

        #endregion

        #region Methods

        public void Load(int id, string name, string description, short priority)
        {
            this.Load(id, name, description);

            this.Priority = priority;

        }
        
        #endregion
    }
}
