/*
 * Fills a linear gauge template from data sources with no user input. The scale range comes from
 * the shared quality-range logic, and each data field gets one pointer coloured by the theme. The
 * joined field names become the gauge's display text, its template name and a custom label.
 * Message definitions are ignored, and any failure is logged and returned as false.
 */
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
	internal class LinearGaugeTemplateOptimizer : DefaultTemplateModelOptimizer
	{
		#region Ctor

		public LinearGaugeTemplateOptimizer(IDeviceConfigurationRepository config, IReferenceRepository reference)
		: base(config, reference)
		{ }

		#endregion

		public bool Optimize(ref EditableTemplateModel templateModel, IList<ConfigModel> dataSources)
		{
			try
			{
				// A model that is not a LinearGaugeTemplate makes gModel null, so the update at
				// the end throws and the result is false.
				var gModel = templateModel as LinearGaugeTemplate;
				var gView = new LinearGaugeControl();

				seperateMessagesAndDatafields(dataSources, out IEnumerable<MessageDefinitionModel> messageDefs, out IEnumerable<DataFieldDefinitionModel> datafieldDefs);

				int min, max;
				// With no matching quality ranges the scale stays at 0 to 20.
				getMinMax(dataSources, out min, out max);

               // A new control may have no scale, and the next lines need one to set the bounds.
               if (gView.Scale == null)
                {
					gView.Scale = new LinearScale();
                }

				gView.Scale.Min = min;
				gView.Scale.Max = max;


				// Only data fields get pointers; a list holding only messages gives a gauge with
				// none.
				foreach (var dfModel in datafieldDefs)
				{
					gView.Pointers.Add(new LinearScalePointer
					{
						ItemId = dfModel.ID,
						DataFieldDisplayName = dfModel.DisplayName,
						UseThemeColor = true
					});

				}

				// Trim removes separators left by empty or trailing names.
				gView.DisplayText = string.Join(", ", datafieldDefs.Select(df => df.DisplayName)).Trim(COMMA);
				gView.TemplateName = gView.DisplayText;

				var customLabel = new CustomLabel();
				customLabel.Text = gView.DisplayText;
				gView.CustomLabels.Add(customLabel);

				gModel.UpdateFromViewModel(gView, Enumerable.Empty<CFEModel.Models.CallarelFileModel>().ToList());
				gModel.HeightPercentage = 100;
				// The gauge is sized to fill its whole container.
				gModel.WidthPercentage = 100;

				return true;
			}
			catch (Exception e)
			{
				LogManager.GetCurrentClassLogger().Error(e, "Error optimizing linear gauge template!");
				return false;
			}
		}
	}
}
