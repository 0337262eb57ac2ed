/*
 * Joins the message components, in display order, with no separator and no line ending, so each
 * value appears exactly as produced.
 */
using CALLAREL.TemplateManagerModel.ViewModels;
using System.Collections.Generic;
using System.Linq;

namespace CALLAREL.DataDisseminator.CustomMessages.Packagers
{
    public class ExactPackager : PackagerBase
    {
        #region Public Methods

		public override string PackageMessage(List<CustomMessageViewModel.BaseCustomMessageComponent> components)
        {
            var currentSensorValues = GetCurrentSensorValuesForMessage(components);
            var returnMsg = "";
            foreach (var curComponent in components.OrderBy(c => c.DisplayOrder))
			{
				var curSensorMsgComp = curComponent as CustomMessageViewModel.SensorCustomMessageComponent;
				if (curSensorMsgComp != null)
					returnMsg += currentSensorValues[curComponent.ID].Item2;
				else
					returnMsg += curComponent.GenValue();
			}

            return returnMsg;
        } 

        #endregion Public Methods
    }
}
