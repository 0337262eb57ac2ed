/*
 * A concrete reference item for action types, inheriting ID, name and description unchanged.
 */
namespace CALLAREL.GISTriggerModel
{
    public class ActionType : CALLAREL.GISTriggerModel.BaseRefItem
    {
    }
}
