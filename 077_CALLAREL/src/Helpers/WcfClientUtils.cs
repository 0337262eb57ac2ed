using System.Linq;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataManager.Client.Consumer;

namespace CALLAREL.WCF.Helpers
{
    public static class WcfClientUtils
    {
        /// <summary>
        /// The arguments ACQ's NewSensorConfigurationPublished takes for a configuration delta:
        /// breaking are the modified models with an acquisition-breaking change.
        /// </summary>
        public static PublishedConfigurationArgs GetArgsFromDelta(ConfigurationDeltaModel delta)
        {
            return new PublishedConfigurationArgs
            {
                XmlReleaseId = delta.EndingReleaseID,
                Added = delta.AddedConfigModels.ToArray(),
                Deleted = delta.DeletedConfigModels.ToArray(),
                Modified = delta.ModifiedConfigModels.Keys.ToArray(),
                Breaking = delta.ModifiedConfigModels.Values.Where(m => m.HasAcqBreakingChange).Select(m => m.ModelID).ToArray()
            };
        }
    }
}
