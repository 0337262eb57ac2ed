/*
 * Checks a working configuration of config models and gathers the problems it finds into one error
 * list. Validate empties the inherited _errors list and checks that at least one sensor interface
 * is enabled. For each model it then runs ValidateConfigModel, copies that model's
 * ValidationErrors, and adds data-annotation results for models that are enabled through all their
 * owners. ValidateConfigModel runs the model's own Validate first, then the cross-model checks:
 * display names, sockets, COM ports, field positions, the GNSS time source and device images. Each
 * check that finds a conflict passes it to handleValidationErrors, which records an error on the
 * model and on every model it conflicts with.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web.Mvc;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.Validation;

namespace CALLAREL.CFEModel.Models
{
    /// <summary>
    /// Every check reads the models from the working configuration passed to the constructor.
    /// Results build up in _errors, which the Validation base provides, and in each model's own
    /// ValidationErrors list.
    /// </summary>
    public class ConfigurationValidation : Validation<ConfigValidationError>
    {
        readonly WorkingConfigurationModel _workingConfiguration;

        public ConfigurationValidation(WorkingConfigurationModel workingConfiguration)
        {
            _workingConfiguration = workingConfiguration;
        }

        /// <summary>
        /// Rebuilt on every access, so each validateDisplayName call scans all models again. It
        /// maps each model ID to its display name, and only models implementing IDisplayNameObject
        /// are included.
        /// </summary>
        Dictionary<Guid, string> DisplayNameMaster
        {
            get
            {
                return _workingConfiguration.ConfigModels.Values
                    .Where(m => m is IDisplayNameObject)
                    .ToDictionary(i => i.ID, n => ((IDisplayNameObject)n).DisplayName);
            }
        }

        // A CFE model (ex. a sensor or CFeHeaderModel) may be owned directly by a SAMOS model, or through a chain of owners.
        // Ex: MessagePipe ConfigModel  ---[Owned By]-> Samos ConfigModel
        private bool IsSamos(ConfigModel configModel)
        {
            // Returns true if the model is itself a SamosDerivedInterfaceModel, if a direct
            // OwnedBy owner is one, or if the recursive call finds one further up any owner chain.
            // The direct-owner test gives the same answer as the recursive call, because the
            // recursion tests each owner for being SAMOS first.
            return (configModel is SamosDerivedInterfaceModel ||
                configModel.Relationships.Where(x => x.Type == RelationshipType.OwnedBy).Select(y => y.RelatedConfigModel)
                .Where(m => m is SamosDerivedInterfaceModel).Any()) ||
                configModel.Relationships.Where(x => x.Type == RelationshipType.OwnedBy).Select(y => y.RelatedConfigModel)
                .ToList().Any(m => IsSamos(m));
        }

        /// <summary>
        /// The returned list is the _errors instance itself, so a later call to Validate clears
        /// what an earlier caller received. The whole-configuration enabling error, if any, comes
        /// first in the list.
        /// </summary>
        public override List<ConfigValidationError> Validate()
        {
            // Clearing first keeps repeated calls from adding the same errors again.
            _errors.Clear();
            validateEnabling();
            foreach (ConfigModel configModel in _workingConfiguration.ConfigModels.Values)
            {
                // start with configModel.Validate(). This should pick-up most errors.
                // Then add additional validation rules that pertain to working configurations.
                ValidateConfigModel(configModel, null);

                // Errors copied here are added before the data-annotation results below. The
                // duplicate check further down compares against _errors, so an annotation result
                // that matches a copied error is skipped.
                if (configModel.ValidationErrors != null) // Havin invalid data types for a field (such as non-numeric in an int field) will cause the Validate call to throw an implicit error and have set the ValidationErrors... handle those errors
                    _errors.AddRange(configModel.ValidationErrors);

                //228 - don't bother valid CFE Header if it's not enabled. 
                if (configModel.IsEnabledAllOwners)
                {
                    // With validateAllProperties set to true, TryValidateObject evaluates every
                    // validation attribute on the model's properties, not only Required.
                    ValidationContext context = new ValidationContext(configModel, null, null);
                    var results = new List<ValidationResult>();

                    bool valid = Validator.TryValidateObject(configModel, context, results, true);

                    if (!valid)
                    {
                        foreach (var validationResult in results)
                        {
                            // One ValidationResult can name several members, and each of them
                            // becomes its own error. A result that names no member adds nothing.
                            foreach (string memberName in validationResult.MemberNames)
                            {
                                var errorLevel = ErrorLevel.Error;
                                // The level is Critical when the model classes this member and
                                // message as critical. Otherwise it reuses the level of a matching
                                // error already in the model's ValidationErrors, which may be a
                                // warning, and defaults to Error.
                                bool isCriticalError = configModel.IsCriticalValidationError(memberName, validationResult.ErrorMessage);
                                if (isCriticalError) // if this is an error that we always want to throw on validation
                                {
                                    errorLevel = ErrorLevel.Critical;
                                }
                                else
                                {
                                    // don't overwrite an existing ConfigValidationError that already exists for this property beacuse we may have set it to be a warning
                                    errorLevel = configModel.ValidationErrors.Any(e => e.PropertyName == memberName && e.ErrorMessage == validationResult.ErrorMessage) ? configModel.ValidationErrors.First(e => e.PropertyName == memberName && e.ErrorMessage == validationResult.ErrorMessage).Level : ErrorLevel.Error;
                                }

                                // add check so we don't add duplicate ConfigValidationErrors (this can happen because we call ValidateConfigModel() elsewhere if the ModelState for the model is not valid)
                                if (!_errors.Any(e => e.ConfigModelID == configModel.ID && e.PropertyName == memberName && e.ErrorMessage == validationResult.ErrorMessage))
                                {
                                    // Errors are keyed by model ID, property name and message, so
                                    // the same message on another property or model is still
                                    // added.
                                    _errors.Add(new ConfigValidationError(configModel, memberName, validationResult.ErrorMessage, errorLevel));
                                }
                            }
                        }
                    }
                }
            }

            return _errors;
        }

        /// <summary>
        /// Public so that form handling can pass a ModelStateDictionary and have its errors filled
        /// in; Validate passes null. model.Validate runs first so that handleValidationErrors can
        /// see errors it already recorded and not add a second one for the same property.
        /// </summary>
        public void ValidateConfigModel(ConfigModel model, ModelStateDictionary modelState)
        {
            model.Validate(modelState);
            validateDisplayName(model, modelState);
            validateNetworkSocket(model, modelState);
            validateComPort(model, modelState);
            validateDataFieldPosition(model, modelState);
            validateLatLonDirPosition(model, modelState);
            validateFixedDataFieldPositions(model, modelState);
            validateGNSSTimeSource(model, modelState);
            validateDeviceImageFiles(model, modelState);
        }

        /// <summary>
        /// Names are compared with a case-insensitive current-culture comparison. For example,
        /// "Pump" and "PUMP" on two models produce a list of both IDs. The count of 2 marks a
        /// conflict, and each model is flagged against the other.
        /// </summary>
        private void validateDisplayName(ConfigModel model, ModelStateDictionary modelState)
        {
            if (!(model is IDisplayNameObject)) return; // null check not necessary, but gracious nonetheless
            
            string displayName = ((IDisplayNameObject)model).DisplayName;
            if (displayName != null)
            {
                var conflictingModels = DisplayNameMaster.Where(m => (m.Value != null && m.Value.Equals(displayName, StringComparison.CurrentCultureIgnoreCase)))?.Select(m => m.Key)?.ToList();
                if (conflictingModels.Count() > 1) // more than 1 means we found a conflicting DisplayName... ourselves is always in the list, too, remember
                {
                    handleValidationErrors(model, modelState, "DisplayName", "Display Name", true, conflictingModels, null, null, null);
                }
            }
            else // empty DisplayName is its own validation problem
            {
                // A null name is reported with a list that holds only this model's ID.
                // handleValidationErrors leaves the model itself out when flagging others, so only
                // this model is marked.
                List<Guid> models = new List<Guid>() { model.ID };
                handleValidationErrors(model, modelState, "DisplayName", "Display Name", true, models, null, null, null);
            }
        }

        /// <summary>
        /// Reports a port conflict between enabled network or manual interfaces. The casts to
        /// SensorInterfaceModel and the checks of both types rely on those two types deriving from
        /// it.
        /// </summary>
        private void validateNetworkSocket(ConfigModel model, ModelStateDictionary modelState)
        {
            if (!(model is NetworkInterfaceModel) && !(model is ManualInterfaceModel)) return;
            if (!((SensorInterfaceModel)model).IsEnabled) return;             // Disabled interfaces are not validated.
            
            // Every other enabled network or manual interface is a candidate; disabled ones never
            // conflict.
            List<ConfigModel> otherModels = _workingConfiguration.ConfigModels.Values.Where(m => ((m is NetworkInterfaceModel || m is ManualInterfaceModel) && (m as SensorInterfaceModel).IsEnabled) && m.ID != model.ID).ToList(); // because UDP are considered ManualInterfaceModel
            List<Guid> conflictingModels = new List<Guid>();
            for (int i = 0; i < otherModels.Count; i++)
            {
                ConfigModel model2 = otherModels[i];

                #region Case: Model-1 is NetworkInterface
                if (model is NetworkInterfaceModel)
                {
                    if (model2 is NetworkInterfaceModel)
                    {
                        if ((model2 as NetworkInterfaceModel).IpAddress == (model as NetworkInterfaceModel).IpAddress && (model2 as NetworkInterfaceModel).PortNo == (model as NetworkInterfaceModel).PortNo
                            || ((model as NetworkInterfaceModel).NetworkProtocol.Name == "UDP Broadcast" 
                            || (model2 as NetworkInterfaceModel).NetworkProtocol.Name == "UDP Broadcast")
                            && (model2 as NetworkInterfaceModel).PortNo == (model as NetworkInterfaceModel).PortNo)
                        {
                            conflictingModels.Add(model2.ID);                            
                        }
                    }
                    else ///model2 is Manual Interface
                    {
                        // When either side is a manual interface, a matching port number alone
                        // counts as a conflict, whatever the IP address.
                        if ((model2 as ManualInterfaceModel).PortNo == (model as NetworkInterfaceModel).PortNo)
                        {
                            conflictingModels.Add(model2.ID);
                        }
                    }
                }
                #endregion
                #region Case: Model-1 is ManualInterface
                else //model1 is ManualInterface 
                {
                    if (model2 is NetworkInterfaceModel)
                    {
                        if ((model as ManualInterfaceModel).PortNo == (model2 as NetworkInterfaceModel).PortNo)
                        {
                            conflictingModels.Add(model2.ID);
                        }
                    }
                    else //model2 is Manual Interface
                    {
                        if ((model as ManualInterfaceModel).PortNo == (model2 as ManualInterfaceModel).PortNo)
                        {
                            conflictingModels.Add(model2.ID);
                        }
                    }
                }
                #endregion
            }
            if (conflictingModels.Count == 0) return;
            // The error is not critical and is filed under PortNo with no friendly name. The
            // conflicting interfaces get their own PortNo errors in handleValidationErrors.
            handleValidationErrors(model, modelState, "PortNo", null, false, conflictingModels, null, null, null);
        }

        private void validateComPort(ConfigModel model, ModelStateDictionary modelState)
        {
            if (!(model is ComInterfaceModel) || !((SensorInterfaceModel)model).IsEnabled) return; // Disabled interfaces are not validated.
            // Conflicting interfaces are the other enabled COM interfaces set to the same ComPort
            // value.
            List<Guid> conflictingModels = _workingConfiguration.ConfigModels.Values.Where(m => m is ComInterfaceModel && (m as ComInterfaceModel).IsEnabled && m.ID != model.ID && (m as ComInterfaceModel).ComPort == (model as ComInterfaceModel).ComPort).Cast<ComInterfaceModel>().Select(m => m.ID).ToList();
            if (conflictingModels.Count == 0) return;
            handleValidationErrors(model, modelState, "ComPort", null, false, conflictingModels, null, null, null);
        }

        /// <summary>
        /// Applies only to delimited fields enabled through all owners. The owner is the first
        /// OwnedBy relationship, and it must be a MessageDefinitionModel.
        /// </summary>
        private void validateDataFieldPosition(ConfigModel model, ModelStateDictionary modelState)
        {
            if (!(model is DelimitedDataFieldDefModel) || !((DelimitedDataFieldDefModel)model).IsEnabledAllOwners) return;
            MessageDefinitionModel messageDefinition = model.Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy)?.RelatedConfigModel as MessageDefinitionModel;
            if (messageDefinition == null) return;
            // Other fields in the same message definition at the same DataFieldPosition, whether
            // or not those fields are enabled.
            List<Guid> conflictingModels1 = messageDefinition.DataFieldDefinitions.Select(d => d as DelimitedDataFieldDefModel).Where(dd => dd.ID != model.ID && dd.DataFieldPosition == (model as DelimitedDataFieldDefModel).DataFieldPosition).Select(dd => dd.ID).ToList();
            List<DelimitedDataFieldDefModel> latLonDirFields = messageDefinition.DataFieldDefinitions.Select(d => d as DelimitedDataFieldDefModel).Where(dd => dd.LatLonDirectionFieldPosition.HasValue).ToList();
            // Fields whose Lat/Lon direction position equals this field's data position. There is
            // no ID filter, so a field whose own direction position equals its data position lists
            // itself. For example, field A at position 3 and field B with direction 3 give [B].
            List<Guid> conflictingModels2 = latLonDirFields.Where(dd => dd.LatLonDirectionFieldPosition.Value == (model as DelimitedDataFieldDefModel).DataFieldPosition).Select(dd => dd.ID).ToList();
            if (conflictingModels1.Count == 0 && conflictingModels2.Count == 0) return;
            // Only the first list is flagged on the other models. The Lat/Lon list goes into this
            // model's message only.
            handleValidationErrors(model, modelState, "DataFieldPosition", null, false, conflictingModels1, conflictingModels2, null, null);
        }

        private void validateLatLonDirPosition(ConfigModel model, ModelStateDictionary modelState)
        {
            // Runs only for enabled delimited fields that have a Lat/Lon direction position set.
            if (!(model is DelimitedDataFieldDefModel && ((DelimitedDataFieldDefModel)model).IsEnabledAllOwners) || !(model as DelimitedDataFieldDefModel).LatLonDirectionFieldPosition.HasValue) return;
            MessageDefinitionModel messageDefinition = model.Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy)?.RelatedConfigModel as MessageDefinitionModel;
            if (messageDefinition == null) return;
            List<DelimitedDataFieldDefModel> latLonDirFields = messageDefinition.DataFieldDefinitions.Select(d => d as DelimitedDataFieldDefModel).Where(dd => dd.ID != model.ID && dd.LatLonDirectionFieldPosition.HasValue).ToList();
            List<Guid> conflictingModels1 = latLonDirFields.Where(dd => dd.LatLonDirectionFieldPosition.Value == (model as DelimitedDataFieldDefModel).LatLonDirectionFieldPosition.Value).Select(dd => dd.ID).ToList();
            // Fields whose data position equals this field's direction position, including this
            // field itself when both positions are equal.
            List<Guid> conflictingModels2 = messageDefinition.DataFieldDefinitions.Select(d => d as DelimitedDataFieldDefModel).Where(dd => dd.DataFieldPosition == (model as DelimitedDataFieldDefModel).LatLonDirectionFieldPosition.Value).Select(dd => dd.ID).ToList();
            if (conflictingModels2.Count == 0 && conflictingModels1.Count == 0) return;
            // The lists are passed in swapped order so that the data-position list comes first.
            // That way handleValidationErrors flags those data fields in return under
            // DataFieldPosition. Fields that only share the same direction position appear in this
            // model's message alone.
            handleValidationErrors(model, modelState, "LatLonDirectionFieldPosition", null, false, conflictingModels2, conflictingModels1, null, null);
        }

        private void validateFixedDataFieldPositions(ConfigModel model, ModelStateDictionary modelState)
        {
            if (!(model is FixedDataFieldDefModel) || !((FixedDataFieldDefModel)model).IsEnabledAllOwners) return;
            FixedMessageDefModel messageDefinition = model.Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy)?.RelatedConfigModel as FixedMessageDefModel;
            if (messageDefinition == null) return;
            // A position equal to RecordSize is in range; only values greater than it are out of
            // range. The owner must be a FixedMessageDefModel.
            bool charOutOfRange1 = (model as FixedDataFieldDefModel).StartCharPosition > messageDefinition.RecordSize;
            bool charOutOfRange2 = (model as FixedDataFieldDefModel).EndCharPosition > messageDefinition.RecordSize;
            // Other fields whose start falls inside this field's [start, end], or which span all
            // of it. For example, with this field at 5..10, a field at 8..15 lands here.
            List<Guid> conflictingModels1 = messageDefinition.DataFieldDefinitions.Select(d => d as FixedDataFieldDefModel).Where(dd => { 
                 return dd.ID != model.ID && ((dd.StartCharPosition>= (model as FixedDataFieldDefModel).StartCharPosition && dd.StartCharPosition<= (model as FixedDataFieldDefModel).EndCharPosition)||
                              (dd.StartCharPosition <= (model as FixedDataFieldDefModel).StartCharPosition  && dd.EndCharPosition >= (model as FixedDataFieldDefModel).EndCharPosition)); 
             }).Select(dd => dd.ID).ToList();
            // Other fields whose end falls inside this field's range, or which span all of it. For
            // example, with this field at 5..10, a field at 1..6 lands here. A field at 6..9 lands
            // in both lists.
            List<Guid> conflictingModels2 = messageDefinition.DataFieldDefinitions.Select(d => d as FixedDataFieldDefModel).Where(dd => {
                return dd.ID != model.ID && ((dd.EndCharPosition >= (model as FixedDataFieldDefModel).StartCharPosition && dd.EndCharPosition <= (model as FixedDataFieldDefModel).EndCharPosition) ||
                             (dd.StartCharPosition <= (model as FixedDataFieldDefModel).StartCharPosition && dd.EndCharPosition >= (model as FixedDataFieldDefModel).EndCharPosition));
            }).Select(dd => dd.ID).ToList();
            if (!charOutOfRange1 && !charOutOfRange2 && conflictingModels2.Count == 0 && conflictingModels1.Count == 0) return;
            // Another field's end inside this range means this field's start overlaps it, so the
            // second list drives the StartCharPosition error and the first list drives the
            // EndCharPosition error.
            if (charOutOfRange1 || conflictingModels2.Count > 0) // if there is a problem with the start position
            {
                handleValidationErrors(model, modelState, "StartCharPosition", null, false, conflictingModels2, null, charOutOfRange1, messageDefinition.RecordSize);
            }
            if (charOutOfRange2 || conflictingModels1.Count > 0) // if there is a problem with the end position
            {
                handleValidationErrors(model, modelState, "EndCharPosition", null, false, conflictingModels1, null, charOutOfRange2, messageDefinition.RecordSize);
            }
        }

        private void validateDeviceImageFiles(ConfigModel model, ModelStateDictionary modelState)
        {
            // Checks that the images of one physical device use different files; images without a
            // file are ignored.
            if (!(model is PhysicalDeviceModel) || (model as PhysicalDeviceModel).DeviceImages == null || (model as PhysicalDeviceModel).DeviceImages.Count() == 0) return;
            // find and images with the same files
            var conflictingImages = (model as PhysicalDeviceModel).DeviceImages.Where(i => i.File != null).GroupBy(i => i.File.CallarelFileID).Where(g => g.Count()>1);
            if (conflictingImages.Count() == 0) return;

            // Only the first group of images sharing a file is reported, even if several files are
            // reused. The image IDs are looked up in ConfigModels later, so each image must be
            // present there.
            var conflictingModels = conflictingImages.First().Select(i => i.ID).ToList();

            handleValidationErrors(model, modelState, "DeviceImages", null, true, conflictingModels, null, null, null);
        }

        /// <summary>
        /// Each property gets at most one error per model. If the model already has an error with
        /// this property name from any source, no new one is added, though a supplied modelState
        /// that lacks it is refilled. Only the first ID list is flagged on the other models, and
        /// the second list only shapes messages. A null modelState leaves form state untouched.
        /// </summary>
        private void handleValidationErrors(ConfigModel model, ModelStateDictionary modelState, string propertyName, string propertyFriendlyName, bool isCriticalError, List<Guid> conflictingModelID1, List<Guid> conflictingModelID2, bool? charOutOfRange, int? recordSize)
        {
            bool hasExistingError = model.ValidationErrors.Exists(e => e.PropertyName == propertyName);
            bool hasModelStateError = modelState != null && modelState.ContainsKey(propertyName) && modelState[propertyName].Errors.Count > 0;

            if (!hasExistingError)
            {
                var errorMessage = getValidationMessage(model.ID, propertyName, conflictingModelID1, conflictingModelID2, charOutOfRange, recordSize);
                model.AddError(propertyName, errorMessage, ref modelState, propertyFriendlyName, isCriticalError);
            }
            else if (!hasModelStateError && modelState != null) // if the error is captured in the master list, but not the model state, we want to refresh that
            {
                var errorMessage = getValidationMessage(model.ID, propertyName, conflictingModelID1, conflictingModelID2, charOutOfRange, recordSize);
                modelState.AddModelError(propertyName, errorMessage);
            }
            // add an error also for each object that the model is in conflict with
            var conflictingModels = conflictingModelID1.Where(o => o != model.ID).ToList();
            foreach (Guid conflictingModelID in conflictingModels)
            {
                // The indexer requires every conflicting ID to be a key in ConfigModels.
                ConfigModel conflictingModel = _workingConfiguration.ConfigModels[conflictingModelID];
                ModelStateDictionary m = null;
                // Creating the list lets the Exists check and AddError below work on a model that
                // has no errors yet.
                if (conflictingModel.ValidationErrors == null)
                    conflictingModel.ValidationErrors = new List<ConfigValidationError>();
                // Each conflicting model gets a message built from its own point of view. That
                // message lists the other parties, which include the model that triggered it.
                // A data field whose data position matches this model's Lat/Lon direction position
                // is told about this model under its own DataFieldPosition.
                bool isLatLonDir = propertyName == "LatLonDirectionFieldPosition";
                string reciprocalPropertyName = isLatLonDir ? "DataFieldPosition" : propertyName;
                if (!conflictingModel.ValidationErrors.Exists(e => e.PropertyName == reciprocalPropertyName))
                {
                    // For a Lat/Lon conflict, the data field gets a type-1 message with an empty
                    // data-position list and this model as the Lat/Lon party, which reads as
                    // "Conflicts with Lat/Lon Dir Position for 'X'".
                    var errorMessage = isLatLonDir ? getDataFieldPositionConflictMsg(conflictingModelID, 1, new List<Guid>(), new List<Guid>() { model.ID }) : getValidationMessage(conflictingModelID, propertyName, conflictingModelID1, conflictingModelID2, charOutOfRange, recordSize);
                    conflictingModel.AddError(reciprocalPropertyName, errorMessage, ref m, propertyFriendlyName, isCriticalError);
                }
            }
        }


        /// <summary>
        /// Picks the message builder by property name. Callers must pass one of the names below;
        /// any other name throws ArgumentOutOfRangeException.
        /// </summary>
        private string getValidationMessage(Guid validatedModelID, string propertyName, List<Guid> conflictingModelID1, List<Guid> conflictingModelID2, bool? charOutOfRange, int? recordSize)
        {
            switch (propertyName)
            {
                case "DisplayName": return getDisplayNameConflictMsg(validatedModelID, conflictingModelID1);
                case "PortNo": return getSocketConflictMsg(validatedModelID, conflictingModelID1);
                case "ComPort": return getComPortConflictMsg(validatedModelID, conflictingModelID1);
                case "DataFieldPosition": return getDataFieldPositionConflictMsg(validatedModelID, 1, conflictingModelID1, conflictingModelID2);
                case "LatLonDirectionFieldPosition": return getDataFieldPositionConflictMsg(validatedModelID, 2, conflictingModelID1, conflictingModelID2);
                case "StartCharPosition":
                // .Value throws on null, so the fixed-position callers must supply both
                // charOutOfRange and recordSize.
                case "EndCharPosition": return getFixedPositionErrorMsg(validatedModelID, conflictingModelID1, charOutOfRange.Value, recordSize.Value);
                case "DeviceImages": return getDeviceImageFileErrorMsg(conflictingModelID1);
                default: throw new ArgumentOutOfRangeException($"The propertyName '{propertyName}' is not handled.");
            }

        }

        /// <summary>
        /// The model's own ID is removed before the names are listed, so three models named "Pump"
        /// give each of them a message naming the other two.
        /// </summary>
        private string getDisplayNameConflictMsg(Guid validatedModelID, List<Guid> conflictingModelIDs)
        {
            List<Guid> otherModels = conflictingModelIDs.Where(id => id != validatedModelID).ToList();
            string message = "Display Name conflicts with ";
            message += getConflictListString(otherModels);
            message += ".  Display Names must be unique.";
            return message;
        }
        
        private string getSocketConflictMsg(Guid validatedModelID, List<Guid> conflictingModelIDs)
        {
            List<Guid> otherModels = conflictingModelIDs.Where(id => id != validatedModelID).ToList();
            string message = "Network socket conflicts with ";
            message += getConflictListString(otherModels);
            return message;
        }

        private string getComPortConflictMsg(Guid validatedModelID, List<Guid> conflictingModelIDs)
        {
            List<Guid> otherModels = conflictingModelIDs.Where(id => id != validatedModelID).ToList();
            string message = "COM Port conflicts with ";
            // COM port conflicts are listed by display name where the model has one, and by Name
            // otherwise.
            message += getConflictListString(otherModels, true);
            return message;
        }

        /// <summary>
        /// Type 1 means a data position is being checked and type 2 a Lat/Lon direction position.
        /// Each type drops the validated ID only from its own list, so a field that conflicts with
        /// itself through the other list is still named. Parts are joined with an HTML line break,
        /// and the result is empty when both lists are empty.
        /// </summary>
        private string getDataFieldPositionConflictMsg(Guid validatedModelID, int positionValidationType, List<Guid> conflictingDFPModelIDs, List<Guid> conflictingLLPModelIDs)
        {
            List<Guid> otherModels = new List<Guid>();
            string message = "";
            if (positionValidationType == 1) // then we are validating Data Field Position
            {
                otherModels = conflictingDFPModelIDs.Where(id => id != validatedModelID).ToList();
                if (otherModels.Count > 0)
                {
                    message = "Conflicts with Data Field Position for ";
                    message += getConflictListString(otherModels);
                }
                if (conflictingLLPModelIDs.Count > 0)
                {
                    string m = "Conflicts with Lat/Lon Dir Position for ";
                    message = message == "" ? m : message + "<br/>" + m;
                    message += getConflictListString(conflictingLLPModelIDs);
                }
            }
            if (positionValidationType == 2) // then we are validating Lat Lon Direction
            {
                otherModels = conflictingLLPModelIDs.Where(id => id != validatedModelID).ToList();
                if (conflictingDFPModelIDs.Count > 0)
                {
                    message = "Conflicts with Data Field Position for ";
                    message += getConflictListString(conflictingDFPModelIDs);
                }
                if (otherModels.Count > 0)
                {
                    string m = "Conflicts with Lat/Lon Dir Position for ";
                    message = message == "" ? m : message + "<br/>" + m;
                    message += getConflictListString(otherModels);
                }
            }
            return message;
        }

        /// <summary>
        /// Combines the overlap text and the range text. For example, with RecordSize 20, an end of
        /// 25 and an overlap with 'Heading', it gives "Position overlaps with
        /// 'Heading'&lt;br/&gt;Position is out of range of the Record Size of 20".
        /// </summary>
        private string getFixedPositionErrorMsg(Guid validatedModelID, List<Guid> conflictingDataFieldIDs, bool charOutOfRange, int recordSize)
        {
            string message = "";
            if (conflictingDataFieldIDs.Count > 0)
            {
                message = getFixedOverlapConflictMsg(validatedModelID, conflictingDataFieldIDs);
            }
            if (charOutOfRange)
            {
                if (message.Length > 0) message += "<br/>";
                message += $"Position is out of range of the Record Size of {recordSize}";
            }
            return message;
        }

        private string getFixedOverlapConflictMsg(Guid validatedModelID, List<Guid> conflictingModelIDs)
        {
            List<Guid> otherModels = conflictingModelIDs.Where(id => id != validatedModelID).ToList();
            string message = "Position overlaps with ";
            message += getConflictListString(otherModels);
            return message;
        }

        private string getDeviceImageFileErrorMsg(List<Guid> conflictingModelIDs)
        {
            // The list is not filtered, so every image in the duplicate group is named, using
            // display names where available.
            string message = "Physical Device has image file conflicts: ";
            message += getConflictListString(conflictingModelIDs, true);
            message += ".  Each Device Image for a Physical Device must have a different file.";
            return message;
        }

        /// <summary>
        /// Builds a list of quoted names joined with commas and ", and" before the last one: one ID
        /// gives 'A', two give 'A', and 'B', and three give 'A', 'B', and 'C'. An empty list
        /// returns "". Each ID must be a key in ConfigModels.
        /// </summary>
        private string getConflictListString(List<Guid> otherModelIDs, bool useDisplayName = false)
        {
            string names = "";
            for (int i = 0; i < otherModelIDs.Count; i++)
            {
                if (useDisplayName && _workingConfiguration.ConfigModels[otherModelIDs[i]] is IDisplayNameObject)
                {
                    IDisplayNameObject dnModel = (IDisplayNameObject)(_workingConfiguration.ConfigModels[otherModelIDs[i]]);
                    names += "'" + dnModel.DisplayName + "'" + (i + 2 < otherModelIDs.Count ? ", " : i + 2 == otherModelIDs.Count? ", and " : "");
                }
                else
                {
                    names += "'" + _workingConfiguration.ConfigModels[otherModelIDs[i]].Name + "'" + (i + 2 < otherModelIDs.Count ? ", " : i + 2 == otherModelIDs.Count ? ", and " : "");
                }
            }
            return names;
        }

        private void validateGNSSTimeSource(ConfigModel model, ModelStateDictionary modelState)
        {
            // Applies only to physical devices whose selected type reference is named "GNSS".
            if (!(model is PhysicalDeviceModel) || (model as PhysicalDeviceModel).Type.SelectedRefModel?.Name != "GNSS") return;
            PhysicalDeviceModel timeSource = model as PhysicalDeviceModel;
            // The device counts as a time source when any physical device's TimeSourceDeviceID
            // points at it.
            bool isTimeSource = _workingConfiguration.ConfigModels.Values.Any(m => m is PhysicalDeviceModel && (m as PhysicalDeviceModel).TimeSourceDeviceID == timeSource.ID);
            if (!isTimeSource) return; // nothing to do
            // The check short-circuits, so a device that is not installed counts as not logging.
            // Otherwise the installed model must have an NMEA message definition enabled through
            // all owners whose sentence label ends in "ZDA".
            bool isLoggingZDA = (timeSource as IInstallableConfigModel).IsInstalled && ((timeSource as IInstallableConfigModel).CurrentlyInstalledModel as SensorInterfaceModel).MessageDefinitions.Any(md => md is NmeaMessageDefModel && (md as NmeaMessageDefModel).SentenceLabel.SelectedRefModel.Name.EndsWith("ZDA") && md.IsEnabledAllOwners);
            if (isLoggingZDA) return; // nothing to do
            string message = "GNSS device is being used as a Time Source, but is not logging its time (via its ZDA message).  All active Time Sources should be logging their time.";
            // This is a warning rather than an error, and it goes directly onto the model instead
            // of through handleValidationErrors, so the one-error-per-property check there does
            // not apply.
            model.AddWarning("CurrentlyInstalledModel", message, null);
        }

        private void validateEnabling()
        {
            // Looks at all models in the configuration; a single enabled sensor interface anywhere
            // satisfies the rule.
            if(!_workingConfiguration.ConfigModels.Values.Any(m => m is SensorInterfaceModel && (m as SensorInterfaceModel).IsEnabled))
            {
                string msg = "Configuration must have at least one enabled Sensor Interface";
                // The error belongs to the whole configuration, so it has no model and an empty
                // property name.
                _errors.Add(new ConfigValidationError(null, "", msg, ErrorLevel.Error));
            }
        }
    }
}
