/*
 * A stop-bits reference entry that adds a Priority, which is set only by its Load after the base
 * fields.
 */
using System.Web;
using CALLAREL.CFEModel.Models;
using CALLAREL.CFEModel.Infrastructure;


namespace CALLAREL.CFEModel.Models
{
  public class StopBitsModel : RefModel, Interfaces.IPrioritized
  {
    public short Priority { get; private set; }
    public void Load(int id, string name, string description, short priority)
    {
      Load(id, name, description);
      Priority = priority;
    }
  }
}
