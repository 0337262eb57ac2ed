/*
 * Turns data source ids into config models and hands them to the optimizer that matches a
 * template's runtime type. The constructor builds one optimizer per supported template type, and
 * every later call reuses them. Ids are looked up first in the current device configuration. Any
 * id not found there is matched against data field categories and wrapped as a reference-source
 * data field.
 */
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.DataManagerModel;
using CALLAREL.TemplateManagerModel.TemplateModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALLAREL.TemplateRespositories
{
	public class DefaultTemplateModelOptimizerFactory
	{
		#region Ctor

		public DefaultTemplateModelOptimizerFactory(IDeviceConfigurationRepository config, IReferenceRepository reference, IReferenceDataSources refDataSources)
		{
			_configuration = config;
			_refDataSources = refDataSources;

			// Every optimizer shares the same configuration and reference repositories.
			_rtdOptimizer = new RealTimeDisplayTemplateOptimizer(config, reference);
			_lgOptimizer = new LinearGaugeTemplateOptimizer(config, reference);
			_ngOptimizer = new NumericGaugeTemplateOptimizer(config, reference);
			_rgOptimizer = new RadialGaugeTemplateOptimizer(config, reference);
			_chartOptimizer = new ChartTemplateOptimizer(config, reference);
		}

		#endregion

		/// <summary>
		/// Returns false for unsupported template types and whenever the chosen optimizer fails.
		/// </summary>
		public bool Optimize(ref EditableTemplateModel templateModel, Guid[] dataSourceIDs)
		{
			IList<ConfigModel> sources = getConfigModelsFromIDs(dataSourceIDs);

			// The match is on the exact runtime class name, so a subclass of a supported template
			// falls through to false.
			switch (templateModel.GetType().Name)
			{
				case nameof(RealTimeDisplayTemplate):
					return _rtdOptimizer.Optimize(ref templateModel, sources);

				case nameof(LinearGaugeTemplate):
					return _lgOptimizer.Optimize(ref templateModel, sources);

				case nameof(NumericGaugeTemplate):
					return _ngOptimizer.Optimize(ref templateModel, sources);

				case nameof(RadialGaugeTemplate):
					return _rgOptimizer.Optimize(ref templateModel, sources);

				case nameof(ChartTemplate):
					return _chartOptimizer.Optimize(ref templateModel, sources);

				default:
					return false;
			}
		}

		/// <summary>
		/// Order follows dataSourceIDs; ids that match nothing are dropped silently, so the list
		/// can be shorter than the input.
		/// </summary>
		protected IList<ConfigModel> getConfigModelsFromIDs(Guid[] dataSourceIDs)
		{
			List<ConfigModel> retVal = new List<ConfigModel>();

			// A null array gives an empty list, so each optimizer still gets a non-null list.
			if (dataSourceIDs == null) { return retVal; }

			foreach (var curID in dataSourceIDs)
			{
				if (_configuration.CurrentDeviceConfiguration.ConfigModels.ContainsKey(curID))
				{
					retVal.Add(_configuration.CurrentDeviceConfiguration.ConfigModels[curID]);
				}
				else
				{
					// The category whose DataHubSourceID equals the id is the fallback source when
					// the device configuration lacks the id.
					var dfpCatModel = _configuration.Reference.DataFieldCategories.Values.FirstOrDefault(c => c.DataHubSourceID == curID);

					// Both the category and its registered reference data field are needed; if
					// either is missing, the id is skipped.
					if (dfpCatModel != null && _refDataSources.CategoryReferenceDataField.ContainsKey(dfpCatModel.ID))
					{
						var dfpDefModel = _refDataSources.CategoryReferenceDataField[dfpCatModel.ID];

						// The wrapper takes its display name and description from the category,
						// and its category and units from the reference definition.
						var dfpConfigModel = new ReferenceSourceDataField(dfpDefModel, dfpCatModel.DataHubSourceID);
						dfpConfigModel.DisplayName = dfpCatModel.Name;
						dfpConfigModel.Description = dfpCatModel.Description;

						dfpConfigModel.Category = dfpDefModel?.Category;
						dfpConfigModel.Units = dfpDefModel?.Units;

						retVal.Add(dfpConfigModel);
					}
				}
			}

			return retVal;
		}

		#region Fields

		private readonly IDeviceConfigurationRepository _configuration;
		private RealTimeDisplayTemplateOptimizer _rtdOptimizer; 
		private LinearGaugeTemplateOptimizer _lgOptimizer;
		private NumericGaugeTemplateOptimizer _ngOptimizer;
		private RadialGaugeTemplateOptimizer _rgOptimizer;
		private ChartTemplateOptimizer _chartOptimizer;

		private IReferenceDataSources _refDataSources;

		#endregion
	}
}
