/*
 * Loads the current ship's quality definitions from an entity context and fills in their display
 * data from the reference model and the device configuration. RequestQualityDefinitions builds
 * each definition from its stored row and sets data field categories, parameter units and alert
 * type names. A second pass then gives each definition the ship, a comma delimiter and its result
 * data fields. An empty list comes back when no device configuration is loaded or the context has
 * no quality_definition set.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Linq;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.QAQCDefinitionRepositories.Interfaces;
using CALLAREL.QAQCModel.Definitions;

#endregion

namespace CALLAREL.QAQCDefinitionRepositories
{
	public partial class QAQCDefinitionRepository : IQAQCDefinitionRepository
	{
		private List<QualityDefinition> RequestQualityDefinitions(callarelEntities context)
		{
			// Every QualityDefinition is built from the current device configuration, so without
			// one nothing can be loaded.
			if(null == _deviceRepository.CurrentDeviceConfiguration)
			{
				return new List<QualityDefinition>();
			}

			int shipId = _appSettingsRepository.GetCurrentShipID();
			var selectedShip = ReferenceModel.Instance.Ships[shipId];

			var qualityAlertTypes = ReferenceModel.Instance.QualityAlertTypes;
			// Get all of the persisted configuration related items and place the difinitions into a list
			List<QualityDefinition> definitions = new List<QualityDefinition>();

			if(null == context.quality_definition)
			{
				return definitions;
			}
			// Only rows for the current ship are read, sorted by display name, and ToList runs the
			// query before the loop starts.
			foreach(var q in context.quality_definition.Where(e => e.ship_id == shipId).OrderBy(o => o.display_name).ToList() )
			{
				var qualityDefinition = new QualityDefinition(q, _deviceRepository.CurrentDeviceConfiguration) { ShipID = shipId };

				foreach(var qualityDataField in q.quality_data_field_def)
				{
					// Rows with no category id keep the category they were built with; a non-null
					// id indexes Reference.DataFieldCategories.
					var cat = qualityDataField?.data_field_cat_id;
					if(cat != null)
						qualityDefinition.QualityDatafields.FirstOrDefault(f => f.QualityDatafieldId == qualityDataField.quality_data_field_def_id).Category.SelectedRefModel =
							(UERefModel)Reference.DataFieldCategories[(int)cat];
				}

				// Units are resolved here from the parameter ids as loaded.
				foreach(var param in qualityDefinition.QualityParameters)
				{
					// Need to associate parameter to qualit_definition_id for loading
					if(param.ParameterBaseDataField.ParameterBaseId != Guid.Empty)
					{
						// The parameter's base id is looked up among the configuration model
						// values; units are copied only when that model is a
						// DataFieldDefinitionModel whose selected units are a UnitsModel.
						var df = _deviceRepository.CurrentDeviceConfiguration.ConfigModels.Select(a => a.Value).FirstOrDefault(t => t.ID == param.ParameterBaseDataField.ParameterBaseId);

						if(df is DataFieldDefinitionModel)
						{
							if (((DataFieldDefinitionModel) df).Units.SelectedRefModel is UnitsModel unitsModel)
							{
								param.ParameterUnitsBase.UnitsId = unitsModel.ID;
								param.ParameterUnitsBase.UnitsSymbol = unitsModel.Symbol;
							}
						}
					}
				}

				foreach (var alert in qualityDefinition.QualityAlerts)
				{
					// The alert type name is taken from the reference entry whose ID matches the
					// alert's type id.
					alert.QualityAlertType.QualityAlertTypeName = qualityAlertTypes.FirstOrDefault(
						e => e.Value.ID == alert.QualityAlertType.QualityAlertTypeId).Value.Name;
				}

				definitions.Add(qualityDefinition);
			}

			// This query has no ship filter, so every data field row is read and stamped with the
			// current ship id; rows are matched to definitions below by QualityDefinitionId.
			var getQualityDatafields = (from q in context.quality_data_field_def
				select new QualityDatafield
				{
					QualityDatafieldId = q.quality_data_field_def_id, ID = q.quality_data_field_def_id,
					QualityDefinitionId = q.quality_definition_id, CalcResultName = q.calc_result_name,
					DisplayOrder = q.display_order, DisplayName = q.display_name, ShipID = shipId
				}).ToList();


			foreach(var def in definitions)
			{
				// The parameters' data fields carry their categories as the configuration loaded
				// them (DataFieldDefinitionModel.Category); the SS_FIELD_NAMES library ids and the
				// DataFieldCategory relationships read here before exist in no model of this code.

				def.Ship = selectedShip;
				// Each definition gets a new list that holds only the comma character.
				def.Delimiters = new List<AsciiCharacterModel>
					{Reference.AsciiCharacters[(int) CharactersEnum.COMMA]};
				foreach (var qualityDatafield in getQualityDatafields.Where(d => d.QualityDefinitionId == def.ID).ToList())
				{
					qualityDatafield.Ship = selectedShip;
					def.AddQualityResultDataFieldDef(qualityDatafield);
				}
			}

			return definitions;
		}

		public QualityFunction QualityFunction { get; set; }
		public List<QualityFunctionModel> ReferenceFunctions { get; set; }

		public callarelEntities Context
		{
			get
			{
				// Each read creates a separate context, so two reads never share tracked entities.
				return new callarelEntities();
			}
		}
	}
}
