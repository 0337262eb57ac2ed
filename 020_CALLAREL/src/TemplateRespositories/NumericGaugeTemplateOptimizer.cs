/*
 * Fills a numeric gauge template from exactly one data field with no user input. The field's id
 * and name are bound to the gauge, a digital font is set, and the gauge is sized to fill its
 * container. Any other number of data fields, or any other failure, is logged and returned as
 * false.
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
	internal class NumericGaugeTemplateOptimizer : DefaultTemplateModelOptimizer
	{
		#region Ctor

		public NumericGaugeTemplateOptimizer(IDeviceConfigurationRepository config, IReferenceRepository reference)
		: base(config, reference)
		{ }

		#endregion

		public bool Optimize(ref EditableTemplateModel templateModel, IList<ConfigModel> dataSources)
		{
			try
			{
				var gModel = templateModel as NumericGaugeTemplate;
				var gView = new NumericGaugeControl();

				// Message definitions are split out here but play no part in the gauge.
				seperateMessagesAndDatafields(dataSources, out IEnumerable<MessageDefinitionModel> messageDefs, out IEnumerable<DataFieldDefinitionModel> datafieldDefs);

				// we only support 1 item now...
				if (datafieldDefs.Count() != 1) throw new ArgumentException("Only one source can be specified for a numeric gauge");

				// The count check above makes First safe here.
				var dfModel = datafieldDefs.First();
				gView.ItemId = dfModel.ID;
				gView.ItemDisplayName = dfModel.DisplayName;
				gView.UseThemeColor = true;
				// Font 20 keeps the single value readable as a digital readout.
				gView.Font = "Digital";
				gView.FontSize = 20;

				var customLabel = new CustomLabel();
				customLabel.Text = gView.DisplayText;
				gView.CustomLabels.Add(customLabel);

				// An empty file list is passed because no files are attached to a generated gauge.
				gModel.UpdateFromViewModel(gView, Enumerable.Empty<CFEModel.Models.CallarelFileModel>().ToList());
				gModel.HeightPercentage = 100;
				gModel.WidthPercentage = 100;

				return true;
			}
			catch (Exception e)
			{
				LogManager.GetCurrentClassLogger().Error(e, "Error optimizing numeric gauge template!");
				// The false result lets the factory report that optimizing failed.
				return false;
			}
		}
	}
}
