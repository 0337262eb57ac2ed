/*
 * Implements the QAQC data manager by parsing quality-message observations into per-source
 * observation sets; every other member, historical data included, throws NotSupportedException.
 * ParseObservation looks up the quality definition for the observation's source in the repository.
 * It then requires at least one calculation-dependency relationship before running the QAQC
 * parser.
 */
using System.Collections.Generic;
using System.Linq;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.QAQCDefinitionRepositories.Interfaces;
using CALLAREL.QAQCModel.Definitions;

namespace CALLAREL.QAQCManagerModel
{
	public class QAQCSignalRManager : IQaqcDataManager
	{
		// QAQC Boundaries
		private readonly IQAQCDefinitionRepository _qaqcRepository;

		// Observation Parsers
		private readonly IObservationParser _parser;

		public QAQCSignalRManager(IQAQCDefinitionRepository qaqcRepo, IDeviceConfigurationRepository deviceConfigurationRepository, IQAQCDefinitionRepository qaqcDefinitionRepository)
		{
			_qaqcRepository = qaqcRepo;
			// The parser gets the third constructor argument, while the definition lookups in
			// ParseObservation use the first.
			_parser = new QAQCObservationParser(deviceConfigurationRepository, qaqcDefinitionRepository);
		}

		public string BaseRetrievalUrl { get; set; }

		public string GenerateHistoricalDataSetCode(DatasetRequest req)
		{
			throw new System.NotSupportedException();
		}

		public ObservationSet[] GenerateHistoricalDataSet(DatasetRequest req)
		{
			throw new System.NotSupportedException();
		}

		public ObservationSet[] GenerateAllHistoricalDataSetCode(DatasetRequest req)
		{
			throw new System.NotSupportedException();
		}

		public ObservationSet[] GetObservationSets(string code)
		{
			throw new System.NotSupportedException();
		}

		// Parse an observation and resolve it to the datafield ID that it was created for.
		// Must use the qaqcId to detect what type of datafield the observation was created for.
		public ObservationSet[] ParseObservation(Observation value)
		{
			// Returns an empty array, never null, when the input is null, the source is not a
			// quality message, the definition is unknown, there are no calculation-dependency
			// relationships or the parse yields nothing.
			if (value != null && value.Source.SourceType == SourceType.QualityMessage)
			{
				QualityDefinition def = _qaqcRepository.QualityDefinitions.FirstOrDefault(f => f.ID == value.Source.Id);
				if (def == null)
					return new ObservationSet[0];
				List<DataFieldDefinitionModel> datafields =
					def.Relationships.Where(x => x.Type == RelationshipType.CalculationDependency)
						.Select(y => y.RelatedConfigModel as DataFieldDefinitionModel)
						.ToList();
				if (datafields != null && datafields.Count > 0)
				{
					Observation[] observations = _parser.Parse(value as MessageObservation);
					// Parsed observations are grouped by their Source, so three observations from
					// two sources give two sets, in first-seen order.
					if (observations.Length != 0)
						return observations.GroupBy(x => x.Source).Select(source => new ObservationSet(source.Key, source.AsEnumerable())).ToArray();
				}
			}
			return new ObservationSet[0];
		}

		public ObservationSet[] ParseObservations(ObservationSet value)
		{
			throw new System.NotSupportedException();
		}

		public void UpdateSourcesOnPublish(DeviceConfigurationModel newDeviceConfiguration)
		{
			throw new System.NotSupportedException();
		}
    }
}
