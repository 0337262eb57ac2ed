/*
 * Builds one XML element per message, with a child for each component in DisplayOrder. Each child
 * is named after the component's type and carries a round-trip timestamp attribute and the value
 * wrapped in CDATA.
 */
using static CALLAREL.TemplateManagerModel.ViewModels.CustomMessageViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CALLAREL.DataDisseminator.CustomMessages.Packagers
{
    public class XmlPackager : PackagerBase
    {
        public override string PackageMessage(List<BaseCustomMessageComponent> components)
        {
            Dictionary<Guid, Tuple<DateTime, string>> values = GetCurrentSensorValuesForMessage(components);
            XElement root = new XElement("CALLARELCustomMessage");
            string comp_value = "";
            // Set only by sensor components; non-sensor elements carry whatever value it holds at
            // that point.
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
                // CDATA keeps characters such as < and & unescaped in the output. Several
                // components of the same type simply produce repeated element names.
                root.Add(new XElement(c.GetType().Name, new XAttribute("timestamp", comp_timestamp.ToString("o")), new XCData(comp_value)));
            }
            string ret = root.ToString();
            return ret;
        }
    }
}
