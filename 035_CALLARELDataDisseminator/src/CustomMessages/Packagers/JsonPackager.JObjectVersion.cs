/*
 * Turns a message's components, in DisplayOrder, into one compact JSON object keyed by component
 * name. Each entry holds the component's type name, a round-trip timestamp and its value as a
 * string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CALLAREL.TemplateManagerModel.ViewModels.CustomMessageViewModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALLAREL.DataDisseminator.CustomMessages.Packagers
{
    public class JsonPackager : PackagerBase
    {
        public override string PackageMessage(List<BaseCustomMessageComponent> components)
        {
            Dictionary<Guid, Tuple<DateTime, string>> values = GetCurrentSensorValuesForMessage(components);
            JObject root = new JObject();
            string comp_value = "";
            // Starts at DateTime.MinValue and is assigned only from sensor entries. Non-sensor
            // components report whatever value it holds at that point.
            DateTime comp_timestamp = DateTime.MinValue;
            foreach (var c in components.OrderBy(c => c.DisplayOrder))
            {
                if (c is SensorCustomMessageComponent)
                {
                    comp_timestamp = values[c.ID].Item1;
                    comp_value = values[c.ID].Item2;
                }
                else
                {
                    comp_value = c.GenValue();
                }

                // JObject.Add throws on a repeated property name, so component names must be
                // unique within a message.
                root.Add(c.Name, new JObject()
                {
                    new JProperty("component", c.GetType().Name),
                    new JProperty("time",comp_timestamp.ToString("o")),
                    new JProperty("value", comp_value)
                });
            }

            string ret = root.ToString(Formatting.None);
            return ret;
        }
    }
}
