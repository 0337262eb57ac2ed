/*
 * Models a calculated message definition: its sentence label, an equation or a named calculation
 * function, the calculation parameters and function arguments, and the result data fields. The
 * parameter and result-field methods keep Relationships in step with the data: parameters add
 * CalculationDependency links to their base fields, and each result field gets an Owner link here
 * and an OwnedBy link back. Validate checks these pieces and adds errors to the MVC
 * ModelStateDictionary. GetXml writes them out and LoadXml reads part of them back. Both depend on
 * the XML element names that the constructor looks up.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Collections.Immutable;
using CALLAREL.CFEModel.Infrastructure;
using CALLAREL.CustomAttributes.Validation;
using CALLAREL.LORRAZO.DAL;
using System.Web.Mvc;

namespace CALLAREL.CFEModel.Models
{
    /// <summary>
    /// Unlike the plain parameter setter, the add and delete methods here also update
    /// Relationships, so use them when the links must follow the parameter list.
    /// </summary>
    public class DerivedMessageDefModel : MessageDefinitionModel
    {
        /// <summary>
        /// The four element-name fields are filled once by setXmlElementNames in the constructor
        /// and used as element names by GetXml and LoadXml, so they must be set before either runs.
        /// </summary>
        protected string _propSentenceLabelXmlElementName;
        protected string _propCalculationExpressionXmlElementName;
        protected string _propCalculationFunctionXmlElementName;
        /// <summary>
        /// Despite its name, this field holds the XML element name for the parameters, not the
        /// parameters; LoadXml only checks whether that element is present and non-empty.
        /// </summary>
        protected string _propCalculationParameters;
        protected string _propCalculationExpression;  
        private CalculationFunctionModel _calculationFunctionModel;
        private bool _isEquation;
        /// <summary>
        /// The list holds the parameters in order and the hash set is rebuilt from it after every
        /// change; a parameter added twice appears twice in the list but once in the set.
        /// </summary>
        private List<CalculationParameterModel> _calcParameters = new List<CalculationParameterModel>();
        private HashSet<CalculationParameterModel> _calculationParameterHashSet = new HashSet<CalculationParameterModel>();

        /// <summary>
        /// Sets defaults for a new model: an empty argument list, an empty expression, a single
        /// delimiter taken from the reference model's ASCII table, and a sentence label.
        /// </summary>
        public DerivedMessageDefModel() 
        {
            ConfigModelType = ConcreteType.DerivedMessageDefModel;
            CalcFunctionArguments = new List<CalculationFunctionArgumentModel>();
            CalculationExpression = "";

            Delimiters = new List<AsciiCharacterModel>{ _referenceModel.AsciiCharacters[44] };

            ImmutableDictionary<int, UERefModel> sentLabelXeName = _referenceModel.SentenceLabels;
            if (!sentLabelXeName.Equals(null))
                SentenceLabel = sentLabelXeName.FirstOrDefault(s => s.Value.Name.Contains("DERIV")).Value;

            // Must run in the constructor because GetXml and LoadXml build and find elements by
            // these names.
            setXmlElementNames();
        }

        /// <summary>
        /// Maps each of four property names to its XML element name through the reference model's
        /// lookup table.
        /// </summary>
        private void setXmlElementNames()
        {
            _propSentenceLabelXmlElementName = _referenceModel.PropertyNameToXmlElementName["SentenceLabel"].Name;
            _propCalculationExpressionXmlElementName = _referenceModel.PropertyNameToXmlElementName["CalculationExpression"].Name;
            _propCalculationFunctionXmlElementName = _referenceModel.PropertyNameToXmlElementName["CalculationFunction"].Name;
            _propCalculationParameters = _referenceModel.PropertyNameToXmlElementName["CalculationParameters"].Name;
        }

        /// <summary>
        /// Built from SensorIntName, so "ABC" gives "ABC-Message"; Validate passes this name to
        /// equation validation.
        /// </summary>
        public override string Name
        {
            get { return SensorIntName + "-Message"; }
        }

        [IncludeInSearch(false, "Sentence Label")]
        public RefModel SentenceLabel { get; set; }

        [CriticalStringLengthAttribute(4096)]
        [IncludeInSearch(false, "Calculation Expression")]
        public string CalculationExpression { get; set; }

        [IncludeInSearch(false, "Calculation Function")]
        public CalculationFunctionModel CalculationFunction
        {
            get { return _calculationFunctionModel; }
            // Copies the function's name, ID and category into the flat properties only when both
            // the function and its category are set; a function with a null ID is treated as an
            // equation.
            set
            {
                _calculationFunctionModel = value;
                if (_calculationFunctionModel != null && _calculationFunctionModel.CalculationFunctionCategory != null)
                {
                    CalculationFunctionName = _calculationFunctionModel.Name;
                    CalculationFunctionId = _calculationFunctionModel.ID;
                    IsEquation = CalculationFunctionId == null;
                    CalculationFunctionCategoryName = _calculationFunctionModel.CalculationFunctionCategory.Name;
                    CalculationFunctionCategoryId = _calculationFunctionModel.CalculationFunctionCategory.ID;
                }
                else
                {
                    // When the function or its category is missing, only the ID is cleared; the
                    // name, category fields and IsEquation keep their earlier values.
                    CalculationFunctionId = null;
                }
            }
        }

        public string CalculationFunctionCategoryName { get; set; }
        public int CalculationFunctionCategoryId { get; set; }

        public bool IsEquation
        {
            get { return _isEquation; }
            set { _isEquation = value; }
        }

        [IncludeInSearch(true, "CalculationParameters")]
        public IEnumerable<CalculationParameterModel> CalculationParameters
        {
            get
            {
                return _calcParameters;
            }
            // Replaces the list and the set with the new parameters but does not add or remove any
            // CalculationDependency relationships; only AddCalculationParameter and
            // DeleteCalculationParameter maintain those.
            set
            {
                _calcParameters = value.ToList();
                _calculationParameterHashSet = value.ToHashSet();
            }

        }


        /// <summary>
        /// Read-only access to the set, which reflects the most recent rebuild from the list.
        /// </summary>
        public HashSet<CalculationParameterModel> CalculationParametersSet { get => _calculationParameterHashSet; }

        public IEnumerable<DerivedDataFieldDefModel> CalcResultDataFieldDefs
        {
            // Result fields are the related models of Owner relationships; a related model that is
            // not a DerivedDataFieldDefModel appears as null because of the `as` cast.
            get { return from r in Relationships where r.Type == RelationshipType.Owner select r.RelatedConfigModel as DerivedDataFieldDefModel; }
        }

        public int? CalculationFunctionId { get; set; }

        public string CalculationFunctionName { get; set; }

        [IncludeInSearch(true, "CalcFunctionArguments")]
        public IEnumerable<CalculationFunctionArgumentModel> CalcFunctionArguments { get; set; }

        /// <summary>
        /// When true, Validate skips every check and clears ValidationErrors.
        /// </summary>
        public bool IsSamos { get; set; }

        /// <summary>
        /// There is no duplicate check: adding the same parameter twice gives two list entries and
        /// two dependency relationships.
        /// </summary>
        public void AddCalculationParameter(CalculationParameterModel calculationParameter)
        {
            _calcParameters.Add(calculationParameter);
            _calculationParameterHashSet = _calcParameters.ToHashSet();
            addCalcBaseDataFieldRelationship(calculationParameter);
        }

        public void DeleteCalculationParameter(CalculationParameterModel calculationParameter)
        {
            if (calculationParameter == null) return;
            // Removes every CalculationDependency relationship whose related model is the given
            // parameter's base data field.
            removeCalcBaseDataFieldRelationship(calculationParameter);
            // List.Remove drops only the first equal entry, and the set is then rebuilt so it
            // matches the list.
            _calcParameters.Remove(calculationParameter);
            _calculationParameterHashSet = _calcParameters.ToHashSet();
        }

        public void AddCalcResultDataFieldDef(DerivedDataFieldDefModel calcResultDataFieldDef)
        {
            // Skips the add when any relationship, of any type, already points at a model with the
            // same ID, so both link directions are created only once.
            if (Relationships.Exists(r => r.RelatedConfigModel.ID == calcResultDataFieldDef.ID)) return;
            addCalcResultRelationships(calcResultDataFieldDef);
        }

        public void DeleteCalcResultDataFieldDef(DerivedDataFieldDefModel calcResultDataFieldDef)
        {
            // Links are removed only when an Owner link to this result field exists.
            RelationshipModel relationshipToDelete = Relationships.FirstOrDefault(r => r.Type == RelationshipType.Owner && r.RelatedConfigModel.ID == calcResultDataFieldDef.ID);
            if (relationshipToDelete != null)
            {
                removeCalcResultRelationships(calcResultDataFieldDef);
            }
        }

        private void addCalcResultRelationships(DerivedDataFieldDefModel calcResultDataFieldDef)
        {
            // An empty CalcResultName falls back to "Calculated Field"; a null name is not equal
            // to "" and is used as it is.
            string relationshipName = calcResultDataFieldDef.CalcResultName == "" ? "Calculated Field" : calcResultDataFieldDef.CalcResultName;
            // Each direction is added only if it is missing, and both take the result field's
            // DisplayOrder, so a half-linked pair gets completed.
            if (!calcResultDataFieldDef.Relationships.Exists(r => r.RelatedConfigModel.ID ==
                                                                 ID && r.Type == RelationshipType.OwnedBy))
            {
                calcResultDataFieldDef.Relationships.Add(new RelationshipModel(this,
                    RelationshipType.OwnedBy, calcResultDataFieldDef.DisplayOrder, relationshipName));
            }
            if (!Relationships.Exists(r => r.RelatedConfigModel.ID ==
                                           calcResultDataFieldDef.ID && r.Type == RelationshipType.Owner))
            {
                Relationships.Add(new RelationshipModel(calcResultDataFieldDef, RelationshipType.Owner,
                    calcResultDataFieldDef.DisplayOrder, relationshipName));
            }
        }

        private void removeCalcResultRelationships(DerivedDataFieldDefModel calcResultDataFieldDef)
        {
            // Removes both directions: the result field's OwnedBy links to this model and this
            // model's Owner links to the result field.
            calcResultDataFieldDef.Relationships.RemoveAll(r =>
                r.Type == RelationshipType.OwnedBy && r.RelatedConfigModel.ID == ID);
            Relationships.RemoveAll(r => r.Type == RelationshipType.Owner && r.RelatedConfigModel.ID == calcResultDataFieldDef.ID);
        }

        private void addCalcBaseDataFieldRelationship(CalculationParameterModel calcParam)
        {
            // Dependency links always get display order 0; an empty parameter name falls back to
            // "Base Data Field".
            Relationships.Add(new RelationshipModel(calcParam.ParameterBaseDataFieldDef,
                RelationshipType.CalculationDependency, 0,
                (calcParam.ParameterName == "") ? "Base Data Field" : calcParam.ParameterName));
        }

        private void removeCalcBaseDataFieldRelationship(CalculationParameterModel calcParam)
        {
            // Matching is by base field ID, so if two parameters share one base field, deleting
            // either removes both of their dependency links.
            Relationships.RemoveAll(r =>
                r.Type == RelationshipType.CalculationDependency && r.RelatedConfigModel.ID == calcParam.ParameterBaseDataFieldDef?.ID);
        }

        /// <summary>
        /// Base validation runs first. The checks then run in sequence without stopping, so one
        /// call can add many errors to modelState.
        /// </summary>
        public override void Validate(ModelStateDictionary modelState)
        {
            /* If samos_derived_interface, do no validation since there are no ui fields that need validating, additionally
                 * it will cause id not found errors since the ui fields are blank */
            if (IsSamos)
            {
                ValidationErrors = new List<ConfigValidationError>();
                return;
            }

            base.Validate(modelState);
            string modelKey = "";
            string modelMessage = "";

            // check for calculation params
            if (CalculationParameters == null || !CalculationParameters.Any())
            {
                modelKey = "CalculationParameters";
                modelMessage = "Calculated Message Definition must have at least one Calculation Parameter.";
                AddError(modelKey, modelMessage,ref modelState);
            }
            // check for calc params unique data field position
            var posList = new List<int>();
            foreach (CalculationParameterModel calcParam in CalculationParameters)
            {
                if (!posList.Contains(calcParam.DataFieldPosition)) posList.Add(calcParam.DataFieldPosition);
                else
                {
                    modelKey = "CalculationParameters";
                    modelMessage = "Calculation Parameter does not have a unique data field position.";
                    AddError(modelKey, modelMessage, ref modelState);
                }
                // Compares the base field's category ID with the key of the reference category
                // named "Time", which must exist for First to succeed.
                if (calcParam.ParameterBaseDataFieldDef?.Category.SelectedRefModel?.ID ==
                     ReferenceModel.Instance.DataFieldCategories
                         .First(c => c.Value.Name == "Time").Key)
                {
                    modelKey = "CalculationParameters";
                    modelMessage = "Calculation Parameter cannot be a Time data field.";
                    AddError(modelKey, modelMessage, ref modelState);
                }
            }

            if (!CalculationParameters.Any(p => p.IsComputeOnUpdate))
            {
                modelKey = "CalculationParameters";
                modelMessage = "At least one data field must be designated as trigger for calculation.";
                AddError(modelKey, modelMessage, ref modelState);
            }
            // An argument counts as missing when its value is empty or is the literal text "null".
            if (CalcFunctionArguments != null && CalcFunctionArguments.Any())
            {
                foreach (var arg in CalcFunctionArguments)
                {
                    if (String.IsNullOrEmpty(arg.ArgumentValue) || arg.ArgumentValue.Equals("null"))
                    {
                        modelKey = "CalcFunctionArguments";
                        modelMessage = $"Null value for calculation argument {arg.FunctionParameterDisplayName}";
                        AddError(modelKey, modelMessage, ref modelState);
                    }

                }
            }
            


            // check for calc params valid base data fields
            var baseFieldList = CalculationParameters.Where(p => p.ParameterBaseDataFieldDef != null &&
                (p.ParameterBaseDataFieldDef.IsEnabledOwner != true || !p.ParameterBaseDataFieldDef.IsEligibleBaseDataField)).ToList();
            if (IsEnabledAllOwners)
            {
                foreach (CalculationParameterModel calcParam in baseFieldList)
                {
                    // When this message is owned by a SamosDerivedInterfaceModel, a bad base field
                    // disables the message and adds a SAMOS warning instead of an error.
                    var samosObjList = Relationships.Where(r =>
                        r.Type == RelationshipType.OwnedBy && r.RelatedConfigModel is SamosDerivedInterfaceModel);
                    if (samosObjList.Any())
                    {
                        IsEnabled = false;
                        modelMessage = "Parameter base data field " + calcParam.BaseFieldDisplayName +
                                       " is not enabled or eligible for SAMOS calculation." + Environment.NewLine;
                        AddWarning("CalculationParameters", modelMessage,"SAMOS");
                    }
                    else
                    {
                        modelMessage = "Parameter base data field " + calcParam.BaseFieldDisplayName +
                                       " is not enabled or eligible." + Environment.NewLine;
                        AddError("CalculationParameters", modelMessage.TrimEnd(), ref modelState);
                    }
                }
            }

            // check to see if base data field was selected
            baseFieldList = CalculationParameters.Where(p =>
                p.ParameterBaseDataFieldDefId == Guid.Empty).ToList();
            foreach (var calcParam in baseFieldList)
            {
                // Uses the first OwnedBy relationship, which must exist when any parameter lacks a
                // base field. An error is added only when that owner is not a
                // SamosDerivedInterfaceModel.
                var isOwnedBySamos = (Relationships.First(r =>
                        r.Type == RelationshipType.OwnedBy).RelatedConfigModel) is
                    SamosDerivedInterfaceModel;
                if (!IsSamos && !isOwnedBySamos)
                {
                    modelMessage = "Parameter base data field " + calcParam.ParameterName + " not selected." +
                                   Environment.NewLine;
                    AddError("CalculationParameters", modelMessage.TrimEnd(), ref modelState);
                }
            }

            // check for calc params having base data fields having 'Other' categories
            var otherCategoryParams = CalculationParameters.Where(
                d => d.ParameterBaseDataFieldDef?.Category.SelectedRefModel?.ID == ReferenceModel.Instance
                    .DataFieldCategories.First(c =>
                        c.Value.Name == "Other").Key).ToList();
            foreach (var calcParam in otherCategoryParams)
            {
                modelMessage = "Parameter base data field " + calcParam.ParameterName +
                               " is specified having an 'Other' data field category. Please set to a numeric or geographic coordinate category, or set to 'Other - Decimal.'" + Environment.NewLine;
                AddError("CalculationParameters", modelMessage.TrimEnd(), ref modelState);
            }

            // check for valid equations for messages defined as equations
            if (IsEquation)
            {
                // Equation messages are checked by DerivedMessageDefModelValidation, using the
                // message name, the parameter list and the expression.
                if (!ValidateEquation(Name, CalculationParameters.ToList(),
                    CalculationExpression))
                {
                    modelMessage = "Calculation expressions " + CalculationExpression +
                                   " is not a valid equation." + Environment.NewLine;
                    AddError("CalculationExpression", modelMessage.TrimEnd(), ref modelState);
                }
            }

            // check for valid calc result data fields
            var calcResDataFldList = CalcResultDataFieldDefs.ToList();
            // if 2 result Data Fields, do posiition and units check
            if (calcResDataFldList.Count == 2)
            {
                // check for DataFieldPosition uniqueness and lower than 2
                if (calcResDataFldList[0].DataFieldPosition ==
                    calcResDataFldList[1].DataFieldPosition)
                {
                    modelKey = "DataFieldPosition";
                    modelMessage = "Calculated Data Field Definitions must each have a unique Data Field Position.";
                    AddError("DataFieldPosition", modelMessage.TrimEnd(), ref modelState);
                }

                // For example, positions 1 and 2 pass, while 1 and 1 fail the uniqueness check and
                // 2 and 3 fail this check.
                if (calcResDataFldList.Any(r => r.DataFieldPosition > 2))
                {
                    modelKey = "DataFieldPosition";
                    modelMessage =
                        "Calculated Message Definitions with vector component outputs cannot have a Data Field with Data Field Position > 2.";
                    AddError("DataFieldPosition", modelMessage.TrimEnd(), ref modelState);
                }
                // check for one data field having Angle units type
                Guid angleDataFieldDefId = Guid.Empty;
                Guid magDataFieldDefId = Guid.Empty;
                // Units type ID 2 puts a field in the angle slot; any other type, or missing
                // units, puts it in the magnitude slot, and the last field in a slot wins. Two
                // angle fields leave the magnitude slot empty, and two non-angle fields leave the
                // angle slot empty; each of these adds an error below.
                foreach (var calcResDataFld in calcResDataFldList)
                {
                    // A missing category or missing units is reported as invalid units for the
                    // category.
                    var selectedDataFieldCat = (calcResDataFld.Category.SelectedRefModel as DataFieldCatModel);

                    var stdCategories = selectedDataFieldCat?.StandardUnits;

                    var units = calcResDataFld.Units.SelectedRefModel as UnitsModel;
                    // An empty standard-units list accepts any units that are selected.
                    if (stdCategories == null || units == null || (stdCategories.Any() && !stdCategories.Any(u => u.ID == units.ID)))
                    {
                        modelKey = "Data Field Category, Units";
                        modelMessage = "Selected Units are not valid for given Data Field Category.";
                        AddError(modelKey, modelMessage.TrimEnd(), ref modelState);
                    }
                    if (units?.UnitsType.ID == 2)
                        angleDataFieldDefId = calcResDataFld.ID;
                    else
                        magDataFieldDefId = calcResDataFld.ID;
                }

                if (angleDataFieldDefId == Guid.Empty)
                {
                    modelKey = "Vector Calculation Data Field";
                    modelMessage =
                        "Calculated Message Definitions with vector reults must have one data field defined having an Angle units type.";
                    AddError(modelKey, modelMessage.TrimEnd(), ref modelState);
                }

                if (magDataFieldDefId == Guid.Empty)
                {
                    modelKey = "Vector Calculation Data Field";
                    modelMessage =
                        "Calculated Message Definitions with vector reults must have only one data field defined as an Angle units type.";
                    AddError(modelKey, modelMessage.TrimEnd(), ref modelState);
                }
            }
            // check for only one result Data Field, DataFieldPosition must be 1
            else
            {
                // With zero or one result field, or three or more, any position above 1 is an
                // error.
                if (calcResDataFldList.Any(r => r.DataFieldPosition > 1))
                {
                    modelKey = "DataFieldPosition";
                    modelMessage =
                        "Calculated Message Definitions having a single data field result cannot have a Data Field Position value > 1.";
                    AddError("DataFieldPosition", modelMessage.TrimEnd(), ref modelState);
                }
            }
        }


        /// <summary>
        /// Creates a new validator for each call and returns its verdict.
        /// </summary>
        public bool ValidateEquation(string name, List<CalculationParameterModel> dataFields, string equation)
        {
            var derivedMessageDefModelValidation = new DerivedMessageDefModelValidation();
            return derivedMessageDefModelValidation.IsEquationValid(name, dataFields, equation);
        }

        /// <summary>
        /// Adds, after the base XML: the sentence label and expression, the function name if there
        /// is one, the result fields ordered by DisplayOrder, the parameters ordered by
        /// DataFieldPosition, and the arguments ordered by parameter position.
        /// </summary>
        public override XElement GetXml()
        {
            var propertyElement = base.GetXml();

            var derivedMessageDefPropertyElements = new List<XElement>
            {
                new XElement(_propSentenceLabelXmlElementName,
                    SentenceLabel.Name),
                new XElement(_propCalculationExpressionXmlElementName,
                    CalculationExpression)
            };

            if(CalculationFunction != null)
            {
                var calcFunction = new XElement(_propCalculationFunctionXmlElementName,
                                     CalculationFunction.Name);

                derivedMessageDefPropertyElements.Add(calcFunction);
            }

            // Filters Relationships directly with a type test, so Owner links to other model types
            // are left out rather than written as null. Each result field supplies its own XML.
            var calcDefElements = new XElement("calc_result_data_field_defs", from calcResDataFldDef in Relationships.Where(r => r.Type == RelationshipType.Owner && r.RelatedConfigModel is DerivedDataFieldDefModel).OrderBy(r => r.DisplayOrder)
                select calcResDataFldDef.RelatedConfigModel.GetXml());

            propertyElement.Add(derivedMessageDefPropertyElements);
            propertyElement.Add(calcDefElements);

            if (CalculationParameters != null)
            {
                // Booleans are written as 1 or 0. The base data field is written only as an ID
                // attribute.
                var calcParamElements = new XElement("calculation_parameters",
                    from calcParam in CalculationParameters.OrderBy(p => (p.DataFieldPosition))
                    select new XElement("calculation_parameter",
                        new XAttribute("calculation_parameter_id", calcParam.CalculationParameterID),
                        new XElement("parameter_name", calcParam.ParameterName),
                        new XElement("calculation_function_parameter.display_name", calcParam.ParameterDisplayName),
                        new XElement("parameter_data_field_position", calcParam.DataFieldPosition),
                        new XElement("is_series", calcParam.IsSeries?1:0),
                        new XElement("is_compute_on_update", calcParam.IsComputeOnUpdate?1:0),
                        new XElement("display_order", calcParam.DisplayOrder),
                        new XElement("function_parameter_id", calcParam.FunctionParameterId),
                        new XElement("data_field_definition",
                            new XAttribute("data_field_def_id", calcParam.ParameterBaseDataFieldDefId)),
                        new XElement("units_type_name", calcParam.UnitsTypeName),
                        new XElement("units_type_id", calcParam.UnitsTypeId)

                        ));

                    propertyElement.Add(calcParamElements);
                }

            if (CalcFunctionArguments!= null && CalcFunctionArguments.Any())
                {
                    // The argument query runs while the XElement is built, so any exception it
                    // throws is written to the console and then rethrown unchanged.
                    try
                {
                        var calcFunctionArgumentElements = new XElement("calculation_function_arguments",
                            from calcFunArg in CalcFunctionArguments.OrderBy(a=>a.FunctionParameterParameterPosition)
                            select new XElement("calculation_function_argument",
                                new XAttribute("calculation_function_argument_id", calcFunArg.CalcFunctionArgumentID),
                                      new XElement("calculation_function_parameter",
                                     new XAttribute("function_parameter_id", calcFunArg.FunctionParameterId), calcFunArg.FunctionParameterName),
                                new XElement("argument_value", calcFunArg.ArgumentValue),
                                new XElement("units", calcFunArg.FunctionParameterUnitsName)
                            )
                        );
                        propertyElement.Add(calcFunctionArgumentElements);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                        throw;
                    }

                }


            return propertyElement;
        }

        /// <summary>
        /// Reads back the label, expression and function by name and derives IsEquation; the
        /// parameters element is only tested here, not loaded.
        /// </summary>
        public override void LoadXml(XElement xml)
        {
            base.LoadXml(xml);

            // The label element must exist and its text must match a reference sentence label name
            // exactly, or First throws.
            SentenceLabel = ReferenceModel.Instance.SentenceLabels.First(r => r.Value.Name == xml.Element(_propSentenceLabelXmlElementName).Value).Value;

            CalculationExpression = xml.Element(_propCalculationExpressionXmlElementName).Value;

            if (xml.Element(_propCalculationFunctionXmlElementName) != null && xml.Element(_propCalculationFunctionXmlElementName).Value != "")
            {
                // The setter may set IsEquation from the function's ID, but the next line then
                // sets it to false.
                CalculationFunction = ReferenceModel.Instance.CalculationFunctions.First(r => r.Value.Name == xml.Element(_propCalculationFunctionXmlElementName).Value).Value;
                IsEquation = false;
            }
            else
            {
                IsEquation = true;
            }

            // if there are no calculation parameters, message is defined as an equation
            var calculationParametersElt = xml.Element(_propCalculationParameters);
            // A missing or empty parameters element forces IsEquation to true, even when a
            // function name was read above.
            if (calculationParametersElt == null ||  calculationParametersElt.Value == "")
                IsEquation = true;
        }

        /// <summary>
        /// Parameters, result fields and arguments are copied through their own GetCopy. The copies
        /// are added through the Add methods, so the copy's relationships point at the copied
        /// objects.
        /// </summary>
        public override ConfigModel GetCopy()
        {
            var copy = new DerivedMessageDefModel();
            setConfigModelCopyProperties(this, copy);
            setMessageDefCopyProperties(this, copy);

            copy.SentenceLabel = SentenceLabel;
            copy.CalculationExpression = CalculationExpression;
            copy.CalculationFunction = CalculationFunction;
            copy.CalculationFunctionCategoryName = CalculationFunctionCategoryName;
            copy.CalculationFunctionCategoryId = CalculationFunctionCategoryId;
            // Assigned after CalculationFunction because the setter can change IsEquation.
            copy.IsEquation = IsEquation;
            copy.IsSamos = IsSamos;

            foreach (var calculationParameterModel in CalculationParameters)
            {
                var calcParamCopy = calculationParameterModel.GetCopy();
                copy.AddCalculationParameter( calcParamCopy as CalculationParameterModel);
            }

            foreach (var calcResultDataFieldDef in CalcResultDataFieldDefs)
            {
                var derivedDataFieldDefCopy = calcResultDataFieldDef.GetCopy();
                copy.AddCalcResultDataFieldDef(derivedDataFieldDefCopy as DerivedDataFieldDefModel);
            }
      
            // Re-assigned after the setter, which may have cleared the ID when the function's
            // category was missing, so the copy matches the source.
            copy.CalculationFunctionId = CalculationFunctionId;
            copy.CalculationFunctionName = CalculationFunctionName;

            var calcFunArgList = new List<CalculationFunctionArgumentModel>();
            // Requires CalcFunctionArguments to be non-null; the constructor starts it as an empty
            // list.
            foreach (var calcFunArg in CalcFunctionArguments)
            {
                var calcFunArgCopy = calcFunArg.GetCopy() as CalculationFunctionArgumentModel;
                calcFunArgList.Add(calcFunArgCopy);
            }

            copy.CalcFunctionArguments =calcFunArgList;


            return copy;
        }
    }
}
