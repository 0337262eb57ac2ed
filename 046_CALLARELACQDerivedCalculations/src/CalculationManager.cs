/*
 * Builds and runs the evaluation plan for derived calculations from a device configuration.
 * Enabled derived message definitions are read from the configuration. They are ordered so that
 * any calculation producing another's input comes first. They are merged into groups when one
 * depends on another or when they read the same base message. Each group becomes one
 * DerivedEvaluator holding its raw base fields, the base messages that carry them, its derived
 * definitions in dependency order, and a list per base message of the calculations that message
 * feeds. Initialize or IsAssemblyValid rebuilds all this shared state from scratch and hands the
 * evaluators to the compiled assembly; only after that do the Add...Reference methods find
 * evaluators to route live messages to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using CALLAREL.ACQModel.DataFields;
using CALLAREL.ACQModel.Messages;
using CALLAREL.ACQModel.Messages.Derived;
using CALLAREL.CFEModel.Models;

namespace CALLAREL.ACQ.DerivedCalculations
{
    public class CalculationManager : IDisposable
    {
        
        #region Class variables

        /// <summary>
        /// May be null; then no derived or base messages are collected and no evaluators are built.
        /// </summary>
        private readonly DeviceConfigurationModel _deviceConfigurationModel;
        /// <summary>
        /// Returns the internal list itself, which is cleared and refilled on each rebuild, so a
        /// held reference always shows the latest build.
        /// </summary>
        public List<DataFieldDefinitionModel> BaseFieldDefinitionModels
        {
            get => _baseFieldModels;
        }
        public List<DataFieldDefinitionModel> DerivedFieldDefinitionModels
        {
            get => _derivedFieldModels;
        }
        /// <summary>
        /// Filled with the base messages of each evaluator in turn, so a message that feeds several
        /// groups appears once per group.
        /// </summary>
        public List<MessageDefinitionModel> BaseMessageDefinitionModels
        {
            get => _derivedBaseFieldMessageModels;
        }
        public List<DerivedMessageDefModel> DerivedMessageDefinitionModels
        {
            get => _derivedMessageDefModels;
        }

        public List<IDataField> BaseFieldValues { get; set; }
        public List<IDataField> DerivedFieldValues { get; set; }

        /// <summary>
        /// One evaluator per distinct group id left after merging, rebuilt by CreateEvaluators.
        /// </summary>
        private readonly List<DerivedEvaluator> _evaluators = new List<DerivedEvaluator>();
        /// <summary>
        /// IDs of enabled derived calculations in evaluation order: a calculation that produces a
        /// field another one uses as a parameter is inserted ahead of that one.
        /// </summary>
        private readonly List<Guid> _sequence = new List<Guid>();
        /// <summary>
        /// Maps each derived calculation ID to its group id. Ids start at 0 in configuration order,
        /// and merging rewrites whole groups, so the ids that survive need not be contiguous, e.g.
        /// {A:0, C:0} with id 1 gone.
        /// </summary>
        private readonly Dictionary<Guid, int> _evaluatorGroups = new Dictionary<Guid, int>();
        private readonly List<DerivedMessageDefModel> _derivedMessageDefModels = new List<DerivedMessageDefModel>();
        private readonly List<DataFieldDefinitionModel> _baseFieldModels = new List<DataFieldDefinitionModel>();
        private readonly List<DataFieldDefinitionModel> _derivedFieldModels = new List<DataFieldDefinitionModel>();
        /// <summary>
        /// Group id to the base messages carrying that group's raw input fields; GetBaseMessages
        /// adds an entry for every group, which CreateEvaluators then indexes without a check.
        /// </summary>
        private readonly Dictionary<int, List<MessageDefinitionModel>> _baseMessages = new Dictionary<int, List<MessageDefinitionModel>>();
        private readonly List<MessageDefinitionModel> _derivedBaseFieldMessageModels = new List<MessageDefinitionModel>();

        /// <summary>
        /// The class for holding the assembly for once compile of the dll
        /// also the dll instance has to be disposed when the App is exited.
        /// </summary>
        private readonly DerivedEquationAssembly _assembly = new DerivedEquationAssembly();
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        #endregion
        #region constructor and methods public

        /// <summary>
        /// Constructor of the calculation manager
        /// </summary>
        public CalculationManager(DeviceConfigurationModel deviceConfig)
        {
            _deviceConfigurationModel = deviceConfig;
        }

        

        /// <summary>
        /// Performs Initialization.
        /// Extracts messageDef Models that are Derived and Read from Database,
        /// Creates Evaluators based on base field messages and performs compilation.
        /// </summary>
        public void Initialize()
        {
            // Grouping must exist before evaluators are created, and the assembly needs the
            // evaluators before it can run.
            ProcessCalculationModels();
            CreateEvaluators();
            _assembly.Initialize(_evaluators);
            _assembly.RunAssembly();
        }

        /// <summary>
        /// Validates if there is a valid assembly with current configuration models.
        /// </summary>
        /// <returns>If configuration  and formula is valid then true</returns>
        public bool IsAssemblyValid()
        {
            try
            {
                // Rebuilds all shared state, which replaces the evaluator list that
                // AddBaseMessageReference and AddDerivedMessageReference route to.
                ProcessCalculationModels();
                CreateEvaluators();
                return _assembly.IsAssemblyValid(_evaluators);
            }
            catch (Exception exception)
            {
                // Any failure while grouping, building evaluators or checking the assembly is
                // logged and reported as invalid instead of thrown.
                Logger.Error(exception, "CalculationManager.IsAssemblyValid error: ");
                return false;
            }
        }

        public void PrintSourceCode(string filename)
        {
        }

        #endregion

        #region private methods

        /// <summary>
        /// Get the derived message definition models that have calculations enabled and
        /// that are enabled.
        /// </summary>
        private void ProcessCalculationModels()
        {
            // Every collection is cleared so repeated calls rebuild from the configuration instead
            // of appending duplicates.
            _derivedMessageDefModels.Clear();
            _sequence.Clear();
            _evaluatorGroups.Clear();
            _baseMessages.Clear();
            _evaluators.Clear();
            _baseFieldModels.Clear();
            _derivedFieldModels.Clear();
            _derivedBaseFieldMessageModels.Clear();
            // Sorting reads the list of enabled calculations, so that list must be filled first.
            GetDerivedMessageDefModels();
            SortAndGroupCalculationsByDependencies();
        }

        /// <summary>
        /// Creates evaluators of unique groups previously computed on basis of derivedmessage dependencies.
        /// An evaluate is an object with single base message to which one or many derived message of all possible dependencies are calculated.
        /// </summary>
        private void CreateEvaluators()
        {
            // Merged groups share one id, so Distinct yields one evaluator per group.
            var uniqueGroups = _evaluatorGroups.Select(item => item.Value).Distinct().ToArray();
            GetBaseMessages();
            foreach (var uniqueGroup in uniqueGroups)
            {
                var evalutor = new DerivedEvaluator
                {
                    Id = uniqueGroup,
                    Name = "DerivedClass_" + uniqueGroup
                };
                // Base fields are the parameters that no enabled derived calculation produces;
                // GetBaseMessages already resolved the base messages for the same fields.
                evalutor.BaseFieldModels = GetBaseFields(evalutor);
                evalutor.BaseFieldMessages = _baseMessages[uniqueGroup];
                _derivedBaseFieldMessageModels.AddRange(evalutor.BaseFieldMessages);
                foreach (var messageItem in evalutor.BaseFieldModels)
                {
                    // Contains keeps the cross-group list free of duplicates when several groups
                    // read the same field.
                    if(!_baseFieldModels.Contains(messageItem))
                        _baseFieldModels.Add(messageItem);
                }
                // Fills the evaluator's derived definitions in sequence order, with its vector and
                // statistical models; GetCalculationGroups then maps each base message to the
                // calculations it feeds.
                GetDerivedMessageDefModels(evalutor);
                GetCalculationGroups(evalutor);
                List<DataFieldDefinitionModel> items = new List<DataFieldDefinitionModel>();
                foreach (var derivedMessage in evalutor.DerivedMessageDefModels)
                {
                    // A derived message's result fields are appended only when none of them is
                    // already present; in that branch commonItems is empty, so Except adds all of
                    // the message's result fields.
                    if (!_derivedFieldModels.Intersect(derivedMessage.CalcResultDataFieldDefs).Any())
                    {
                        var commonItems = _derivedFieldModels.Intersect(derivedMessage.CalcResultDataFieldDefs);
                        var dataFieldNotInList = derivedMessage.CalcResultDataFieldDefs.Except(commonItems);
                        _derivedFieldModels.AddRange(dataFieldNotInList);
                    }
                    // The same rule builds this evaluator's own derived field list, which starts
                    // empty for each group.
                    if (!items.Intersect(derivedMessage.CalcResultDataFieldDefs).Any())
                    {
                        var commonItems = items.Intersect(derivedMessage.CalcResultDataFieldDefs);
                        var dataFieldNotInList = derivedMessage.CalcResultDataFieldDefs.Except(commonItems);
                        items.AddRange(dataFieldNotInList);
                    }
                }
                evalutor.DerivedFieldModels = items;
                _evaluators.Add(evalutor);
            }
        }

        /// <summary>
        /// Populates _derivedMessageDefModels.
        /// </summary>
        private void GetDerivedMessageDefModels()
        {
            //Get the calculations that are Enabled
            if (_deviceConfigurationModel != null)
            {
                // An entry counts only if it is a derived definition that is enabled itself and
                // also enabled for all owners.
                foreach (var item in _deviceConfigurationModel.ConfigModels)
                {
                    if (item.Value is DerivedMessageDefModel configModel && configModel.IsEnabled &&
                        configModel.IsEnabledAllOwners)
                    {
                        _derivedMessageDefModels.Add(configModel);
                    }
                }
            }
        }

        /// <summary>
        /// Collects every non-derived message definition from all sensor interfaces in the
        /// configuration, adding each one once.
        /// </summary>
        private List<MessageDefinitionModel> GetAllBaseMessages()
        {
            var baseMessages = new List<MessageDefinitionModel>();
            if (_deviceConfigurationModel != null)
            {
                foreach (var item in _deviceConfigurationModel.ConfigModels)
                {
                    if (item.Value is SensorInterfaceModel sensorInterface)
                    {
                        var list = sensorInterface.MessageDefinitions;
                        foreach (var message in list)
                        {
                            if (!(message is DerivedMessageDefModel configModel))
                            {
                                if(!baseMessages.Contains(message))
                                    baseMessages.Add(message);
                            }
                        }
                    }
                }
            }
            return baseMessages;
        }

        /// <summary>
        /// For each group, finds the raw input fields of its calculations, then every base message
        /// whose field list holds a field with the same ID.
        /// </summary>
        private void GetBaseMessages()
        {
            var allBaseMessages = GetAllBaseMessages();
            var uniqueGroups = _evaluatorGroups.Select(item => item.Value).Distinct().ToArray();
            foreach (var item in uniqueGroups)
            {
                var dataFieldDefinitions = new List<DataFieldDefinitionModel>();
                int groupId = item;
                foreach (var uniqueGroup in _evaluatorGroups.Where(x => x.Value == groupId))
                {
                    var calculationMessageDef = _derivedMessageDefModels.FirstOrDefault(x => x.ID == uniqueGroup.Key);
                    if (calculationMessageDef != null)
                    {
                        foreach (var parameter in calculationMessageDef.CalculationParameters)
                        {
                            // A parameter produced by another enabled calculation is computed
                            // inside the evaluator, so only fields that nothing produces count as
                            // base inputs.
                            var isMessageADerived =
                                _derivedMessageDefModels.FirstOrDefault(x =>
                                    x.CalcResultDataFieldDefs.Contains(parameter.ParameterBaseDataFieldDef));
                            if (isMessageADerived == null)
                            {
                                if (!dataFieldDefinitions.Contains(parameter.ParameterBaseDataFieldDef))
                                    dataFieldDefinitions.Add(parameter.ParameterBaseDataFieldDef);
                            }
                        }
                    }
                }
                var baseFieldMessages = new List<MessageDefinitionModel>();
                foreach (var baseField in dataFieldDefinitions)
                {
                    foreach (var baseMessage in allBaseMessages)
                    {
                        // Messages are matched to fields by ID, while the field list above removes
                        // duplicates with Contains.
                        if (baseMessage.DataFieldDefinitions.Any(x => x.ID == baseField.ID))
                        {
                            if (!baseFieldMessages.Contains(baseMessage))
                            {
                                baseFieldMessages.Add(baseMessage);
                            }
                        }
                    }
                }
                // Add would throw on a repeated key; uniqueGroups is distinct, so each id is added
                // once per rebuild.
                _baseMessages.Add(groupId, baseFieldMessages);
            }
        }

        /// <summary>
        /// Add all DerivedMessageDefModels in the sequence
        /// </summary>
        private void GetDerivedMessageDefModels(DerivedEvaluator evaluator)
        {
            var derivedMessageDefModels = new List<DerivedMessageDefModel>();
            var statisticalCalculationModels = new List<StatisticalCalculationModel>();
            var vectorCalculationModels = new List<VectorCalculationModel>();
            // Walking _sequence rather than the group entries keeps dependency order, so producers
            // come before the calculations that use them.
            foreach (var sequenceId in _sequence)
            {
                int groupId = evaluator.Id;
                foreach (var evaluatorGroup in _evaluatorGroups.Where(pair =>
                    pair.Value.Equals(groupId)).ToList())
                {
                    if (sequenceId == evaluatorGroup.Key)
                    {
                        var calculationMessageDef =
                            _derivedMessageDefModels.FirstOrDefault(x => x.ID == sequenceId);
                        if (calculationMessageDef != null &&
                            !derivedMessageDefModels.Contains(calculationMessageDef))
                        {
                            // Vector is checked first because it also requires a series. A series
                            // calculation of any other category becomes statistical. One with no
                            // series parameter gets neither model but is still listed.
                            if (IsVectorSeriesRequired(calculationMessageDef))
                            {
                                vectorCalculationModels.Add(new VectorCalculationModel(calculationMessageDef));
                            }
                            else if (IsSeriesRequired(calculationMessageDef))
                            {
                                statisticalCalculationModels.Add(new StatisticalCalculationModel(calculationMessageDef));
                            }
                            derivedMessageDefModels.Add(calculationMessageDef);
                        }
                    }
                }
            }
            evaluator.DerivedMessageDefModels = derivedMessageDefModels;
            evaluator.StatisticalCalculationModels = statisticalCalculationModels;
            evaluator.VectorCalculationModels = vectorCalculationModels;
        }

        /// <summary>
        /// Identifies if a derived message requires series to compute
        /// </summary>
        private bool IsSeriesRequired(DerivedMessageDefModel derivedMessageDefModel)
        {
            // True when at least one parameter is a series; false for a calculation with no
            // parameters.
            return derivedMessageDefModel.CalculationParameters.Any(p => p.IsSeries);
        }

        private bool IsVectorSeriesRequired(DerivedMessageDefModel derivedMessageDefModel)
        {
            // Compares the function category name with an exact lowercase string, so a name with
            // different casing is not treated as vector.
            return IsSeriesRequired(derivedMessageDefModel) && derivedMessageDefModel.CalculationFunction.CalculationFunctionCategory.Name == "vector";
        }
        
        /// <summary>
        /// For each base message of the evaluator, lists in sequence order the group's calculations
        /// that use any field of that message, either directly or through other calculations.
        /// </summary>
        private void GetCalculationGroups(DerivedEvaluator evaluator)
        {
            var derivedMessageModelGroup =
                new Dictionary<MessageDefinitionModel, List<DerivedMessageDefModel>>();
            foreach (var message in evaluator.BaseFieldMessages)
            {
                var derivedMessageDefModelList = new List<DerivedMessageDefModel>();
                foreach (var sequenceId in _sequence)
                {
                    int groupId = evaluator.Id;
                    foreach (var evaluatorGroup in _evaluatorGroups.Where(pair =>
                        pair.Value.Equals(groupId)))
                    {
                        if (sequenceId == evaluatorGroup.Key)
                        {
                            var calculationMessageDef =
                                _derivedMessageDefModels.FirstOrDefault(x => x.ID == sequenceId);
                            if (calculationMessageDef != null)
                            {
                                foreach (var dataFieldDefinitionModel in message.DataFieldDefinitions)
                                {
                                    // The Contains check stops a calculation from being listed
                                    // again when it depends on several fields of the same message.
                                    if (!derivedMessageDefModelList.Contains(calculationMessageDef))
                                        if (HaveDependencies(calculationMessageDef, dataFieldDefinitionModel))
                                            derivedMessageDefModelList.Add(calculationMessageDef);
                                }
                            }
                        }
                    }
                }

                derivedMessageModelGroup.Add(message, derivedMessageDefModelList);
            }
            evaluator.DerivedMessageDefModelGroups = derivedMessageModelGroup;
        }

        /// <summary>
        /// Uses the same raw-input rule as GetBaseMessages: parameters produced by an enabled
        /// derived calculation are left out, and duplicates are skipped.
        /// </summary>
        private List<DataFieldDefinitionModel> GetBaseFields(DerivedEvaluator evaluator)
        {
            var dataFieldDefinitions = new List<DataFieldDefinitionModel>();
            int id = evaluator.Id;
            foreach (var calculationId in _evaluatorGroups.Where(x => x.Value == id))
            {
                var calculationMessageDef = _derivedMessageDefModels.FirstOrDefault(x => x.ID == calculationId.Key);
                if (calculationMessageDef != null)
                {
                    foreach (var parameter in calculationMessageDef.CalculationParameters)
                    {
                        var isMessageADerived =
                            _derivedMessageDefModels.FirstOrDefault(x =>
                                x.CalcResultDataFieldDefs.Contains(parameter.ParameterBaseDataFieldDef));
                        if (isMessageADerived == null)
                        {
                            if (!dataFieldDefinitions.Contains(parameter.ParameterBaseDataFieldDef))
                                dataFieldDefinitions.Add(parameter.ParameterBaseDataFieldDef);
                        }
                    }
                }
            }

            return dataFieldDefinitions;
        }

        /// <summary>
        /// Set the order of the derived messages to base its calculation dependencies. 
        /// </summary>
        private void SortAndGroupCalculationsByDependencies()
        {
            // The group id advances only when a calculation gets a new group. Example: in
            // configuration order A, B where A uses a field that B produces, A gets group 0 and
            // the sequence is [A]. B is then inserted ahead of it as [B, A] and takes group 0. On
            // B's turn it is already placed and grouped, so no group 1 is made.
            int groupId = 0;
            foreach (DerivedMessageDefModel derivedMessageDefModel in _derivedMessageDefModels)
            {
                if(!_sequence.Contains(derivedMessageDefModel.ID))
                {
                    _sequence.Add(derivedMessageDefModel.ID);    
                }

                if (!_evaluatorGroups.ContainsKey(derivedMessageDefModel.ID))
                {
                    _evaluatorGroups.Add(derivedMessageDefModel.ID, groupId++);
                }
                // Called for every calculation, including ones already placed as a dependency, so
                // each one's own parameters are also checked for ordering and merging.
                InsertDependencies(derivedMessageDefModel);
            }
            
        }

        /// <summary>
        /// Insert the derived message list in the proper order. The one which is
        /// being calculated by the other equations needs to be calculated first.
        /// </summary>
        private void InsertDependencies(DerivedMessageDefModel derivedMessageDefModel)
        {
            foreach (var parameter in derivedMessageDefModel.CalculationParameters)
            {
                // The first calculation whose result fields contain this parameter is treated as
                // its producer.
                var calculationOfParameter =_derivedMessageDefModels.FirstOrDefault(x =>
                    x.CalcResultDataFieldDefs.Contains(parameter.ParameterBaseDataFieldDef));
                if (calculationOfParameter != null)
                {
                    if (!_sequence.Contains(calculationOfParameter.ID))
                    {
                        // The consumer is always in the sequence here, so the producer lands
                        // directly ahead of it; the recursive call then places the producer's own
                        // producers ahead of the producer.
                        var indexOfCalc = _sequence.IndexOf(derivedMessageDefModel.ID);
                        _sequence.Insert(indexOfCalc, calculationOfParameter.ID);
                        if (!_evaluatorGroups.ContainsKey(calculationOfParameter.ID))
                        {
                            // A newly found producer joins the consumer's group before the merge
                            // below.
                            _evaluatorGroups.Add(calculationOfParameter.ID,
                                _evaluatorGroups[derivedMessageDefModel.ID]);
                        }
                        UpdateEvaluatorGroupIds(derivedMessageDefModel, calculationOfParameter);
                        InsertDependencies(calculationOfParameter);
                    }
                    else
                    {
                        // A producer already placed keeps its position, but its group still
                        // absorbs the consumer's group.
                        UpdateEvaluatorGroupIds(derivedMessageDefModel, calculationOfParameter);
                    }
                }

                // Other calculations that read any field of the same base message as this
                // parameter are merged into the current calculation's group. One not yet grouped
                // is skipped here and merges on its own turn.
                var referenceToCalculationOfParameter =_derivedMessageDefModels.Where(x =>
                    x.CalculationParameters.Any(y =>
                        y.ParameterBaseDataFieldDef.MessageDefId.Equals(parameter.ParameterBaseDataFieldDef.MessageDefId)) && x.ID != derivedMessageDefModel.ID);

                foreach (var calc in referenceToCalculationOfParameter)
                {
                    UpdateEvaluatorGroupIds(derivedMessageDefModel, calc);
                }
            }
        }

        private void UpdateEvaluatorGroupIds(DerivedMessageDefModel calculation,
            DerivedMessageDefModel calculationOfParameter)
        {
            // Moves every calculation in calculation's current group into calculationOfParameter's
            // group. Example: A:0, B:0, C:1 and update(A, C) gives all three id 1. The list is
            // taken before values are rewritten. Nothing changes if calculationOfParameter has no
            // group yet.
            var list = _evaluatorGroups.Where(del => del.Value ==_evaluatorGroups[calculation.ID]).ToList();
            for (int i = 0; i < list.Count(); i++)
            {
                if (_evaluatorGroups.ContainsKey(calculationOfParameter.ID))
                    _evaluatorGroups[list[i].Key] = _evaluatorGroups[calculationOfParameter.ID];
            }
        }

        /// <summary>
        /// Check the dependencies on the base message the calculation is sent to.
        /// </summary>
        private bool HaveDependencies(DerivedMessageDefModel derivedMessageDefModel, DataFieldDefinitionModel dataFieldDefinitionModel)
        {
            // True when a parameter matches the field by ID. Otherwise the search recurses into
            // the calculations producing each parameter, so an indirect use through a chain of
            // derived calculations also counts.
            var isBaseMessageParameter =derivedMessageDefModel.CalculationParameters.Any(x => x.ParameterBaseDataFieldDef.ID.Equals(dataFieldDefinitionModel.ID));
            if(isBaseMessageParameter)
                return true;
            foreach (var parameter in derivedMessageDefModel.CalculationParameters)
            {
                var calculationParameterModel =_derivedMessageDefModels.FirstOrDefault(x =>
                    x.CalcResultDataFieldDefs.Contains(parameter.ParameterBaseDataFieldDef));
                if (calculationParameterModel != null)
                {
                    if (HaveDependencies(calculationParameterModel, dataFieldDefinitionModel))
                        return true;
                }
            }
            return false;
        }

        #endregion

        #region Public methods

        public void AddBaseMessageReference(BaseMessage baseMessage)
        {
            // Before Initialize or IsAssemblyValid has built evaluators, no evaluator matches and
            // the message is ignored.
            var messageId = baseMessage.DetailedConfiguration.ID;
            // Every evaluator that lists a base message with this ID receives the message.
            foreach (var evaluator in _evaluators.Where(x=>x.BaseFieldMessages != null &&  x.BaseFieldMessages.FirstOrDefault(y=>y.ID== messageId) != null))
            {
                evaluator.AddBaseMessageReference(baseMessage);
            }
        }

        public void AddDerivedMessageReference(DerivedCustomMessage derivedMessage)
        {
            var messageId = derivedMessage.DetailedConfiguration.ID;
            // Each calculation ID belongs to a single group, so at most one evaluator lists it and
            // receives the message.
            foreach (var evaluator in _evaluators.Where(x=>x.DerivedMessageDefModels != null && x.DerivedMessageDefModels.FirstOrDefault(y=>y.ID== messageId) != null))
            {
                evaluator.AddDerivedMessageReference(derivedMessage);
            }
        }

        /// <summary>
        /// Free up the compiled assembly occupied memory. 
        /// </summary>
        public void Dispose()
        {
            // Only the assembly is released; the manager's lists and evaluators are left as they
            // are.
            _assembly.Dispose();
        }
        #endregion

    }
}
