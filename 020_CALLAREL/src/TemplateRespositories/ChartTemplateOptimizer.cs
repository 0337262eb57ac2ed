/*
 * Fills a chart template from chosen data sources with no user input. Each data field becomes one
 * series plotted over time on the primary axis, and the chart is titled with the joined display
 * names. Message definitions are separated out but never drawn. Any failure is logged and reported
 * as false instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.TemplateManagerModel.TemplateModels;
using NLog;
using CALLAREL.TemplateManagerModel.ViewModels.Charts;

namespace CALLAREL.TemplateRespositories
{
	/// <summary>
	/// Takes a list of ConfigModels (Datafield, GIS msg. etc) and attempts to create an optimized
	/// template without interaction with the user (i.e. from the trigger wizard)
	/// </summary>
	internal class ChartTemplateOptimizer : DefaultTemplateModelOptimizer
	{
		#region Ctor

		public ChartTemplateOptimizer(IDeviceConfigurationRepository config, IReferenceRepository reference)
		: base(config, reference)
		{ }

		#endregion

		public bool Optimize(ref EditableTemplateModel templateModel, IList<ConfigModel> dataSources)
		{
			try
			{
				// If the model is not a ChartTemplate, cModel is null and the write to its Title
				// throws; the catch then returns false.
				var cModel = templateModel as ChartTemplate;
				var cView = new ChartControl();
				cView.Series = new List<Series>();

				seperateMessagesAndDatafields(dataSources, out IEnumerable<MessageDefinitionModel> messageDefs, out IEnumerable<DataFieldDefinitionModel> datafieldDefs);


				foreach (var dfModel in datafieldDefs)
				{
					var series = new Series()
					{
						ItemId = dfModel.ID,
						ItemDisplayName = dfModel.DisplayName,
						XValueType = "DateTime",
						YValueType = "Double",
						Color = "",
						YChartAxis = CharAxisDesignation.Primary
					};

					// A marker size of 3 keeps the points small on dense time series.
					series.SeriesMarker.Size = 3;

					cView.Series.Add(series);

				}

				// setup title
				cModel.Title = string.Join(", ", datafieldDefs.Select(df => df.DisplayName)).Trim(COMMA);

				// update template with view model
				cModel.UpdateFromViewModel(cView, Enumerable.Empty<CFEModel.Models.CallarelFileModel>().ToList());
				cModel.HeightPercentage = 100;
				cModel.WidthPercentage = 100;

				return true;

			}
			catch (Exception e)
			{
				LogManager.GetCurrentClassLogger().Error(e, "Error optimizing chart template!");
				// A false result tells the factory the template was left unfilled or only partly
				// filled.
				return false;
			}
		}
	}
}
