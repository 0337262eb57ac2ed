namespace CALLAREL.GISTriggerModel
{
    /// <summary>
    /// A concrete reference item for rule types, with no members beyond those of BaseRefItem.
    /// </summary>
    public class RuleType : CALLAREL.GISTriggerModel.BaseRefItem
    {
    }
}
