/*
 * Joins the message components, in display order, into one line separated by a delimiter character
 * and ended with CR LF.
 */
using CALLAREL.TemplateManagerModel.ViewModels;
using System.Collections.Generic;
using System.Linq;

namespace CALLAREL.DataDisseminator.CustomMessages.Packagers
{
    public class DelimitedPackager : PackagerBase
    {
        #region Private Fields

        /// <summary>
        /// Goes between the values; a comma unless the constructor is given another character.
        /// </summary>
        private readonly char _delimiter;

        #endregion Private Fields

        #region Public Constructors

        public DelimitedPackager(char delimiter = ',') : base()
        {
            _delimiter = delimiter;
        }

        #endregion Public Constructors

        #region Public Methods

        public override string PackageMessage(List<CustomMessageViewModel.BaseCustomMessageComponent> components)
        {
            var currentSensorValues = GetCurrentSensorValuesForMessage(components);
            var returnMsg = "";
            foreach (var curComponent in components.OrderBy(c => c.DisplayOrder))
			{
				var curSensorMsgComp = curComponent as CustomMessageViewModel.SensorCustomMessageComponent;
				if (curSensorMsgComp != null)
					returnMsg += currentSensorValues[curSensorMsgComp.ID].Item2;
				else
					returnMsg += curComponent.GenValue();

				returnMsg += _delimiter;
			}

            // TrimEnd drops every trailing delimiter, not just the last one, so values "12" and ""
            // with ',' give "12,," and become "12" plus CR LF.
            var retStr = returnMsg.TrimEnd(_delimiter) + "\r\n";
            return retStr;
        } 

        #endregion Public Methods
    }
}
