/*
 * Lets a model expose a display name that can be read and set.
 */
namespace CALLAREL.CFEModel.Interfaces
{
    public interface IDisplayNameObject
    {
        string DisplayName { get; set; }
    }
}
