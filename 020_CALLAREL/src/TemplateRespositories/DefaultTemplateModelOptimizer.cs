/*
 * Base class for the template optimizers, holding the shared configuration and reference
 * repositories. It splits config models into message definitions and data field definitions. From
 * the data fields' category and unit pairs it also derives a default value range that covers every
 * matching quality range.
 */
using System.Collections.Generic;
using System.Linq;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.TemplateManagerModel.TemplateModels;
using NLog;


namespace CALLAREL.TemplateRespositories
{
	internal abstract class DefaultTemplateModelOptimizer
	{
		#region Ctor

		public DefaultTemplateModelOptimizer(IDeviceConfigurationRepository config, IReferenceRepository reference)
		{
			_configuration = config;
			_reference = reference;
		}

		#endregion	

		protected void seperateMessagesAndDatafields(IList<ConfigModel> sources, out IEnumerable<MessageDefinitionModel> messageDefs, out IEnumerable<DataFieldDefinitionModel> datafieldDefs)
		{
			// Both results are lazy filters over sources, so they are re-run on each enumeration;
			// a null sources list leaves both outputs null.
			messageDefs = sources?.Where(cm => (cm is MessageDefinitionModel)).Cast<MessageDefinitionModel>();
			datafieldDefs = sources?.Where(cm => (cm is DataFieldDefinitionModel)).Cast<DataFieldDefinitionModel>();
		}

		private IEnumerable<(int, int)> getDatafieldCategoryUnitSet(IList<ConfigModel> dataSources)
		{
			IEnumerable<MessageDefinitionModel> messageDefs;
			IEnumerable<DataFieldDefinitionModel> datafieldDefs;

			seperateMessagesAndDatafields(dataSources, out messageDefs, out datafieldDefs);

			// This throws if a field's Category or Units, or their selected reference model, is
			// null.
			List<(int, int)> categoryUnits = datafieldDefs
				.Select(c => new { categoryID = c.Category.SelectedRefModel.ID, unitID = c.Units.SelectedRefModel.ID })
				.AsEnumerable()
				.Select(c => (c.categoryID, c.unitID))
				.ToList();

			return categoryUnits;
		}

		/// <summary>
		/// The range starts at 0..20 and can only widen: ranges (-10, 50) and (5, 100) give min -10
		/// and max 100. Fractional bounds are cut to int.
		/// </summary>
		protected void getMinMax(IList<ConfigModel> dataSources, out int min, out int max)
		{
			min = 0;
			max = 20;
			foreach ((int, int) dfCatUnit in getDatafieldCategoryUnitSet(dataSources))
			{
				// Only the first quality range whose category and unit both match is used for each
				// field.
				var qualityRange = _reference.Reference.QualityDefaultRanges.Values.FirstOrDefault(q => q.DataFieldCategory.ID == dfCatUnit.Item1 && q.Units.ID == dfCatUnit.Item2);
				if (qualityRange != null)
				{
					if (min > qualityRange.LowerBound) min = (int)qualityRange.LowerBound;
					if (max < qualityRange.UpperBound) max = (int)qualityRange.UpperBound;
				}
			}
		}

		#region Fields

		protected readonly IDeviceConfigurationRepository _configuration;
		protected readonly IReferenceRepository _reference;
		/// <summary>
		/// Used to trim leading and trailing commas and spaces from joined display names.
		/// </summary>
		protected static readonly char[] COMMA = new char[] { ',', ' ' };

		#endregion

	}
}
