/*
 * Lets a model expose a short display order that can be read and set.
 */
namespace CALLAREL.CFEModel.Interfaces
{
    public interface IDisplayOrderedObject
    {
        short DisplayOrder { get; set; }
    }
}
