/*
 * One message's rank as a category reference source; the lowest priority still delivering good
 * data is chosen.
 */
using CALLAREL.CFEModel.Models;
namespace CALLAREL.DataManagerModel
{
    public class MessageDefinitionStatus
    {
        public int Priority { get; set; }
        public MessageDefinitionModel MessageDefinition { get; set; }
        public bool IsDeliveringGoodData { get; set; }
    }
}
