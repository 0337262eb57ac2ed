using RENVARIA.Common.Extensions;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CALLAREL.DataDisseminationRepositories.SAMOS
{
	public partial class SAMOSDataPackagerV1
	{
		/// <summary>
		/// Appends one record per minute holding messages, from the (timestamp-ordered) SAMOS
		/// messages: date, time, then designator:value for each SAMOS field of the minute's
		/// messages. Returns the minute of the last record, or startTime when there is none.
		/// </summary>
		public DateTime BuildSAMOSMessages(StringBuilder packagedData, DeviceConfigurationModel devCfg, List<message> messages, DateTime startTime)
		{
			DateTime lastRecord = startTime;
			while (messages.Any())
			{
				DateTime minute = messages[0].timestamp.TruncateToMinuteStart();
				var record = new StringBuilder($"{DATE_DESIGNATOR}:{minute:yyyyMMdd},{TIME_DESIGNATOR}:{minute:HHmmss}");
				foreach (var msg in PullMessagesAroundATime(ref messages, minute).ToList())
				{
					foreach (var obs in _parser.Parse(msg))
					{
						if (devCfg.ConfigModels.TryGetValue(obs.Source.Id, out var model) && model is DerivedDataFieldDefModel samosDF && !samosDF.IsExcludedFromSAMOS)
							record.Append($",{GetSamosDesignator(samosDF)}:{obs.AsValueString}");
					}
				}
				packagedData.AppendLine(record.ToString());
				lastRecord = minute;
			}
			return lastRecord;
		}
	}
}
