/*
 * Keeps the stored quality-check definitions for the current device configuration's ship in step
 * with that configuration. GenerateSystemQualityDefinitions reads the IsSystemDefinitionsEnabled
 * app setting. It either runs four generation steps in order or deletes every system definition
 * for the ship. Each database method opens its own context, filters rows by ship ID and wraps them
 * as QualityDefinition objects built with the current device configuration. The time-source step
 * deletes stale definitions, refreshes the ones it keeps, creates definitions for uncovered time
 * servers, and then saves once.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.QAQCDefinitionRepositories.Interfaces;
using CALLAREL.QAQCModel.Definitions;

namespace CALLAREL.QAQCDefinitionRepositories
{
    public partial class QAQCDefinitionRepository : IQAQCDefinitionRepository
    {
        private readonly IAppSettingsRepository _appSettingsRepository;
        private readonly IDeviceConfigurationRepository _deviceRepository;
        private const int MaxLengthDisplayName = 64;
        private static ReferenceModel _referenceModel;
        /// <summary>
        /// Bound at construction to the shared ReferenceModel.Instance.
        /// </summary>
        protected readonly ReferenceModel Reference = ReferenceModel.Instance;
        public QAQCDefinitionRepository(IAppSettingsRepository appSettings, IDeviceConfigurationRepository devRepo)
        {
            _appSettingsRepository = appSettings;
            _deviceRepository = devRepo;
        }


        public void GenerateSystemQualityDefinitions()
        {
            // bool.Parse accepts only "true" or "false", ignoring case and surrounding whitespace.
            // A missing key yields null, and the call throws instead of falling back to either
            // branch.
            if (bool.Parse(ConfigurationManager.AppSettings["IsSystemDefinitionsEnabled"]))
            {
                GenerateSystemTimeoutQualityDefinitions();
                GenerateSystemRangeQualityDefinitions();
                GenerateSystemNmeaCheckDefinitions();
                GenerateSystemTimesourceCheckDefinitions();
            }
            else
            {
                // When disabled, system definitions are removed rather than left in the database
                // inactive.
                ClearSystemDefinitions();
            }
        }

        private void ClearSystemDefinitions()
        {
            using (var dbEntitiesContext = new callarelEntities())
            {
                var deviceConfig = _deviceRepository.CurrentDeviceConfiguration;
                // Without a device configuration there is no ship to scope by, so nothing is
                // deleted.
                if (deviceConfig == null) return;
                var shipId = deviceConfig.Ship.ID;

                // The first ToList runs the database query. The projection then calls a
                // constructor that takes the device configuration, so it runs in memory.
                var systemDefs = dbEntitiesContext.quality_definition.Where(d => d.ship_id == shipId && d.is_system == true)
                    .ToList().Select(q => new QualityDefinition(q, _deviceRepository.CurrentDeviceConfiguration)).ToList();

                DeleteQualityDefinitions(systemDefs, dbEntitiesContext);
                // DeleteQualityDefinitions only stages the removals on this context. They are
                // written to the database here.
                dbEntitiesContext.SaveChanges();
            }
        }

        /// <summary>
        /// Returns only enabled definitions for the current ship, or an empty list when no device
        /// configuration exists.
        /// </summary>
        public List<QualityDefinition> GetAllQaqcDefinitions()
        {
            using (var dbEntitiesContext = new callarelEntities())
            {
                var deviceConfig = _deviceRepository.CurrentDeviceConfiguration;
                if (deviceConfig == null)
                {
                    return new List<QualityDefinition>();
                }
                var shipId = deviceConfig.Ship.ID;
                return dbEntitiesContext.quality_definition.Where(d => d.ship_id == shipId && d.is_enabled == true).ToList().Select(
                    (q) => new QualityDefinition(q, _deviceRepository.CurrentDeviceConfiguration)).ToList();
            }
        }

        public List<QualityDefinition> GetQAQCDefsForMessageDef(Guid messageDefId, List<QualityDefinition> allDefinitions)
        {
            using (var dbEntitiesContext = new callarelEntities())
            {
                // Filters the supplied list in memory and never touches the database. A definition
                // matches when any of its parameters has a base message whose ID equals
                // messageDefId. Parameters with no base message are skipped, and matches are
                // sorted by DisplayName.
                var definitions = from q in allDefinitions
                                  where q.QualityParameters.Any(p => p.ParameterBaseMessage != null && p.ParameterBaseMessage.ParameterBaseId == messageDefId)
                                  orderby q.DisplayName
                                  select q;
                return definitions.ToList();
            }
        }

        public ParameterUnitsBase GetParameterUnitsBase(Guid dataFieldId)
        {
            var config = _deviceRepository.CurrentDeviceConfiguration;
            // This default, units ID 2 with symbol "None", is returned when the field is not
            // found, is not a DataFieldDefinitionModel, or its selected units are not a
            // UnitsModel. For example, a field whose units model has ID 5 and symbol "m" yields
            // {5, "m"}.
            var parameterUnitsBase = new ParameterUnitsBase { UnitsId = 2, UnitsSymbol = "None" };
            var field = config.ConfigModels.Select(m => m.Value).FirstOrDefault(v => v.ID == dataFieldId);

            if (field == null || !(field is DataFieldDefinitionModel)) return parameterUnitsBase;
            var dataFieldDefinition = field as DataFieldDefinitionModel;
            var unit = (dataFieldDefinition != null ? (dataFieldDefinition.Units.SelectedRefModel as UnitsModel) : null);
            if (unit == null) return parameterUnitsBase;

            parameterUnitsBase.UnitsId = unit.ID;
            parameterUnitsBase.UnitsSymbol = unit.Symbol;
            return parameterUnitsBase;
        }

        private void GenerateSystemTimesourceCheckDefinitions()
        {
            // newList collects stored definitions to delete and updatedList collects brand-new
            // definitions to create. isEnabled turns false once any kept definition's device is
            // not a TimeServerModel.
            var newList = new List<QualityDefinition>();
            var currentList = new List<QualityDefinition>();
            var updatedList = new List<QualityDefinition>();
            var isEnabled = true;
            using (var dbEntitiesContext = new callarelEntities())
            {
                var deviceConfig = _deviceRepository.CurrentDeviceConfiguration;
                if (deviceConfig == null) return;
                var shipId = deviceConfig.Ship.ID;
                // configModels holds every physical device, and the loop below checks each match
                // against TimeServerModel. timeServers holds only the configured time servers.
                var configModels = deviceConfig.ConfigModels.Where(m => m.Value is PhysicalDeviceModel).Select(m => (m.Value as PhysicalDeviceModel)).ToList();
                var timeServers = deviceConfig.ConfigModels.Where(m => (m.Value as TimeServerModel) != null).Select(m => (m.Value as TimeServerModel)).ToList();

                // Loads only this ship's system definitions that use the Timesource quality
                // function.
                var currentQaList = dbEntitiesContext.quality_definition.Where(
                    d => d.ship_id == shipId && d.is_system && d.quality_function_id == (int)QualityFunctions.Timesource).ToList().Select(q => new QualityDefinition(q, deviceConfig)).ToList();

                var timeServerIds = timeServers.Select(t => t.ID).ToList();

                foreach (var qualityDefinition in currentQaList)
                {
                    // A definition that fails ValidateConfigReferences is queued for deletion.
                    if (!ValidateConfigReferences(qualityDefinition))
                    {
                        newList.Add(qualityDefinition);
                    }
                    else
                    {
                        // A definition is also deleted if any of its time-server parameters names
                        // a device that is no longer among the configured time servers.
                        if (qualityDefinition.QualityParameters.Any(p => (p.QualityInputCategory.QualityInputCategoryId == (int)QualityInputCategories.TimeServer && !timeServerIds.Contains(p.ParameterBaseDevice.ParameterBaseId))))
                        {
                            newList.Add(qualityDefinition);
                        }
                    }
                }

                DeleteQualityDefinitions(newList, dbEntitiesContext);
                // The kept definitions are refreshed below so that their names and address follow
                // the current configuration.
                currentList = currentQaList.Except(newList).ToList(); // get the rest

                foreach (var timesourceCheckDefinition in currentList)
                {
                    // Only the first parameter's device is used, so First requires each kept
                    // definition to have at least one parameter.
                    var timeServer = configModels.FirstOrDefault(m => m.ID == timesourceCheckDefinition.QualityParameters.First().ParameterBaseDevice.ParameterBaseId);
                    if (timeServer is TimeServerModel)
                    {
                        // Names are rebuilt from the server's current display name. A server shown
                        // as NTP1 gives "TIME SOURCE CHECK: NTP1", and data field 0 becomes
                        // "SEVERITY OF TIME SOURCE CHECK: NTP1".
                        timesourceCheckDefinition.DisplayName = "TIME SOURCE CHECK: " + timeServer.DisplayName;
                        timesourceCheckDefinition.QualityDatafields[0].DisplayName = "SEVERITY OF " + timesourceCheckDefinition.DisplayName;
                        timesourceCheckDefinition.QualityDatafields[0].CalcResultName = "SEVERITY OF " + timesourceCheckDefinition.DisplayName;
                        timesourceCheckDefinition.QualityDatafields[0].DataFieldCategoryId = 19;
                        timesourceCheckDefinition.QualityDatafields[0].DataFieldPosition = 1;

                        timesourceCheckDefinition.QualityDatafields[1].DisplayName = "TIME OFFSET OF " + timesourceCheckDefinition.DisplayName;
                        timesourceCheckDefinition.QualityDatafields[1].CalcResultName = "TIME OFFSET  OF " + timesourceCheckDefinition.DisplayName;
                        timesourceCheckDefinition.QualityDatafields[1].DataFieldCategoryId = 20;
                        timesourceCheckDefinition.QualityDatafields[1].DataFieldPosition = 2;

                        // The argument carrying the server's IpAddress is dereferenced directly,
                        // so each kept definition must already hold the TimesourceTimesource
                        // argument.
                        var ipAddressArg = timesourceCheckDefinition.QualityFunctionArguments.ToList().FirstOrDefault(a => a.FunctionParameterId == (int)PersistedFunctionParameters.TimesourceTimesource);
                        ipAddressArg.ArgumentValue = ((TimeServerModel)timeServer).IpAddress;
                        ipAddressArg.ParameterUnitsBase = new ParameterUnitsBase { UnitsId = 2 };
                    }
                    else // Time server is missing
                    {
                        // This stays false for the rest of the call. Because this loop runs before
                        // creation, every definition created below then starts disabled and
                        // unlogged.
                        isEnabled = false;
                    }
                }

                // Stages the refreshed definitions on the same context as the deletions.
                UpdateQualityDefinitions(currentList, dbEntitiesContext);

                // Flattens the device IDs from every parameter of every kept definition. With
                // servers A and B and one kept definition referencing A, only B gets a new
                // definition.
                var usedTimesourceIds = currentList.Select(d => d.QualityParameters.Select(p => p.ParameterBaseDevice.ParameterBaseId).ToList()).SelectMany(ids => ids, (ids, timesourceInDef) => timesourceInDef).ToList();
                var unusedTimeServers = timeServers.Where(t => !usedTimesourceIds.Contains(t.ID)).ToList();

                foreach (var timeServer in unusedTimeServers)
                {
                    var newDefId = Guid.NewGuid();
                    // The code below indexes QualityDatafields 0 and 1, so the definition this
                    // constructor returns must already hold at least two data fields.
                    var qualityDef = new QualityDefinition(newDefId, shipId, 7)
                    {
                        QualityParameters = CreateTimesourceCheckQualityParameters(newDefId, timeServer),
                        QualityFunctionArguments = CreateTimesourceCheckQualityFunctionArguments(newDefId, timeServer),
                        QualityExpression = string.Empty,
                        DisplayName = "TIME SOURCE CHECK: " + timeServer.DisplayName,
                        IsEnabled = isEnabled,
                        IsLogged = isEnabled,
                        IsEquation = false,
                        IsSystem = true,
                        ShipID = shipId
                    };

                    qualityDef.QualityDatafields[0].DisplayName = "SEVERITY OF " + qualityDef.DisplayName;
                    qualityDef.QualityDatafields[0].CalcResultName = "SEVERITY OF " + qualityDef.DisplayName;
                    qualityDef.QualityDatafields[0].DataFieldCategoryId = 19;
                    qualityDef.QualityDatafields[0].DataFieldPosition = 1;

                    qualityDef.QualityDatafields[1].DisplayName = "TIME OFFSET OF " + qualityDef.DisplayName;
                    qualityDef.QualityDatafields[1].CalcResultName = "TIME OFFSET  OF " + qualityDef.DisplayName;
                    qualityDef.QualityDatafields[1].DataFieldCategoryId = 20;
                    qualityDef.QualityDatafields[1].DataFieldPosition = 2;
                    // Only newly created definitions get a fresh TimeFormat; kept definitions keep
                    // theirs.
                    qualityDef.QualityDatafields[1].TimeFormat = new RefModel();

                    updatedList.Add(qualityDef);
                }

                CreateQualityDefinitions(updatedList, dbEntitiesContext);
                // Deletions, updates and creations all share this context and are committed
                // together by this one SaveChanges call.
                dbEntitiesContext.SaveChanges();
            }
        }
    }
}
