using CALLAREL.TriggerActionModel;
using System.Threading;
using System.Threading.Tasks;

namespace CALLAREL.TriggerActions
{
    // Defines a trigger action to be executed.
    public interface ITriggerAction
    {
        // The underlying model data.
        BaseTriggerActionModel Model { get; }

        // Executes the trigger action.
        Task<bool> ExecuteAction();

        // Executes the trigger action using cancellation token.
        Task<bool> ExecuteAction(CancellationToken cancellationToken);
    }
}
