/*
 * Writes the message components, in display order, as a JSON array with one object per component
 * holding its type name, name, timestamp and value. Sensor components take their name and reading
 * from the current sensor values, with a fallback when a reading is missing. Other components get
 * an empty name, DateTime.MinValue as timestamp and their generated value.
 */
using Newtonsoft.Json;
using CALLAREL.TemplateManagerModel.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALLAREL.DataDisseminator.CustomMessages.Packagers
{
	public class JsonPackager : XmlPackager
	{
        #region Public Methods

        public override string PackageMessage(List<CustomMessageViewModel.BaseCustomMessageComponent> components)
        {
            var currentSensorValues = GetCurrentSensorValuesForMessage(components);
            var valuesDictionaries = components.OrderBy(c => c.DisplayOrder)
                .Select(curComponent => new
                {
                    Type = curComponent.GetType().Name,
                    Name = (curComponent is CustomMessageViewModel.SensorCustomMessageComponent)
                        ? (curComponent as CustomMessageViewModel.SensorCustomMessageComponent).DisplayName?.Replace(" ", "")
                        : "",
                    Timestamp =
                        (curComponent is CustomMessageViewModel.SensorCustomMessageComponent)
                        ? GetCurrentSensorValuesForMessage(curComponent as CustomMessageViewModel.SensorCustomMessageComponent, currentSensorValues)?.Item1
                        : DateTime.MinValue,
                    Value =
                        (curComponent is CustomMessageViewModel.SensorCustomMessageComponent)
                        ? GetCurrentSensorValuesForMessage(curComponent as CustomMessageViewModel.SensorCustomMessageComponent, currentSensorValues)?.Item2
                        : curComponent.GenValue()
                }).ToList();

            var returnMsg = JsonConvert.SerializeObject(valuesDictionaries);

            return returnMsg;
        }


        #endregion Public Methods

        #region Private Methods
		/// <summary>
		/// Unlike the indexer used by the delimited and exact packagers, a missing reading does not
		/// throw: it yields "-UNKNOWN-" stamped with the current UTC time.
		/// </summary>
		private Tuple<DateTime, string> GetCurrentSensorValuesForMessage(CustomMessageViewModel.SensorCustomMessageComponent curComponent, Dictionary<Guid, Tuple<DateTime, string>> currentSensorValues)
		{
			if (currentSensorValues.TryGetValue(curComponent.ID, out var value))
				return value;

			return new Tuple<DateTime, string>(DateTime.UtcNow, "-UNKNOWN-");
		}

		#endregion Private Methods
	}
}
