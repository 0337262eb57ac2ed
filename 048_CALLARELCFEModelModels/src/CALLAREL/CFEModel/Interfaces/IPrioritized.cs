/*
 * Exposes a short priority that can be read but not set.
 */
namespace CALLAREL.CFEModel.Interfaces
{
    public interface IPrioritized
    {
        short Priority { get; }
    }
}
