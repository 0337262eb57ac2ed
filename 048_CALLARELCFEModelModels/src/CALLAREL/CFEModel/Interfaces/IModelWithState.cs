/*
 * Lets a model carry a CallarelModelState that callers can read and change.
 */
using CALLAREL.CFEModel.Models;

namespace CALLAREL.CFEModel.Interfaces
{
    public interface IModelWithState
    {
        CallarelModelState State { get; set; }
    }
}
