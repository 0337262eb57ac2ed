/*
 * Builds the QAQC calculation pipeline from the repository's quality definitions and the device's
 * sensor message definitions, then hands it to a QAQCEquationAssembly to compile and, in
 * Initialize, to run. ProcessCalculationModels loads the enabled definitions that pass the
 * reference check. It orders them in _sequence so each one follows the definitions that produce
 * its input fields, while _evaluatorGroups merges definitions linked by data flow or by a shared
 * input message under one group number. CreateEvaluators turns each distinct group number into a
 * QAQCEvaluator carrying its input messages, external base models, ordered definitions and
 * per-message trigger lists. Each step reads maps built by the earlier ones, so the order of calls
 * matters. Once built, incoming base and quality messages are forwarded to the evaluators that
 * reference them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using CALLAREL.ACQModel.DataFields;
using CALLAREL.ACQModel.Messages;
using CALLAREL.CFEModel.Models;
using CALLAREL.QAQCDefinitionRepositories.Interfaces;
using CALLAREL.QAQCModel;
using CALLAREL.QAQCModel.Definitions;
using CALLAREL.QAQCModel.Messages;

namespace CALLAREL.QAQC.DerivedCalculations
{
    /// <summary>
    /// Holds all derived-calculation state for one device configuration. Initialize or
    /// IsAssemblyValid must run before AddBaseMessageReference and AddQualityMessageReference,
    /// because until then _evaluators is empty and those calls forward nothing.
    /// </summary>
    public class CalculationManager : IDisposable
    {
        private readonly DeviceConfigurationModel _deviceConfigurationModel;
        private readonly IQAQCDefinitionRepository _qaqcRepository;
        private readonly QAQCEquationAssembly _assembly;
        /// <summary>
        /// One evaluator per distinct group number, filled by CreateEvaluators and cleared at the
        /// start of each rebuild; the routing methods at the end search this list.
        /// </summary>
        List<QAQCEvaluator> _evaluators = new List<QAQCEvaluator>();

        private Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns the field's list itself, which is cleared and refilled on every rebuild.
        /// </summary>
        public List<DataFieldDefinitionModel> DerivedFieldDefinitionModels => _derivedFieldModels;

        /// <summary>
        /// Concatenation of every evaluator's input messages; a message used by two groups appears
        /// twice.
        /// </summary>
        public List<MessageDefinitionModel> BaseMessageDefinitionModels => _qualityBaseFieldMessageModels;

        public List<IDataField> BaseFieldValues { get; set; }
        public List<IDataField> DerivedFieldValues { get; set; }

        /// <summary>
        /// Quality definition IDs in evaluation order: each producing definition is inserted in
        /// front of the definition that reads its result field, so walking the list front to back
        /// meets producers first.
        /// </summary>
        private List<Guid> _sequence = new List<Guid>();
        /// <summary>
        /// Maps each quality definition ID to a group number. Definitions joined by a result-field
        /// dependency or by a shared input message end up with the same number, so the numbers left
        /// are distinct but need not be contiguous.
        /// </summary>
        private Dictionary<Guid, int> _evaluatorGroups = new Dictionary<Guid, int>();
        public List<QualityDefinition> QualityDefinitions
        {
            get
            {
                // The field starts as an empty list and is null only after Dispose, so this reload
                // happens only then; before Initialize the getter returns the empty list without
                // querying the repository.
                if (_qualityDefinitions == null)
                {
                    GetQualityDefinitions();
                }

                return _qualityDefinitions;
            }
        }
        private List<QualityDefinition> _qualityDefinitions = new List<QualityDefinition>();

        /// <summary>
        /// Union of the external inputs of all evaluators, deduplicated with List.Contains.
        /// </summary>
        private readonly List<QAQCBaseModel> _baseFieldModels = new List<QAQCBaseModel>();
        private readonly List<DataFieldDefinitionModel> _derivedFieldModels = new List<DataFieldDefinitionModel>();
        /// <summary>
        /// Group number to the messages its definitions read, built by
        /// GetBaseMessagesOrQualityDefinitions and read by index in CreateEvaluators.
        /// </summary>
        private readonly Dictionary<int, List<MessageDefinitionModel>> _baseMessages = new Dictionary<int, List<MessageDefinitionModel>>();
        private readonly List<MessageDefinitionModel> _qualityBaseFieldMessageModels = new List<MessageDefinitionModel>();


        /// <summary>
        /// The loaders in this class check both arguments for null and then yield empty definition
        /// or message lists.
        /// </summary>
        public CalculationManager(DeviceConfigurationModel deviceConfig, IQAQCDefinitionRepository repository)
        {

            _deviceConfigurationModel = deviceConfig;
            _qaqcRepository = repository;
            // Created once here and reused by every rebuild; Dispose releases it.
            _assembly = new QAQCEquationAssembly(deviceConfig);
        }

        /// <summary>
        /// Returns true only when the evaluators pass the assembly's validity check and RunAssembly
        /// completes; a failed check or any exception from those two calls is logged and gives
        /// false.
        /// </summary>
        public bool Initialize()
        {

            // These two steps sit outside the try block, so an exception while building the models
            // propagates to the caller instead of being logged as in IsAssemblyValid.
            ProcessCalculationModels();

            CreateEvaluators();

            try
            {
                if (_assembly.IsAssemblyValid(_evaluators))
                {
                    _assembly.RunAssembly();
                    return true;
                }

                _logger.Error("QAQC assembly could not be compiled. Inspect QAQC definitions.");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "QAQC assembly could not be compiled. Inspect QAQC definitions.");
            }

            return false;

        }

        /// <summary>
        /// Builds the same state as Initialize but only checks compilation, without running. If
        /// both are called on one instance, the second call rebuilds the state from the start.
        /// </summary>
        public bool IsAssemblyValid()
        {
            try
            {
                ProcessCalculationModels();
                CreateEvaluators();
                return _assembly.IsAssemblyValid(_evaluators);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"{nameof(CalculationManager)}.{nameof(IsAssemblyValid)} error: ");
                return false;
            }
        }

        public void PrintSourceCode(string filename)
        {

        }

        /// <summary>
        /// Sorting depends on _qualityDefinitions being freshly loaded. State left by an earlier
        /// call is cleared first, so a second call starts afresh.
        /// </summary>
        private void ProcessCalculationModels()
        {
            // Without clearing, a rebuild would append duplicates to the lists, and
            // _baseMessages.Add would throw on a group number already used as a key.
            _sequence.Clear();
            _evaluatorGroups.Clear();
            _evaluators.Clear();
            _baseMessages.Clear();
            _baseFieldModels.Clear();
            _derivedFieldModels.Clear();
            _qualityBaseFieldMessageModels.Clear();

            // Sorting reads _qualityDefinitions, so it must be reloaded first; with a null
            // repository the previous list is kept.
            GetQualityDefinitions();

            SortAndGroupCalculationsByDependencies();


        }

        /// <summary>
        /// Turns each group number into an evaluator. Inside the loop the steps depend on each
        /// other: GetQualityDefinitions sets the evaluator's ordered definitions, which
        /// GetCalculationGroups and the field loop then read.
        /// </summary>
        private void CreateEvaluators()
        {
            //Get distinct evaluator group keys.
            var evaluatorGroupIds = _evaluatorGroups.Select(item => item.Value).Distinct().ToArray();

            // Must run before the loop, since _baseMessages is indexed by each group number and
            // the indexer throws on a missing key; both take the same distinct values of
            // _evaluatorGroups.
            GetBaseMessagesOrQualityDefinitions();

            //Create evaluator for each calc group and add the definitions.
            foreach (var id in evaluatorGroupIds)
            {
                // The name comes from the group number, so group 3 gives QaqcClass_3 and names
                // stay unique within one build.
                QAQCEvaluator qaqcEvaluator = new QAQCEvaluator { Id = id, Name = "QaqcClass_" + id, };

                // Inputs not produced by any quality definition, i.e. values the evaluator must
                // receive from outside.
                qaqcEvaluator.BaseFieldModels = GetBaseModels(qaqcEvaluator);
                qaqcEvaluator.BaseFieldMessages = _baseMessages[id];

                // No deduplication here, so a message shared by several groups is listed once per
                // group.
                _qualityBaseFieldMessageModels.AddRange(qaqcEvaluator.BaseFieldMessages);

                foreach (var baseModel in qaqcEvaluator.BaseFieldModels)
                {
                    if (!_baseFieldModels.Contains(baseModel))
                        _baseFieldModels.Add(baseModel);
                }
                //Get all quality definitions in ID order and only ones that are key defined in the group.
                GetQualityDefinitions(qaqcEvaluator);

                GetCalculationGroups(qaqcEvaluator);

                var qualityFieldModels = new List<DataFieldDefinitionModel>();

                foreach (var qualityDefinition in qaqcEvaluator.QualityDefinitions)
                {
                    // A definition's result fields are appended only when none of them is already
                    // in the list. Then common is empty, so Except yields the definition's fields
                    // with internal repeats removed; if even one field overlaps, none are added.
                    if (!_derivedFieldModels.Intersect(qualityDefinition.QualityDatafields).Any())
                    {
                        var common = _derivedFieldModels.Intersect(qualityDefinition.QualityDatafields);
                        var derivedToAdd = qualityDefinition.QualityDatafields.Except(common);

                        _derivedFieldModels.AddRange(derivedToAdd);
                    }
                    // Same rule applied to this evaluator's own list, whereas _derivedFieldModels
                    // accumulates across all evaluators.
                    if (!qualityFieldModels.Intersect(qualityDefinition.QualityDatafields).Any())
                    {
                        var common = qualityFieldModels.Intersect(qualityDefinition.QualityDatafields);
                        var derivedToAdd = qualityDefinition.QualityDatafields.Except(common);

                        qualityFieldModels.AddRange(derivedToAdd);
                    }
                }

                qaqcEvaluator.QAQCFieldModels = qualityFieldModels;

                _evaluators.Add(qaqcEvaluator);

            }
        }


        /// <summary>
        /// Replaces _qualityDefinitions with a fresh list holding only definitions that are
        /// non-null, enabled and accepted by the repository's reference check; with a null
        /// repository the existing list is left untouched.
        /// </summary>
        private void GetQualityDefinitions()
        {

            //Check if repository has quality definitions

            if (_qaqcRepository != null)
            {
                //Fetch quality definitions.
                var qualityDefinition = _qaqcRepository.RequestQualityDefinitions();

                //Validate if quality definition is correct
                _qualityDefinitions = new List<QualityDefinition>();

                foreach (var qaqcMessageDefModel in qualityDefinition)
                {
                    if (qaqcMessageDefModel != null &&
                        qaqcMessageDefModel.IsEnabled &&
                        _qaqcRepository.ValidateConfigReferences(qaqcMessageDefModel))
                    {
                        _qualityDefinitions.Add(qaqcMessageDefModel);
                    }
                }
            }
        }

        private List<MessageDefinitionModel> GetAllBaseMessages()
        {
            List<MessageDefinitionModel> baseMessages = new List<MessageDefinitionModel>();

            if (_deviceConfigurationModel != null)
            {
                foreach (var val in _deviceConfigurationModel.ConfigModels)
                {
                    if (val.Value is SensorInterfaceModel sensorInterfaceModel)
                    {
                        var messageDefs = sensorInterfaceModel.MessageDefinitions;
                        foreach (var messageDef in messageDefs)
                        {

                            // The as-cast yields null for anything that is not a
                            // DerivedMessageDefModel, so only plain message definitions are kept,
                            // and Contains drops one already seen under another sensor interface.
                            if (messageDef as DerivedMessageDefModel == null && !baseMessages.Contains(messageDef))
                                baseMessages.Add(messageDef);
                        }
                    }
                }
            }
            return baseMessages;
        }

        private List<DerivedMessageDefModel> GetAllDerivedMessages()
        {
            List<DerivedMessageDefModel> derivedMessages = new List<DerivedMessageDefModel>();


            if (_deviceConfigurationModel != null)
            {
                foreach (var config in _deviceConfigurationModel.ConfigModels)
                {
                    if (config.Value is SensorInterfaceModel sensorInterfaceModel)
                    {
                        var messageDefs = sensorInterfaceModel.MessageDefinitions;
                        foreach (var messageDef in messageDefs)
                        {

                            // Mirror of GetAllBaseMessages: keeps only derived message
                            // definitions, each once.
                            if (messageDef as DerivedMessageDefModel != null && !derivedMessages.Contains<MessageDefinitionModel>(messageDef))
                                derivedMessages.Add(messageDef as DerivedMessageDefModel);

                        }
                    }
                }
            }
            return derivedMessages;
        }

        /// <summary>
        /// For every group number, collects the distinct messages the group's definitions read
        /// through ParameterBaseMessage and stores them in _baseMessages. Each message ID is looked
        /// up among plain device messages, then derived messages, then quality definitions, so when
        /// an ID appears in more than one source the earlier source wins.
        /// </summary>
        private void GetBaseMessagesOrQualityDefinitions()
        {

            List<MessageDefinitionModel> baseMessageDefinitionModels = GetAllBaseMessages();
            List<DerivedMessageDefModel> derivedMessageModels = GetAllDerivedMessages();

            var evaluatorGroupIds = _evaluatorGroups.Select(item => item.Value).Distinct().ToArray();

            //Create evaluator for each calc group and add the definitions.
            foreach (var groupId in evaluatorGroupIds)
            {
                var qualityDefinitionIdsOfGroup = new List<Guid>();
                var baseMessages = new List<MessageDefinitionModel>();
                foreach (var uniqueGroup in _evaluatorGroups.Where(x => x.Value == groupId))
                {
                    // Keys of _evaluatorGroups come from _qualityDefinitions, so this lookup
                    // normally succeeds; a null result skips the entry.
                    var qualityDefinition = _qualityDefinitions.FirstOrDefault(x => x.ID == uniqueGroup.Key);

                    if (qualityDefinition != null)
                    {
                        foreach (var parameter in qualityDefinition.QualityParameters)
                        {
                            if (parameter.QualityInputCategory.QualityInputCategoryId == (int)QualityInputCategories.QualityDataField)
                            {
                                var parameterGuid = parameter.ParameterBaseDataField?.ParameterBaseId ?? parameter.ParameterBaseMessage?.ParameterBaseId;

                                if (parameterGuid.HasValue)
                                {
                                    var referencedQActqcDef = _qualityDefinitions.FirstOrDefault(x =>
                                        x.QualityResultDataFieldDefs.Select(q => q.QualityDatafieldId).Contains(parameterGuid.Value));

                                    if (referencedQActqcDef != null)
                                    {
                                        if (!qualityDefinitionIdsOfGroup.Contains(parameterGuid.Value))
                                            qualityDefinitionIdsOfGroup.Add(parameterGuid.Value);
                                    }
                                }
                            }

                            if (baseMessageDefinitionModels.Any(m => m.ID == parameter.ParameterBaseMessage.ParameterBaseId))
                            {
                                var baseModel = baseMessageDefinitionModels.FirstOrDefault(m => m.ID == parameter.ParameterBaseMessage.ParameterBaseId);
                                if (!baseMessages.Contains(baseModel))
                                {
                                    baseMessages.Add(baseModel);
                                }
                            }
                            else if (derivedMessageModels.Any(m => m.ID == parameter.ParameterBaseMessage.ParameterBaseId))
                            {

                                var baseModel = derivedMessageModels.FirstOrDefault(m => m.ID == parameter.ParameterBaseMessage.ParameterBaseId);
                                if (!baseMessages.Contains(baseModel))
                                {
                                    baseMessages.Add(baseModel);
                                }
                            }
                            else if (_qualityDefinitions.Any(m => m.ID == parameter.ParameterBaseMessage.ParameterBaseId))
                            {
                                // A quality definition can itself be the input message; it is
                                // stored alongside device messages in the same list.
                                var baseModel = _qualityDefinitions.FirstOrDefault(m => m.ID == parameter.ParameterBaseMessage.ParameterBaseId);
                                if (!baseMessages.Contains(baseModel))
                                {
                                    baseMessages.Add(baseModel);
                                }
                            }
                        }
                    }
                }

                // Add throws on an existing key; ProcessCalculationModels clears the dictionary
                // first and the group numbers iterated here are distinct.
                _baseMessages.Add(groupId, baseMessages);
            }


        }

        /// <summary>
        /// Walks _sequence and keeps the definitions whose group number equals the evaluator's Id,
        /// so the result lists each member once in dependency order, producers before consumers.
        /// </summary>
        private void GetQualityDefinitions(QAQCEvaluator evaluator)
        {
            var qualityDefinitions = new List<QualityDefinition>();

            foreach (var sequenceId in _sequence)
            {
                var id = evaluator.Id;

                foreach (var pair in _evaluatorGroups.Where(pair => pair.Value.Equals(id)))
                {
                    if (sequenceId == pair.Key)
                    {
                        var qualityDefinition = _qualityDefinitions.FirstOrDefault(x => x.ID == sequenceId);

                        if (qualityDefinition != null && !qualityDefinitions.Contains(qualityDefinition))
                        {
                            qualityDefinitions.Add(qualityDefinition);
                        }
                    }
                }
            }

            evaluator.QualityDefinitions = qualityDefinitions;
        }

        private void GetQualityDefModels(QAQCEvaluator evaluator)
        {
            var qualityDefinitions = new List<QualityDefinition>();

            foreach (var sequenceId in _sequence)
            {
                var id = evaluator.Id;


                foreach (var pair in _evaluatorGroups.Where(pair => pair.Value.Equals(id)))
                {
                    if (sequenceId == pair.Key)
                    {
                        var qualityDefinition = _qualityDefinitions.FirstOrDefault(x => x.ID == sequenceId);

                        if (qualityDefinition != null && !qualityDefinitions.Contains(qualityDefinition))
                        {
                            qualityDefinitions.Add(qualityDefinition);
                        }
                    }
                }
            }

            evaluator.QualityDefinitions = qualityDefinitions;
        }

        private bool IsSeriesRequired(DerivedMessageDefModel derivedMessageDefModel)
        {
            return derivedMessageDefModel.CalculationParameters.Any(p => p.IsSeries);
        }

        private bool IsVectorSeriesRequired(DerivedMessageDefModel derivedMessageDefModel)
        {
            return IsSeriesRequired(derivedMessageDefModel) &&
                   derivedMessageDefModel.CalculationFunction.CalculationFunctionCategory.Name == "vector";
        }

        /// <summary>
        /// Builds, per input message, the list of this group's definitions that depend on the
        /// message or one of its data fields, directly or through other definitions' result fields,
        /// in _sequence order. QualityDefinitionGroups gets only these lists;
        /// QualityDefinitionsToConstruct also gets each time-source definition no message triggers,
        /// keyed by itself with a one-item list.
        /// </summary>
        private void GetCalculationGroups(QAQCEvaluator evaluator)
        {

            var derivedMessageDefModelQualityDefinitionDictionary = new Dictionary<MessageDefinitionModel, List<QualityDefinition>>();
            var definitionsToConstruct = new Dictionary<MessageDefinitionModel, List<QualityDefinition>>();

            foreach (var messageDefinition in evaluator.BaseFieldMessages)
            {
                var qualityDefinitions = new List<QualityDefinition>();

                foreach (var sequenceId in _sequence)
                {
                    var id = evaluator.Id;

                    foreach (var pair in _evaluatorGroups.Where(pair => pair.Value.Equals(id)))
                    {
                        if (sequenceId == pair.Key)
                        {
                            var qualityDefinition = _qualityDefinitions.FirstOrDefault(x => x.ID == sequenceId);

                            if (qualityDefinition != null)
                            {
                                foreach (var dataFieldDef in messageDefinition.DataFieldDefinitions)
                                {
                                    //Quality definitions that depend on the data fields
                                    if (!qualityDefinitions.Contains(qualityDefinition) && HaveDependencies(qualityDefinition, dataFieldDef))
                                    {
                                        qualityDefinitions.Add(qualityDefinition);
                                    }
                                }

                                //Quality definitions that depend on the message.
                                if (!qualityDefinitions.Contains(qualityDefinition) && HaveDependencies(qualityDefinition, (MessageDefinitionModel)messageDefinition))
                                {
                                    qualityDefinitions.Add(qualityDefinition);
                                }
                            }
                        }
                    }
                }

                // Both dictionaries receive the same list instance for a message, so a change
                // through one entry shows in the other.
                derivedMessageDefModelQualityDefinitionDictionary.Add(messageDefinition, qualityDefinitions);
                definitionsToConstruct.Add(messageDefinition, qualityDefinitions);
            }

            foreach (var qualityDefinition in evaluator.QualityDefinitions)
            {
                var derivedPushMessage = new List<QualityDefinition>();

                //If the message definition type is function, and it is not already contained in the message def dictionary.

                if (qualityDefinition.QualityFunction.QualityFunctionId == (int)QualityFunctions.Timesource)
                {
                    // Membership is tested by QualityDefinitionId across every message list;
                    // ContainsKey covers a definition that is already a key because it is one of
                    // the input messages.
                    if (!derivedMessageDefModelQualityDefinitionDictionary.Any(g => g.Value.Any(q => q.QualityDefinitionId == qualityDefinition.QualityDefinitionId)) && !definitionsToConstruct.ContainsKey(qualityDefinition))
                    {
                        derivedPushMessage.Add(qualityDefinition);
                        definitionsToConstruct.Add(qualityDefinition, derivedPushMessage);
                    }
                }
            }


            evaluator.QualityDefinitionGroups = derivedMessageDefModelQualityDefinitionDictionary;
            evaluator.QualityDefinitionsToConstruct = definitionsToConstruct;
        }

        /// <summary>
        /// Returns the base models of the group's parameters whose ID is not a result field of any
        /// quality definition; values computed inside the QAQC chain are left out, so only external
        /// inputs remain.
        /// </summary>
        private List<QAQCBaseModel> GetBaseModels(QAQCEvaluator evaluator)
        {
            var id = evaluator.Id;
            List<QAQCBaseModel> baseModels = new List<QAQCBaseModel>();

            foreach (var calculationId in _evaluatorGroups.Where(x => x.Value == id))
            {
                var qualityDefinition = _qualityDefinitions.FirstOrDefault(x => x.ID == calculationId.Key);
                if (qualityDefinition != null)
                {
                    foreach (var parameter in qualityDefinition.QualityParameters)
                    {
                        // The data-field ID takes precedence; the message ID is used only without
                        // a data-field reference, and a parameter with neither is skipped.
                        var parameterGuid = parameter.ParameterBaseDataField?.ParameterBaseId ?? parameter.ParameterBaseMessage?.ParameterBaseId;

                        if (parameterGuid.HasValue)
                        {
                            var referencedQActqcDef = _qualityDefinitions.FirstOrDefault(x => x.QualityResultDataFieldDefs.Select(q => q.QualityDatafieldId).Contains(parameterGuid.Value));

                            //No quality def for given result field available
                            if (referencedQActqcDef == null)
                            {
                                // Duplicates are found by comparing each stored BaseModelId with
                                // the parameter's ID, not by reference.
                                if (!baseModels.Select(q => q.BaseModelId).Contains(parameterGuid.Value))
                                {
                                    baseModels.Add(parameter.BaseModel);
                                }
                            }
                        }

                    }

                }
            }

            return baseModels;
        }

        /// <summary>
        /// Fills _sequence and _evaluatorGroups. Each new definition gets the next counter value as
        /// its group, then InsertDependencies places its producers ahead of it and merges groups.
        /// With _qualityDefinitions [B, A] and B reading A's result: B gets group 0, sequence [B];
        /// A is inserted in front, giving [A, B], and joins group 0; on A's turn it is already
        /// known, so the counter stays at 1.
        /// </summary>
        private void SortAndGroupCalculationsByDependencies()
        {

            int group = 0;

            foreach (var qualityDefinition in _qualityDefinitions)
            {

                if (!_sequence.Contains(qualityDefinition.ID))
                {
                    _sequence.Add(qualityDefinition.ID);
                }

                if (!_evaluatorGroups.ContainsKey(qualityDefinition.ID))
                {
                    // The counter moves only when an entry is added, so a definition already
                    // placed as a dependency uses no number.
                    _evaluatorGroups.Add(qualityDefinition.ID, group++);
                }

                InsertDependencies(qualityDefinition);

            }
        }

        /// <summary>
        /// For each parameter, finds the first definition whose result fields contain the
        /// parameter's ID. A producer not yet in _sequence is inserted in front of the consumer and
        /// explored recursively; one already placed only has its group merged. A cycle therefore
        /// stops at the first definition already placed.
        /// </summary>
        private void InsertDependencies(QualityDefinition qualityDefinition)
        {
            foreach (var parameter in qualityDefinition.QualityParameters)
            {
                // Precondition: a parameter without a data-field reference must carry a
                // ParameterBaseMessage, since the fallback here and the shared-message lookup
                // below dereference it directly.
                var parameterGuid = parameter.ParameterBaseDataField?.ParameterBaseId ?? parameter.ParameterBaseMessage.ParameterBaseId;

                var referencedQActqcDef = _qualityDefinitions.FirstOrDefault(x => x.QualityResultDataFieldDefs.Select(q => q.QualityDatafieldId).Contains(parameterGuid));

                if (referencedQActqcDef != null)
                {
                    var referencedQualityDefinitionId = referencedQActqcDef.ID;

                    if (!_sequence.Contains(referencedQualityDefinitionId))
                    {
                        int baseOrderId = _sequence.IndexOf(qualityDefinition.ID);
                        // Inserting at the consumer's index shifts the consumer one place back, so
                        // the producer runs first: with [C, B] and B reading A, A goes to index 1,
                        // giving [C, A, B].
                        _sequence.Insert(baseOrderId, referencedQualityDefinitionId);


                        if (!_evaluatorGroups.ContainsKey(referencedQualityDefinitionId))
                        {
                            // The producer joins the consumer's group; if it already had one, the
                            // merge call below moves the consumer's whole group to that number
                            // instead.
                            _evaluatorGroups.Add(referencedQualityDefinitionId, _evaluatorGroups[qualityDefinition.ID]);
                        }

                        UpdateEvaluatorGroupIds(qualityDefinition, referencedQActqcDef);

                        InsertDependencies(referencedQActqcDef);
                    }
                    else
                    {
                        UpdateEvaluatorGroupIds(qualityDefinition, referencedQActqcDef);
                    }
                }

                //Check if there is any other definitions which produces this parameter message.
                //if parameter is messagemodel
                var sameParameterMessages = _qualityDefinitions.Where(x =>
                    x.QualityParameters.Any(y => y.ParameterBaseMessage.ParameterBaseId.Equals(parameter.ParameterBaseMessage.ParameterBaseId)) &&
                    x.ID != qualityDefinition.ID);

                // Definitions reading the same input message as this parameter are merged into one
                // group. If the other definition has no group yet, nothing changes now; the merge
                // happens when that definition is processed and finds this one.
                foreach (var otherqualityDefn in sameParameterMessages)
                {
                    UpdateEvaluatorGroupIds(qualityDefinition, otherqualityDefn);
                }
            }

        }

        /// <summary>
        /// Moves every definition sharing the first definition's group to the second definition's
        /// group. With A→0, B→1, C→1, a call for B and A sets both B and C to 0. Nothing changes if
        /// the second has no group yet; the first must have one, as the indexer reads it.
        /// </summary>
        private void UpdateEvaluatorGroupIds(QualityDefinition qualityDefinition, QualityDefinition qualityDefinitionOfParameter)
        {
            var duplicates = _evaluatorGroups
                .Where(del => del.Value == _evaluatorGroups
                    [qualityDefinition.ID]).ToList();

            for (int i = 0; i < duplicates.Count; i++)
            {
                if (_evaluatorGroups.ContainsKey(qualityDefinitionOfParameter.ID))
                    _evaluatorGroups[duplicates[i].Key]
                        = _evaluatorGroups[qualityDefinitionOfParameter.ID];
            }
        }

        /// <summary>
        /// True when the definition reads the data field directly, or reads a result of another
        /// definition that does, checked recursively. If Q2 reads Q1's result and Q1 reads field D,
        /// the call for Q2 and D finds no direct match, locates Q1 through the parameter's
        /// BaseModelId and returns true from the call for Q1.
        /// </summary>
        private bool HaveDependencies(QualityDefinition qaqcMessageDefModel, DataFieldDefinitionModel dataFieldDefinitionModel)
        {
            // Parameters without a data-field reference are skipped here.
            if (qaqcMessageDefModel.QualityParameters.Any(x => x.ParameterBaseDataField?.ParameterBaseId.Equals(dataFieldDefinitionModel.ID) == true))
            {
                return true;
            }
            foreach (var parameter in qaqcMessageDefModel.QualityParameters)
            {
                // A producer matches when BaseModelId equals either a result field ID or that
                // result's QualityDefinitionId.
                var qadefinition = _qualityDefinitions.FirstOrDefault(qd =>
                    qd.QualityResultDataFieldDefs.Any(qr => qr.QualityDatafieldId == parameter.BaseModel.BaseModelId || qr.QualityDefinitionId == parameter.BaseModel.BaseModelId));
                if (qadefinition != null)
                {
                    if (HaveDependencies(qadefinition, dataFieldDefinitionModel))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same recursive test for a whole message: a direct match is a parameter whose
        /// ParameterBaseMessage ID equals the message ID.
        /// </summary>
        private bool HaveDependencies(QualityDefinition qaqcMessageDefModel, MessageDefinitionModel messageDefinitionModel)
        {
            if (qaqcMessageDefModel.QualityParameters.Any(x => x.ParameterBaseMessage.ParameterBaseId.Equals(messageDefinitionModel.ID)))
            {
                return true;
            }

            foreach (var parameter in qaqcMessageDefModel.QualityParameters)
            {
                // Unlike the data-field overload, producers are matched by result field ID only.
                var qadefinition = _qualityDefinitions.FirstOrDefault(qd => qd.QualityResultDataFieldDefs.Any(qr => qr.QualityDatafieldId == parameter.BaseModel.BaseModelId));
                if (qadefinition != null)
                {
                    if (HaveDependencies(qadefinition, messageDefinitionModel))
                    {
                        return true;
                    }
                }
            }
            return false;
        }



        /// <summary>
        /// Forwards the message to every evaluator listing its DetailedConfiguration.ID among its
        /// input messages; several evaluators may receive the same message.
        /// </summary>
        public void AddBaseMessageReference(BaseMessage baseMessage)
        {
            var id = baseMessage.DetailedConfiguration.ID;

            foreach (var evaluator in _evaluators.Where(x => x.BaseFieldMessages != null && x.BaseFieldMessages.FirstOrDefault(y => y.ID == id) != null))
            {
                evaluator.AddBaseMessageReference(baseMessage);
            }

        }

        /// <summary>
        /// Forwards a quality message to every evaluator whose ordered definitions include one with
        /// the same ID.
        /// </summary>
        public void AddQualityMessageReference(QualityMessage qaqcMessage)
        {
            var id = qaqcMessage.ID;

            foreach (var evaluator in _evaluators.Where(x => x.QualityDefinitions != null && x.QualityDefinitions.FirstOrDefault(y => y.ID == id) != null))
            {
                evaluator.AddQualityMessageReference(qaqcMessage);
            }

        }

        /// <summary>
        /// Releases the assembly and drops the ordering state. The instance cannot be rebuilt
        /// afterwards, because ProcessCalculationModels calls Clear on the nulled _sequence and
        /// _evaluatorGroups; the QualityDefinitions getter, however, reloads from the repository
        /// since its field is now null.
        /// </summary>
        public void Dispose()
        {
            _sequence = null;
            _evaluatorGroups = null;
            _qualityDefinitions = null;
            _assembly.Dispose();
        }

    }
}
