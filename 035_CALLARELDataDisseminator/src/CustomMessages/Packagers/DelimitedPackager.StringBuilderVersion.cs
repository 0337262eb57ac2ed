/*
 * Joins the current values of a message's components, in DisplayOrder, into one line separated by
 * a chosen delimiter character.
 */
using CALLAREL.Parsing.Observations;
using CALLAREL.TemplateManagerModel.ViewModels.CustomMessageViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CALLAREL.DataDisseminator.CustomMessages.Packagers
{
    class DelimitedPackager : PackagerBase
    {
        #region Fields

        /// <summary>
        /// Defaults to tab, but the constructor always overwrites it; the factory passes a comma or
        /// a tab.
        /// </summary>
        private readonly char _delim = '\t';

        #endregion Fields

        #region Constructors

        public DelimitedPackager(char delim)
        {
            _delim = delim;
        }

        #endregion Constructors

        #region Methods

        public override string PackageMessage(List<BaseCustomMessageComponent> components)
        {
            StringBuilder msg = new StringBuilder();
            Dictionary<Guid, Tuple<DateTime, string>> values = GetCurrentSensorValuesForMessage(components);
            string comp_value = "";
            foreach (var c in components.OrderBy(c => c.DisplayOrder))
            {
                if (c is SensorCustomMessageComponent)
                {
                    // Sensor values come from the snapshot taken once at the top, so every sensor
                    // field in the line reflects the same lookup pass.
                    comp_value = values[c.ID].Item2;
                }
                else
                {
                    comp_value = c.GenValue();
                }

                msg.Append(comp_value + _delim);
            }

            // TrimEnd removes every trailing delimiter, not just the final one: values "1" and "2"
            // build "1,2," and return "1,2".
            string ret = msg.ToString().TrimEnd(_delim);
            return ret;
        }

        #endregion Methods
    }
}
