/*
 * Concatenates the current values of a message's components in DisplayOrder with no separator, so
 * values "A" and "12.3" give "A12.3". Sensor values come from the shared snapshot in PackagerBase;
 * other components supply their own text through GenValue.
 */
using CALLAREL.TemplateManagerModel.ViewModels.CustomMessageViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CALLAREL.DataDisseminator.CustomMessages.Packagers
{
    public class ExactPackager : PackagerBase
    {
        public override string PackageMessage(List<BaseCustomMessageComponent> components)
        {
            StringBuilder msg = new StringBuilder();
            Dictionary<Guid, Tuple<DateTime, string>> values = GetCurrentSensorValuesForMessage(components);
            string comp_value = "";
            // OrderBy is stable, so components with equal DisplayOrder keep their list order.
            foreach (var c in components.OrderBy(c => c.DisplayOrder))
            {
                if (c is SensorCustomMessageComponent)
                {
                    comp_value = values[c.ID].Item2;
                }
                else
                {
                    comp_value = c.GenValue();
                }

                msg.Append(comp_value);
            }

            return msg.ToString();
        }
    }
}
