using System;
using System.Collections.Generic;
using System.Linq;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.TemplateManagerModel.TemplateModels;
using NLog;
using CALLAREL.TemplateManagerModel.ViewModels.Gauges;

namespace CALLAREL.TemplateRespositories
{
	/// <summary>
	/// Takes a list of ConfigModels (Datafield, GIS msg. etc) and attempts to create an optimized
	/// template without interaction with the user (i.e. from the trigger wizard)
	/// </summary>
	internal class RadialGaugeTemplateOptimizer : DefaultTemplateModelOptimizer
	{
		#region Ctor

		public RadialGaugeTemplateOptimizer(IDeviceConfigurationRepository config, IReferenceRepository reference)
		: base(config, reference)
		{ }

		#endregion

		/// <summary>
		/// Builds a radial gauge with one pointer per data field on a scale sized by getMinMax.
		/// Unlike the linear gauge, this assumes the new control already provides Scale.
		/// </summary>
		public bool Optimize(ref EditableTemplateModel templateModel, IList<ConfigModel> dataSources)
		{
			try
			{
				var gModel = templateModel as RadialGaugeTemplate;
				var gView = new RadialGaugeControl();

				seperateMessagesAndDatafields(dataSources, out IEnumerable<MessageDefinitionModel> messageDefs, out IEnumerable<DataFieldDefinitionModel> datafieldDefs);

				int min, max;
				getMinMax(dataSources, out min, out max);

				gView.Scale.Min = (double)min;
				gView.Scale.Max = (double)max;

				// if any of the units are degrees, and min == 0, and max = 360, mimic Wind Direction gauge start and end angles
				if (datafieldDefs.Any(df => df.Units.SelectedRefModel?.ID == 4) && min == 0 && max == 360)
				{
					gView.Scale.StartAngle = 90;
					gView.Scale.EndAngle = 360;
				}

				foreach (var dfModel in datafieldDefs)
				{
					gView.Pointers.Add(new RadialScalePointer
					{
						ItemId = dfModel.ID,
						ItemDisplayName = dfModel.DisplayName,
						UseThemeColor = true
					});

				}

				gView.DisplayText = string.Join(", ", datafieldDefs.Select(df => df.DisplayName)).Trim(COMMA);

				var customLabel = new CustomLabel();
				customLabel.Text = gView.DisplayText;
				gView.CustomLabels.Add(customLabel);

				// Height and width percentages are left untouched here, unlike the other gauges.
				gModel.UpdateFromViewModel(gView, Enumerable.Empty<CFEModel.Models.CallarelFileModel>().ToList());
				return true;
			}
			catch (Exception e)
			{
				LogManager.GetCurrentClassLogger().Error(e, "Error optimizing radial gauge template!");
				return false;
			}
		}
	}
}
