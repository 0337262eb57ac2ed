/*
 * Turns a list of DerivedEvaluator configurations into C# source text, compiles it in memory, and
 * creates instances of the resulting classes so they can be attached to live messages.
 * GenerateCode rebuilds the shared _code line list by calling the Generate* and Write* helpers in
 * a fixed order, emitting one class per evaluator; GetCodeAsString joins those lines and
 * GetAssembly compiles them. Initialize or IsAssemblyValid must run before RunAssembly, which
 * instantiates each exported IDerivedValues type and hands its AddBaseMessage and
 * AddDerivedMessage methods to the evaluator with the same name. Inside each generated class, one
 * OnChanged handler per base message parses the message, refreshes observation fields and series,
 * evaluates the calculations that depend on it, and sends a rebuilt raw message to the matching
 * derived message object. Dispose releases every instance created by the last RunAssembly call.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CSharp;
using NLog;
using NLog.Targets;
using CALLAREL.ACQ.Exceptions;
using CALLAREL.ACQModel.DataFields;
using CALLAREL.ACQModel.Messages;
using CALLAREL.ACQModel.Messages.Derived;
using CALLAREL.CFEModel.Models;


    namespace CALLAREL.ACQ.DerivedCalculations
{
    /// <summary>
    /// Compiles derived calculations, and their underlying permutations, based on the current configuration of messages, data fields, 
    /// calculations, and series (e.g., average or max of a non-vector-related data field, vector component over time, or statistical function of a vector component).
    /// Operates by dynamically generating C# code and compiling it in memory.
    /// </summary>
    internal class DerivedEquationAssembly : IDisposable
    {
        /// <summary>
        /// Logger for the generator itself; the generated classes declare their own static _Logger
        /// through GenerateMiscellaneousDeclarations.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Result of the most recent Initialize or IsAssemblyValid call. RunAssembly enumerates its
        /// exported types, so one of those two methods must succeed first; until then the field is
        /// null.
        /// </summary>
        private Assembly _assembly;

        /// <summary>
        /// Generated source, one list entry per output line. GenerateCode replaces the list on each
        /// build and every Generate* and WriteLine helper appends to it, so the helpers only
        /// produce valid source when called from GenerateCode in its order. PrintSourceCode and
        /// GetCodeAsString read whatever the last build left here.
        /// </summary>
        private List<string> _code;
        /// <summary>
        /// Instances created by RunAssembly and released by Dispose; it stays null until
        /// RunAssembly runs.
        /// </summary>
        private List<IDerivedValues> derivedValues;
        /// <summary>
        /// Evaluators of the current build. GenerateCode reads them instead of taking a parameter,
        /// the generated class names come from their Name, and RunAssembly matches compiled types
        /// back to them by that same name.
        /// </summary>
        private List<DerivedEvaluator> _evaluators;
        private readonly ReferenceModel _referenceModel;

        public DerivedEquationAssembly()
        {
            _referenceModel = ReferenceModel.Instance;
        }

        /// <summary>
        /// Generates source code based on a collection of evaluators, and then compiles it as a dynamic in-memory assembly
        /// </summary>
        public void Initialize(List<DerivedEvaluator> evaluators)
        {
            // Must be stored before GenerateCode runs, because the generator and RunAssembly read
            // _evaluators rather than a parameter.
            _evaluators = evaluators;
            GenerateCode();
            var sourceCodeAsString = GetCodeAsString();
            _assembly = GetAssembly(sourceCodeAsString);

            // GetAssembly throws DerivedCalculationCompilerException on compile errors, so those
            // propagate to the caller before this line; this check only covers a null compiled
            // assembly.
            if (_assembly == null) throw new Exception("CalculationManager: Error creating the assembly for the derived calculations");
        }

        /// <summary>
        /// Generates source code based on a collection of evaluators that tests for validity of the calculation configurations 
        /// made in the configurator
        /// </summary>
        public bool IsAssemblyValid(List<DerivedEvaluator> evaluators)
        {
            // Runs the same build steps as Initialize, but every exception — compile errors,
            // missing vector fields, unsupported temperature units, null references in the
            // configuration — is logged and reported as false. It also replaces _evaluators, _code
            // and _assembly, so a following RunAssembly or PrintSourceCode works on this build.
            try
            {
                _evaluators = evaluators;
                GenerateCode();
                var sourceCodeAsString = GetCodeAsString();
                _assembly = GetAssembly(sourceCodeAsString);

                if (_assembly == null)
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "DerivedEquationAssembly.IsAssemblyValid error: ");
                return false;
            }


        }

        /// <summary>
        /// Constructs the C# code, including any classes, function members, and function declarations required to perform a set of derived calculations
        /// </summary>
        private void GenerateCode()
        {
            // A fresh list keeps repeated builds from accumulating lines from an earlier
            // configuration.
            _code = new List<string>();

            GenerateHeader();
            // This brace at indent 0 opens the namespace declared as the last header line; the
            // matching CloseSection(0) at the end closes it.
            OpenSection(0);

            foreach (var evaluator in _evaluators)
            {
                // Each evaluator becomes one public class named exactly evaluator.Name, deriving
                // from Statistical and implementing IDerivedValues. RunAssembly finds the class
                // through that interface and pairs it with its evaluator by this name, so the name
                // must be a valid identifier and unique among the evaluators.
                WriteLine("public class " + evaluator.Name + " : Statistical, CALLAREL.ACQ.DerivedCalculations.IDerivedValues", 1);
                OpenSection(1);

                // Members follow in this sequence: the lock, vectors, series, observation fields,
                // GUID fields, message and parser fields, the logger, then math helpers and _calc_
                // methods, AddBaseMessage, AddDerivedMessage, the OnChanged handlers and Dispose.
                // The handlers refer to the fields by recomputing the same
                // prefix-plus-GUID-without-hyphens names, so renaming a prefix here requires the
                // same change everywhere that name is built.
                GenerateLockDeclaration();
                GenerateVectorDeclarations(evaluator);
                GenerateDataSeriesDeclarations(evaluator);
                GenerateVectorSeriesDeclarations(evaluator);
                GenerateBaseFieldDeclarations(evaluator);
                GenerateBaseFieldGuidDeclarations(evaluator);
                GenerateDerivedFieldDeclarations(evaluator);
                GenerateBaseMessageDeclarations(evaluator);
                GenerateBaseMessageGuidDeclarations(evaluator);
                GenerateDerivedMessageDeclarations(evaluator);
                GenerateMiscellaneousDeclarations();
                GenerateDerivedFunctions(evaluator);
                GenerateAddBaseMessageFunction(evaluator);
                GenerateAddDerivedMessageFunction(evaluator);
                GenerateOnChangedFunctions(evaluator);
                GenerateDisposeFunctions(evaluator);

                CloseSection(1);
                WriteLine();
            }

            CloseSection(0);
        }

        /// <summary>
        /// Declares a static NLog logger in each generated class; the generated handlers log parse,
        /// checksum and calculation errors through _Logger.
        /// </summary>
        public void GenerateMiscellaneousDeclarations()
        {
            _code.Add("         private static readonly Logger _Logger = LogManager.GetCurrentClassLogger();");
        }

        public void PrintSourceCode(string filename)
        {
            // Creates the target directory when it is missing, then writes the lines of the last
            // build as they are. Before any build _code is null, and File.WriteAllLines then
            // throws.
            bool exists = System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(filename));
            if (!exists) System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filename));

            File.WriteAllLines(filename, _code);
        }

        /// <summary>
        /// Creates an object for the use for synchronization
        /// </summary>
        private void GenerateLockDeclaration()
        {
            // Per-instance lock taken twice by each generated OnChanged handler: once around
            // checksum and field extraction, and once around the calculation blocks. Two handlers
            // of the same instance therefore cannot run either block at the same time.
            _code.Add("         private  object _lock = new object();");
        }

        private void GenerateVectorDeclarations(DerivedEvaluator evaluator)
        {
            foreach (var calculationModel in evaluator.DerivedMessageDefModels)
            {
                // Only calculations with a CalculationFunction whose category ID is 2 get a
                // persistent Vector field plus GUID fields for their two result components; all
                // others are skipped here.
                if (calculationModel.CalculationFunction != null && calculationModel.CalculationFunction.CalculationFunctionCategory.ID == 2)
                {
                    // this is a vector

                    var paramString = string.Empty;

                    var dataFieldDefs = calculationModel.CalcResultDataFieldDefs.ToList();
                    Guid magnitudeDataFieldId = Guid.Empty;
                    Guid directionDataFieldId = Guid.Empty;

                    // Each result field is classified by its units type: ID 2 marks direction,
                    // anything else magnitude. With more than one field of a kind, the last one
                    // seen wins.
                    foreach (var dataFieldDef in dataFieldDefs)
                    {
                        var units = dataFieldDef.Units.SelectedRefModel as UnitsModel;
                        if (units.UnitsType.ID == 2) // direction
                        {
                            directionDataFieldId = dataFieldDef.ID;
                        }
                        else // magnitude
                        {
                            magnitudeDataFieldId = dataFieldDef.ID;
                        }
                    }

                    // Both roles have to be found; for example, two result fields that both carry
                    // magnitude units leave directionDataFieldId empty, and generation stops with
                    // this exception.
                    if (magnitudeDataFieldId == Guid.Empty || directionDataFieldId == Guid.Empty)
                    {
                        throw new Exception("Derived Equation Assembly: Error generating vecotor declarations for the derived calculations");
                    }

                    // Field names use the GUID with hyphens removed, e.g.
                    // 1b4e28ba-2fa1-11d2-883f-0016d3cca427 becomes
                    // _guid_1b4e28ba2fa111d2883f0016d3cca427. The generated OnChanged code passes
                    // these fields to GetValueFor to read each result component back out of the
                    // vector.
                    var magnitudeGuid = "_guid_" + magnitudeDataFieldId.ToString().Replace("-", string.Empty);
                    var directionGuid = "_guid_" + directionDataFieldId.ToString().Replace("-", string.Empty);
                    _code.Add("         private  Guid " + magnitudeGuid + " = new Guid(\"" + magnitudeDataFieldId + "\");");
                    _code.Add("         private  Guid " + directionGuid + " = new Guid(\"" + directionDataFieldId + "\");");

                    paramString += "new Guid(\"" + magnitudeDataFieldId + "\"), ";
                    paramString += "new Guid(\"" + directionDataFieldId + "\")  ";

                    // The persistent vector is named after the calculation ID; OnChanged copies
                    // each newly computed magnitude, direction and timestamp into it, and related
                    // calculations can push it into their vector series.
                    var vecName = "_vector_" + calculationModel.ID.ToString().Replace("-", string.Empty);
                    _code.Add("         private Vector " + vecName + " = new Vector(" + paramString + ");");
                    WriteLine();
                }
            }
        }

        /// <summary>
        /// Generates a callback function to be executed whenever a base message is received
        /// </summary>
        private void GenerateOnChangedFunctions(DerivedEvaluator evaluator)
        {
            // One handler per entry of DerivedMessageDefModelGroups: the key is a base message
            // definition and the value lists the calculations fed by it. The handler is named
            // OnChanged_message_<id>, and the generated AddBaseMessage subscribes it to that
            // message's MessageUpdated event.
            foreach (var sourceCode in evaluator.DerivedMessageDefModelGroups)
            {
                var baseMessageDef = sourceCode.Key;
                var calcParms = sourceCode.Value;

                string messageName = "_message_" + baseMessageDef.ID.ToString().Replace("-", string.Empty);

                WriteLine("public void OnChanged" + messageName + "(object sender, StringObservation currentValue)", 3);
                OpenSection(3);

                // Locals shared by all calculation blocks in the handler; vector and derivedValue
                // receive each calculation's result before it is copied into the result fields,
                // and rawMessage is rebuilt per calculation.
                WriteLine("Guid duration = Guid.NewGuid();", 4);
                WriteLine("Vector vector;", 4);
                WriteLine("IDataField dataField;", 4);
                WriteLine("double derivedValue;", 4);
                WriteLine("string rawMessage = string.Empty;", 4);
                WriteLine("DateTime timeStamp;", 4);
                WriteLine();
                WriteLine("MessageObservation message; ", 4);
                // Parsing happens before any lock is taken; if constructing the observation or
                // parsing throws, the handler logs the timestamp (or NULL VALUE for a null
                // currentValue) and returns, so no field, series or calculation is touched for
                // that message.
                WriteLine("Observation[] obs = new Observation[0];", 4);
                WriteLine();
                WriteLine("try {", 4);
                WriteLine();
                WriteLine("message = new MessageObservation(currentValue);", 5);
                // The parser field is only assigned by the generated AddBaseMessage; before that
                // it is null, the call throws, and the catch below logs and returns.
                var parserObj = "_parser_" + baseMessageDef.ID.ToString().Replace("-", string.Empty);
                WriteLine("obs = " + parserObj + ".Parse(message);", 5);
                WriteLine();
                WriteLine("} catch (Exception exDerived) {", 4);
                WriteLine();
                WriteLine("_Logger.Error(\"ACQ-DERIVED PARSE ERROR OF " + baseMessageDef.DisplayName + @": {0}"", currentValue == null ? ""NULL VALUE"" : currentValue.Timestamp.ToString(CultureInfo.InvariantCulture));", 5);
                WriteLine("return;", 5);
                WriteLine("} ", 4);
                WriteLine();

                WriteLine("lock (_lock)", 4);
                OpenSection(4);


                // Only NmeaMessageDefModel definitions get a checksum test. When the check reports
                // an error the handler returns inside the first lock, skipping extraction and all
                // calculations; when the check itself throws, the error is logged and processing
                // continues.
                if (baseMessageDef is NmeaMessageDefModel)
                {
                    //checksum check
                    WriteLine("try {", 5);
                    WriteLine();
                    WriteLine("var checkSumError = DerivedUtilities.CheckSumError(currentValue.Value);", 6);
                    WriteLine("if (checkSumError) { ", 6);
                    WriteLine();
                    WriteLine("return;", 7);
                    WriteLine("}", 6);
                    WriteLine("} catch (Exception checksumEx) {", 5);
                    WriteLine();
                    WriteLine("_Logger.Error(\"ACQ-DERIVED CHECKSUM ERROR WITH " + baseMessageDef.DisplayName + @". ABORTING DERIVED CALCULATIONS: {0}"", currentValue == null ? ""NULL VALUE"" : currentValue.Timestamp.ToString(CultureInfo.InvariantCulture));", 7);
                    WriteLine("}", 5);
                }
                else
                {
                    WriteLine("// Not NMEA message. No checksum test. ", 5);
                }

                WriteLine("// Extract new data field values from message", 5);

                // For each field of this message that any calculation in the group uses as a
                // parameter, the generated code looks up the parsed observation whose Source.Id
                // equals the field's _guid_ value. A field absent from the parse result keeps its
                // previous value, and each field has its own try block so one failed cast does not
                // stop the others.
                foreach (var dataFieldDefModel in baseMessageDef.DataFieldDefinitions)
                {
                    if (IsUsedWithinCalculation(dataFieldDefModel, calcParms))
                    {
                        WriteLine("try {", 5);
                        var guid = "_guid_" + dataFieldDefModel.ID.ToString().Replace("-", string.Empty);
                        var value = "_dataField_" + dataFieldDefModel.ID.ToString().Replace("-", string.Empty);

                        WriteLine("var dfObs = obs.FirstOrDefault(curObs => curObs.Source.Id == " + guid + ");", 6);
                        WriteLine();

                        // The cast must match the field type declared by
                        // GenerateBaseFieldDeclarations, which tests latitude, longitude and
                        // datetime formats in the same way: coordinates become
                        // CoordinateObservation, datetimes StringObservation, everything else
                        // DoubleObservation.
                        if (dataFieldDefModel.LatitudeFormat != null || dataFieldDefModel.LongitudeFormat != null)
                        {
                            WriteLine("if (dfObs != null)", 6);
                            WriteLine(value + " = (CoordinateObservation)dfObs;", 7);
                            WriteLine();
                        }
                        else if (dataFieldDefModel.DatetimeFormat != null)
                        {
                            WriteLine("if (dfObs != null)", 6);
                            WriteLine(value + " = (StringObservation)dfObs;", 7);
                            WriteLine();
                        }
                        else
                        {
                            WriteLine("if (dfObs != null)", 6);
                            WriteLine(value + " = (DoubleObservation)dfObs;", 7);
                            WriteLine();
                        }

                        WriteLine();
                        WriteLine("} catch (Exception exDerived) {", 5);
                        WriteLine();
                        WriteLine("_Logger.Error(\"ACQ-DERIVED ERROR: {0} >>>> {1}\", currentValue == null ? \"NULL VALUE\" : currentValue.Timestamp.ToString(CultureInfo.InvariantCulture), exDerived.Message, exDerived.StackTrace);", 6);
                        WriteLine("} ", 5);
                        WriteLine();
                    }
                }

                WriteLine("// Assign other data field values to locals.", 5);
                WriteLine();

                // Ends the first locked block; the series and vector updates written next run
                // outside the lock.
                CloseSection(4);

                WriteLine();

                // Base fields used as series parameters by this group are pushed into their series
                // right after extraction, stamped with the incoming message's timestamp, so
                // series-based calculations below already see the new sample.
                foreach (var dataFieldDefModel in baseMessageDef.DataFieldDefinitions)
                {
                    if (IsUsedAsSeries(dataFieldDefModel, calcParms))
                    {
                        var value = "_dataField_" + dataFieldDefModel.ID.ToString().Replace("-", string.Empty);
                        WriteUpdateSeries(evaluator, value, dataFieldDefModel.ID, 4);
                    }
                }

                foreach (var calculationModel in sourceCode.Value)
                {
                    // For function IDs 7 and 6 the first two parameters are read as magnitude and
                    // direction, combined into a temporary Vector timestamped from the magnitude
                    // field, and pushed into the first vector series of the matching vector model.
                    // This only happens when both parameter fields belong to this base message;
                    // otherwise just a blank line is written.
                    if (calculationModel.CalculationFunctionId == 7 || calculationModel.CalculationFunctionId == 6)
                    {
                        var parms = calculationModel.CalculationParameters.ToList();
                        var magnitudeValue = "_dataField_" + parms[0].ParameterBaseDataFieldDef.ID.ToString().Replace("-", string.Empty);
                        var directionValue = "_dataField_" + parms[1].ParameterBaseDataFieldDef.ID.ToString().Replace("-", string.Empty);
                        if (parms[0].ParameterBaseDataFieldDef.MessageDefId == parms[1].ParameterBaseDataFieldDef.MessageDefId && parms[0].ParameterBaseDataFieldDef.MessageDefId == baseMessageDef.ID)
                        {
                            WriteLine("vector = new Vector(new Guid(\"" + parms[0].ParameterBaseDataFieldDef.ID + "\"), new Guid(\"" + parms[1].ParameterBaseDataFieldDef.ID + "\"));", 4);
                            WriteLine("vector.Magnitude = " + magnitudeValue + ".Value;", 4);
                            WriteLine("vector.Direction = " + directionValue + ".Value;", 4);
                            WriteLine("vector.TimeStamp = " + magnitudeValue + ".Timestamp;", 4);
                            WriteLine();

                            foreach (var vectorModel in evaluator.VectorCalculationModels)
                            {
                                if (vectorModel.DerivedMessageDefModel.ID == calculationModel.ID)
                                {
                                    // First() throws during generation if a matching vector model
                                    // has no vector series.
                                    var series = vectorModel.VectorSeriesModels.First().Name;
                                    // ID 6 (rotated vector series) feeds the series as a time
                                    // series, ID 7 as a sample series.
                                    if (calculationModel.CalculationFunctionId == 6)
                                    {// rotated vector series
                                        var update = series + ".UpdateVectorTimeSeries(currentValue.Timestamp.ToString(CultureInfo.InvariantCulture), vector);";
                                        WriteLine(update, 4);
                                    }
                                    else if (calculationModel.CalculationFunctionId == 7)
                                    {// vector series
                                        var update = series + ".UpdateVectorSampleSeries(currentValue.Timestamp.ToString(CultureInfo.InvariantCulture), vector);";
                                        WriteLine(update, 4);
                                    }
                                }
                            }
                        }

                        WriteLine();
                    }
                }

                WriteLine();

                // Second locked block covering all calculation blocks for this message, so result
                // fields and vectors are updated together relative to other handlers of the same
                // instance.
                WriteLine("lock (_lock)", 4);
                OpenSection(4);

                foreach (var calculationModel in sourceCode.Value)
                {
                    // A calculation is emitted in this handler only when HaveDependencies finds a
                    // compute-on-update parameter from this message, directly or through a chain
                    // of other derived results; otherwise this message never triggers it.
                    var haveDependenciesOnThisMessageType = HaveDependencies(evaluator, calculationModel, baseMessageDef);

                    if (haveDependenciesOnThisMessageType)
                    {
                        string calculationString;

                        // More than one result field makes the result a vector. The first result
                        // field's name seeds the timestamp argument list; a calculation with no
                        // result fields makes FirstOrDefault return null and generation throws at
                        // .ID.
                        var isVector = calculationModel.CalcResultDataFieldDefs.Count() > 1;

                        var dataField = "_dataField_" + calculationModel.CalcResultDataFieldDefs.FirstOrDefault().ID.ToString().Replace("-", string.Empty);
                        // timeStampParms starts with the result field's own timestamp and then
                        // gets one timestamp per parameter, in parameter order, for the generated
                        // GetTimeStamp call.
                        var timeStampParms = dataField + ".Timestamp, ";

                        var statisticalCalculation = evaluator.StatisticalCalculationModels.FirstOrDefault(x => x.DerivedMessageDefModel.Equals(calculationModel));
                        var vectorCalculation = evaluator.VectorCalculationModels.FirstOrDefault(x => x.DerivedMessageDefModel.Equals(calculationModel));

                        var counter = 0;
                        var vectorName = string.Empty;


                        // Statistical calculations call statisticalCalculation.Function with named
                        // arguments. Parameters used as series anywhere in the evaluator pass the
                        // series field name; others pass the observation field itself rather than
                        // its .Value. For example, parameters speed (series S1) and heading give
                        // "derivedValue = Fn(speed: S1, heading: _dataField_<id>".
                        if (statisticalCalculation != null)
                        {
                            // this is a statisitcal calculation
                            if (isVector)
                            {
                                vectorName = "_vector_" + calculationModel.ID.ToString().Replace("-", string.Empty);
                                calculationString = "vector = " + statisticalCalculation.Function + "(";
                            }
                            else
                            {
                                calculationString = "derivedValue = " + statisticalCalculation.Function + "(";
                            }
                            foreach (var parameter in calculationModel.CalculationParameters)
                            {
                                var fieldName = "_dataField_" + parameter.ParameterBaseDataFieldDef.ID.ToString().Replace("-", string.Empty);

                                if (IsUsedAsSeries(evaluator, parameter.ParameterBaseDataFieldDef.ID))
                                {
                                    var series = statisticalCalculation.SeriesModels.FirstOrDefault(x => x.DataField.ID.Equals(parameter.ParameterBaseDataFieldDef.ID));
                                    if (series != null)
                                    {
                                        calculationString += (parameter.ParameterName + ": " + series.Name);
                                    }
                                }
                                else
                                {
                                    calculationString += (parameter.ParameterName + ": " + fieldName);
                                }

                                timeStampParms += fieldName + ".Timestamp";

                                // The comma goes between arguments only: with three parameters
                                // counter becomes 1, 2 and 3, so separators follow the first two
                                // and nothing follows the last.
                                if (++counter < calculationModel.CalculationParameters.Count())
                                {
                                    calculationString += ", ";
                                    timeStampParms += ", ";
                                }
                            }
                        }
                        else
                        {
                            // Other calculations call the _calc_ method emitted by
                            // GenerateDerivedFunctions, passing .Value of each parameter field as
                            // a named argument whose name must match the declared double
                            // parameter.
                            if (isVector)
                            {
                                vectorName = "_vector_" + calculationModel.ID.ToString().Replace("-", string.Empty);
                                calculationString = "vector = _calc_" + calculationModel.ID.ToString().Replace("-", string.Empty) + "(";
                            }
                            else
                            {
                                calculationString = "derivedValue = _calc_" + calculationModel.ID.ToString().Replace("-", string.Empty) + "(";
                            }

                            foreach (var parameter in calculationModel.CalculationParameters)
                            {
                                var fieldName = "_dataField_" + parameter.ParameterBaseDataFieldDef.ID.ToString().Replace("-", string.Empty);

                                // Latitude and Longitude category fields go one .Value deeper and
                                // are cast to double, because the generated _calc_ methods only
                                // declare double parameters.
                                if (parameter.ParameterBaseDataFieldDef?.Category?.EffectiveValue == "Longitude" || parameter.ParameterBaseDataFieldDef?.Category?.EffectiveValue == "Latitude")
                                {
                                    calculationString += (parameter.ParameterName + ": (double)" + fieldName + ".Value.Value");
                                }
                                else
                                {
                                    calculationString += (parameter.ParameterName + ": " + fieldName + ".Value");
                                }

                                timeStampParms += fieldName + ".Timestamp";

                                if (++counter < calculationModel.CalculationParameters.Count())
                                {
                                    calculationString += ", ";
                                    timeStampParms += ", ";
                                }
                            }
                        }

                        // A vector calculation model replaces whatever call was built above with
                        // its Function applied to its first vector series; the timestamp argument
                        // list built above is kept.
                        if (vectorCalculation != null)
                        {
                            calculationString = "vector = " + vectorCalculation.Function + "(";

                            var vectorParam = calculationModel.CalculationParameters.FirstOrDefault();

                            var vectorSeriesName = vectorCalculation.VectorSeriesModels.First().Name;

                            calculationString += vectorSeriesName;
                        }
                        // Closes the call opened by any of the branches above, e.g. "derivedValue
                        // = _calc_<id>(a: _dataField_x.Value" becomes "...Value);".
                        calculationString += ");";

                        WriteLine("try {", 5);

                        string comment;

                        // The generated block starts with a comment showing the result fields and
                        // the expression; line breaks are stripped so the comment cannot spill
                        // into code, and the same text reappears in the catch log message.
                        if (isVector)
                        {
                            comment = calculationModel.CalcResultDataFieldDefs.Aggregate("/* (", (current, calc) => current + (calc.DisplayName + " "));
                            comment += ") = " + calculationModel.CalculationExpression.Replace("\n", "").Replace("\r", "") + " */";
                            WriteLine(comment, 6);
                        }
                        else
                        {
                            comment = "/* " + calculationModel.CalcResultDataFieldDefs.FirstOrDefault().DisplayName + " = " + calculationModel.CalculationExpression.Replace("\n", "").Replace("\r", "") + " */";
                            WriteLine(comment, 6);
                        }

                        // The timestamp is computed before the calculation runs, so it is
                        // available to the result observations and the vector copy below.
                        WriteLine("timeStamp = GetTimeStamp(" + timeStampParms + ");", 6);

                        WriteLine(calculationString, 6);


                        // Vector results are copied component by component into the persistent
                        // _vector_ field, together with the timestamp, so GetValueFor below and
                        // related vector series read the latest values.
                        if (isVector)
                        {
                            WriteLine(vectorName + ".Magnitude = vector.Magnitude;", 6);
                            WriteLine(vectorName + ".Direction = vector.Direction;", 6);
                        }

                        if (isVector)
                        {
                            WriteLine(vectorName + ".TimeStamp = timeStamp;", 6);
                        }

                        WriteLine();

                        // Every result field gets a new DoubleObservation stamped with the
                        // computed time. Vector components come from GetValueFor with the _guid_
                        // field declared by GenerateVectorDeclarations, so a vector result only
                        // compiles if the calculation also passed the category test there.
                        foreach (var calcResult in calculationModel.CalcResultDataFieldDefs)
                        {
                            dataField = "_dataField_" + calcResult.ID.ToString().Replace("-", string.Empty);
                            var dfGuid = "_dataField_" + calcResult.ID.ToString().Replace("-", string.Empty);

                            if (isVector)
                            {
                                vectorName = "_vector_" + calculationModel.ID.ToString().Replace("-", string.Empty);
                                var c = "_guid_" + calcResult.ID.ToString().Replace("-", string.Empty);
                                WriteLine(dataField + " = new DoubleObservation(SourceIdFactory.Unknown(), timeStamp, " + vectorName + ".GetValueFor(" + c + "));", 6);
                            }
                            else
                            {
                                WriteLine(dataField + " = new DoubleObservation(SourceIdFactory.Unknown(), timeStamp, derivedValue);", 6);
                            }
                        }

                        WriteLine();


                        // Result fields used as series parameters within this group are pushed
                        // into their series immediately, so calculations emitted later in the same
                        // handler see the new value; this makes the order of sourceCode.Value
                        // significant.
                        foreach (var calcResult in calculationModel.CalcResultDataFieldDefs)
                        {
                            if (IsUsedAsSeries(calcResult, calcParms))
                            {
                                var value = "_dataField_" + calcResult.ID.ToString().Replace("-", string.Empty);
                                WriteUpdateSeries(evaluator, value, calcResult.ID, 6);
                            }
                        }

                        WriteLine();


                        var firstCalcField = calculationModel.CalcResultDataFieldDefs.FirstOrDefault();
                        // Reads the first relationship of the first result field, which must exist
                        // or generation throws here. When it points to another derived calculation
                        // and the field feeds a vector-series calculation in this group, that
                        // calculation's _vector_ is pushed into the vector series.
                        var relatedDerivedCalc = firstCalcField.Relationships.FirstOrDefault().RelatedConfigModel as DerivedMessageDefModel;
                        if (relatedDerivedCalc != null && IsUsedAsVectorSeries(firstCalcField, calcParms))
                        {
                            var relatedMessageName = "_vector_" + relatedDerivedCalc.ID.ToString().Replace("-", string.Empty);
                            WriteUpdateVectorSeries(evaluator, relatedMessageName, firstCalcField.ID, 6);
                        }

                        // Writes the rawMessage assignment for this calculation, which is then
                        // passed by reference to the derived message object's ProcessMessage with
                        // the computed timestamp.
                        GenerateRawDerivedMessage(calculationModel, messageName);

                        var derivedObj = "_derived_" + calculationModel.ID.ToString().Replace("-", string.Empty);

                        WriteLine(derivedObj + ".ProcessMessage(ref rawMessage, timeStamp, false);", 6);

                        WriteLine();
                        WriteLine("} catch (Exception exDerived) {", 5);
                        WriteLine();

                        // A failing calculation is logged with its descriptive comment and stack
                        // trace; the handler then continues with the next calculation block.
                        WriteLine("_Logger.Error(\"ACQ-DERIVED ERROR: " + comment + @" {0} ---- {1}"", currentValue.Timestamp.ToString(CultureInfo.InvariantCulture), exDerived.StackTrace);", 6);
                        WriteLine("} ", 5);
                        WriteLine();
                    }



                }

                CloseSection(4);
                CloseSection(3);
                WriteLine();
            }
        }

        /// <summary>
        /// Returns true when any parameter reads this base message and is flagged
        /// IsComputeOnUpdate, or when a parameter is the result of another derived calculation in
        /// the evaluator that itself depends on the message. For example, if C uses a result of B
        /// and B uses a compute-on-update field of M, the call for C and M recurses into B and
        /// returns true; parameters without the flag never trigger it directly.
        /// </summary>
        private bool HaveDependencies(DerivedEvaluator evaluator, DerivedMessageDefModel derivedMessageDefModel, MessageDefinitionModel baseMessage)
        {
            var dependenciesOnThisMessageType = derivedMessageDefModel.CalculationParameters.Any(x => x.ParameterBaseDataFieldDef.MessageDefId.Equals(baseMessage.ID) && x.IsComputeOnUpdate);

            if (dependenciesOnThisMessageType)
            {
                return true;
            }

            foreach (var parameter in derivedMessageDefModel.CalculationParameters)
            {
                var calc = evaluator.DerivedMessageDefModels.FirstOrDefault(x => x.CalcResultDataFieldDefs.Contains(parameter.ParameterBaseDataFieldDef));

                if (calc != null)
                {
                    if (HaveDependencies(evaluator, calc, baseMessage))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a generated statement that concatenates the sentence label, the result fields
        /// ordered by DataFieldPosition, then the parameter fields ordered the same way, separated
        /// by commas and ended with the termination character.
        /// </summary>
        private void GenerateRawDerivedMessage(DerivedMessageDefModel messageDef, string basemessage)
        {
            var customMessageLabel = messageDef.SentenceLabel;
            var calcFields = messageDef.CalcResultDataFieldDefs.OrderBy(f => f.DataFieldPosition).ToList();
            var calcParams = messageDef.CalculationParameters.OrderBy(s => s.DataFieldPosition).ToList();

            // One slot per result field and per parameter plus slot 0 for the label; i is
            // incremented before each write, so results fill slots 1..n and parameters follow
            // directly.
            var appendParamsLine = new string[calcFields.Count + calcParams.Count + 1];
            appendParamsLine[0] = "rawMessage = \"" + customMessageLabel.Name + "\"";

            int i = 0;
            foreach (var calcField in calcFields)
            {
                i++;

                var value = " _dataField_" + calcField.ID.ToString().Replace("-", string.Empty) + ".Value";
                // Coordinate fields whose latitude or longitude format ID is greater than 1 get an
                // extra .Value; format ID 1 and non-coordinate fields use a single .Value.
                if (calcField.LatitudeFormat != null)
                {
                    if (calcField.LatitudeFormat.ID > 1) value += ".Value";
                }
                else if (calcField.LongitudeFormat != null)
                {
                    if (calcField.LongitudeFormat.ID > 1) value += ".Value";
                }

                // Fields with NumericPrecision are rounded in the generated code; e.g. precision 2
                // gives "Math.Round( _dataField_<id>.Value,2)".
                if (!calcField.NumericPrecision.HasValue) appendParamsLine[i] = value;
                else appendParamsLine[i] = "Math.Round(" + value + "," + calcField.NumericPrecision + ")";
            }

            foreach (var parameter in calcParams)
            {
                i++;

                var value = " _dataField_" + parameter.ParameterBaseDataFieldDef.ID.ToString().Replace("-", string.Empty) + ".Value";
                if (parameter.ParameterBaseDataFieldDef.LatitudeFormat != null)
                {
                    if (parameter.ParameterBaseDataFieldDef.LatitudeFormat.ID > 1) value += ".Value";
                }
                else if (parameter.ParameterBaseDataFieldDef.LongitudeFormat != null)
                {
                    if (parameter.ParameterBaseDataFieldDef.LongitudeFormat.ID > 1) value += ".Value";
                }
                if (!parameter.ParameterBaseDataFieldDef.NumericPrecision.HasValue) appendParamsLine[i] = value;
                else appendParamsLine[i] = "Math.Round(" + value + "," + parameter.ParameterBaseDataFieldDef.NumericPrecision + ")";
            }

            // With label L, one result r and one parameter p, the result is "rawMessage = \"L\" +
            // \",\" +  _dataField_r.Value + \",\" +  _dataField_p.Value", to which the terminator
            // is appended below.
            var paramString = string.Join(" + \",\" + ", appendParamsLine);

            var c = (char)messageDef.TerminationCharacter.CharAsciiCode;

            // The terminator is emitted as a char cast of its numeric ASCII code, e.g. " +
            // (char)N;", which also ends the statement.
            paramString += " + (char)";
            paramString += messageDef.TerminationCharacter.CharAsciiCode.ToString();
            paramString += ";";

            WriteLine(paramString, 6);
        }

        /// <summary>
        /// Generates usings and any other preliminary values required in the declaring a namespace
        /// </summary>
        private void GenerateHeader()
        {
            // Namespaces needed by the generated code; every namespace listed must be resolvable
            // through the references GetAssembly adds. The namespace line has no brace, because
            // GenerateCode opens it with OpenSection(0).
            _code.Add("using System;");
            _code.Add("using System.Diagnostics;");
            _code.Add("using System.Threading.Tasks;");
            _code.Add("using CALLAREL.ACQ.Exceptions;");
            _code.Add("using CALLAREL.ACQ.MathFunctions;");
            _code.Add("using System.ComponentModel;");
            _code.Add("using CALLAREL.CFEModel.Models;");
            _code.Add("using CALLAREL.ACQModel.Messages;");
            _code.Add("using CALLAREL.ACQModel.Messages.Derived;");
            _code.Add("using CALLAREL.ACQModel.DataFields;");
            _code.Add("using CALLAREL.Parsing;");
            _code.Add("using CALLAREL.Parsing.Observations;");
            _code.Add("using System.Collections.Generic;");
            _code.Add("using NLog;");
            _code.Add("using System.Linq;");
            _code.Add("using System.Globalization;");
            _code.Add(@"");
            _code.Add(@"namespace DrameLio");
        }

        /// <summary>
        /// Declares a BaseMessage field and an IMessageParser field for each base message; both
        /// stay null until the generated AddBaseMessage assigns them.
        /// </summary>
        private void GenerateBaseMessageDeclarations(DerivedEvaluator evaluator)
        {
            foreach (var messageModel in evaluator.BaseFieldMessages)
            {
                var messageName = "_message_" + messageModel.ID.ToString().Replace("-", string.Empty);
                _code.Add("         private BaseMessage " + messageName + ";");

                var parserObj = "_parser_" + messageModel.ID.ToString().Replace("-", string.Empty);
                _code.Add("         protected IMessageParser  " + parserObj + ";");
            }
            _code.Add("");
        }

        /// <summary>
        /// GUID fields for base messages, named with the same prefix-plus-hyphen-free-ID scheme as
        /// the field GUIDs.
        /// </summary>
        private void GenerateBaseMessageGuidDeclarations(DerivedEvaluator evaluator)
        {
            foreach (var messageModel in evaluator.BaseFieldMessages)
            {
                var name = "_guid_" + messageModel.ID.ToString().Replace("-", string.Empty);
                _code.Add("         private Guid " + name + " = new Guid(\"" + messageModel.ID + "\");");
            }
            _code.Add("");
        }

        /// <summary>
        /// Field types depend on format, tested latitude, longitude, datetime, then default:
        /// coordinates start with a NaN Coordinate, datetimes with an empty string, everything else
        /// with NaN, all at DateTime.MinValue. A calculation running before a field's first update
        /// therefore sees NaN and a MinValue timestamp.
        /// </summary>
        private void GenerateBaseFieldDeclarations(DerivedEvaluator evaluator)
        {
            foreach (var dataFieldDefinitionModel in evaluator.BaseFieldModels)
            {
                var dataField = "_dataField_" + dataFieldDefinitionModel.ID.ToString().Replace("-", string.Empty);
                var value = "_dataField_" + dataFieldDefinitionModel.ID.ToString().Replace("-", string.Empty);

                if (dataFieldDefinitionModel.LatitudeFormat != null)
                {
                    _code.Add("         private CoordinateObservation " + value + " = new CoordinateObservation(SourceIdFactory.Unknown(), DateTime.MinValue, new Coordinate(CoordinateType.Latitude, double.NaN ));");
                }
                else if (dataFieldDefinitionModel.LongitudeFormat != null)
                {
                    _code.Add("         private CoordinateObservation " + value + " = new CoordinateObservation(SourceIdFactory.Unknown(), DateTime.MinValue,  new Coordinate(CoordinateType.Longitude, double.NaN ));");
                }
                else if (dataFieldDefinitionModel.DatetimeFormat != null)
                {
                    _code.Add("         private StringObservation " + value + " = new StringObservation(SourceIdFactory.Unknown(), DateTime.MinValue, string.Empty);");
                }
                else
                {
                    _code.Add("         private DoubleObservation " + value + " = new DoubleObservation(SourceIdFactory.Unknown(), DateTime.MinValue, double.NaN);");
                }
            }
            _code.Add("");
        }

        /// <summary>
        /// These GUID fields are compared against each parsed observation's Source.Id in the
        /// OnChanged extraction code.
        /// </summary>
        private void GenerateBaseFieldGuidDeclarations(DerivedEvaluator evaluator)
        {
            foreach (var dataField in evaluator.BaseFieldModels)
            {
                var name = "_guid_" + dataField.ID.ToString().Replace("-", string.Empty);
                _code.Add("         private Guid " + name + " = new Guid(\"" + dataField.ID + "\");");
            }
            _code.Add("");
        }

        /// <summary>
        /// Declares the DerivedCustomMessage that receives rebuilt raw messages and its parser for
        /// each derived calculation; the generated AddDerivedMessage assigns both.
        /// </summary>
        private void GenerateDerivedMessageDeclarations(DerivedEvaluator evaluator)
        {
            foreach (var derivedMessageDef in evaluator.DerivedMessageDefModels)
            {
                var dataField = "_derived_" + derivedMessageDef.ID.ToString().Replace("-", string.Empty);
                _code.Add("         private DerivedCustomMessage " + dataField + ";");

                var parserObj = "_parser_" + derivedMessageDef.ID.ToString().Replace("-", string.Empty);
                _code.Add("         protected IMessageParser  " + parserObj + ";");
            }
            _code.Add("");
        }

        /// <summary>
        /// Derived result fields are declared as DoubleObservation regardless of format, starting
        /// at NaN and DateTime.MinValue, matching the DoubleObservation assignments in OnChanged.
        /// </summary>
        private void GenerateDerivedFieldDeclarations(DerivedEvaluator evaluator)
        {
            foreach (var dataFieldDefinitionModel in evaluator.DerivedFieldModels)
            {
                var value = "_dataField_" + dataFieldDefinitionModel.ID.ToString().Replace("-", string.Empty);
                _code.Add("         private DoubleObservation " + value + " = new DoubleObservation(SourceIdFactory.Unknown(), DateTime.MinValue, double.NaN);");
            }
            _code.Add("");
        }

        /// <summary>
        /// Generated AddBaseMessage switches on the configuration ID string; case labels use the
        /// same default Guid formatting, so matching IDs hit their case and unknown IDs do nothing.
        /// Each hit subscribes the handler, stores the message and creates its parser; calling it
        /// twice for the same message subscribes the handler twice, while the generated Dispose
        /// removes it once.
        /// </summary>
        private void GenerateAddBaseMessageFunction(DerivedEvaluator evaluator)
        {
            _code.Add("         public void AddBaseMessage(BaseMessage baseMessage)");
            _code.Add("         {"); // open add base message function declaration
            _code.Add("             IDataField dataField;");
            _code.Add("             switch (baseMessage.DetailedConfiguration.ID.ToString())");
            _code.Add("             {"); // open switch basecase guid declaration

            foreach (var basemessageDef in evaluator.BaseFieldMessages)
            {
                _code.Add("                 case \"" + basemessageDef.ID + "\":");
                // WriteLine here and the raw _code.Add lines differ only in indentation, which
                // affects layout but not compilation.
                WriteLine("// " + basemessageDef.DisplayName, 5);

                var messageName = "_message_" + basemessageDef.ID.ToString().Replace("-", string.Empty);
                _code.Add("                     baseMessage.MessageUpdated += OnChanged" + messageName + ";");
                _code.Add("                     " + messageName + " = baseMessage; ");


                var parserObj = "_parser_" + basemessageDef.ID.ToString().Replace("-", string.Empty);
                _code.Add("                     " + parserObj + " = MessageParser.Create(baseMessage.DetailedConfiguration as MessageDefinitionModel);");

                _code.Add("                     break;");
            }
            _code.Add("             }"); // close switch
            _code.Add("         }"); // close add base message function declaration
            _code.Add("");
        }

        /// <summary>
        /// Generated AddDerivedMessage works like AddBaseMessage but only stores the derived
        /// message and creates its parser; no event is subscribed.
        /// </summary>
        private void GenerateAddDerivedMessageFunction(DerivedEvaluator evaluator)
        {
            _code.Add("         public void AddDerivedMessage(DerivedCustomMessage derivedMessage)");
            _code.Add("         {"); // open add derived message function declaration
            _code.Add("             switch (derivedMessage.DetailedConfiguration.ID.ToString())");
            _code.Add("             {"); // open switch basecase guid declaration

            foreach (var derivedMessage in evaluator.DerivedMessageDefModels)
            {
                _code.Add("                 case \"" + derivedMessage.ID + "\":");
                // A null description becomes empty and line breaks become spaces, so the //
                // comment stays on one line and cannot push text into the code.
                WriteLine("// " + derivedMessage.DisplayName + ": " + (derivedMessage.Description ?? string.Empty).Replace("\r", " ").Replace("\n", " "), 5);
                var derivedMsgObjName = "_derived_" + derivedMessage.ID.ToString().Replace("-", string.Empty);

                var parserObj = "_parser_" + derivedMessage.ID.ToString().Replace("-", string.Empty);
                _code.Add("                     " + parserObj + " = MessageParser.Create(derivedMessage.DetailedConfiguration as MessageDefinitionModel);");

                _code.Add("                     " + derivedMsgObjName + " = derivedMessage; ");

                _code.Add("                     break;");
            }

            _code.Add("             }"); // close switch
            _code.Add("         }"); // close add derived message function declaration
            _code.Add("");
        }

        /// <summary>
        /// Emits static upper-case helpers that user expressions can call, then one _calc_ method
        /// per derived calculation that has no statistical model. testedfuncs keeps a model listed
        /// twice in DerivedMessageDefModels from producing two methods with the same name.
        /// </summary>
        private void GenerateDerivedFunctions(DerivedEvaluator evaluator)
        {
            List<DerivedMessageDefModel> testedfuncs = new List<DerivedMessageDefModel>();
            WriteLine("public static double ABS(double value) { return Math.Abs(value); }", 3);
            WriteLine("public static double ACOS(double value) { return Math.Acos(value); }", 3);
            // Several inverse and hyperbolic helpers are written as logarithm identities; for
            // example ATANH(0.5) = ln(1.5 / 0.5) / 2 = ln 3 / 2 ≈ 0.549, and ACOSH(1) = ln(1 + 0)
            // = 0.
            WriteLine("public static double ACOSH(double value) { return Math.Log(value + Math.Sqrt(value * value - 1)); }", 3);
            WriteLine("public static double ACOT(double value) { return 2 * Math.Atan(1) - Math.Atan(value); }", 3);
            WriteLine("public static double ACSC(double value) { return Math.Atan(Math.Sign(value) / Math.Sqrt(value * value - 1)); }", 3);
            WriteLine("public static double ACOTH(double value) { return Math.Log((value + 1) / (value - 1)) / 2; }", 3);
            WriteLine("public static double ASEC(double value) { return 2 * Math.Atan(1) - Math.Atan(Math.Sign(value) / Math.Sqrt(value * value - 1)); }", 3);
            WriteLine("public static double ACSCH(double value) { return Math.Log((Math.Sign(value) * Math.Sqrt(value * value + 1) + 1) / value); }", 3);
            WriteLine("public static double ASECH(double value) { return Math.Log((Math.Sqrt(-value * value + 1) + 1) / value); }", 3);
            WriteLine("public static double ASIN(double value) { return Math.Asin(value); }", 3);
            WriteLine("public static double ASINH(double value) { return Math.Log(value + Math.Sqrt(value * value + 1)); }", 3);
            WriteLine("public static double ATAN(double value) { return Math.Atan(value); }", 3);
            WriteLine("public static double ATAN2(double y, double x) { return Math.Atan2(y, x); }", 3);
            WriteLine("public static double ATANH(double value) { return Math.Log((1 + value) / (1 - value)) / 2; }", 3);
            WriteLine("public static double CEILING(double value) { return Math.Ceiling(value); }", 3);
            WriteLine("public static double COS(double value) { return Math.Cos(value); }", 3);
            WriteLine("public static double COSH(double value) { return Math.Cosh(value); }", 3);
            WriteLine("public static double COT(double value) { return 1 / Math.Tan(value); }", 3);
            WriteLine("public static double COTH(double value) { return (Math.Exp(value) + Math.Exp(-value)) / (Math.Exp(value) - Math.Exp(-value)); }", 3);
            WriteLine("public static double CSC(double value) { return 1 / Math.Sin(value); }", 3);
            WriteLine("public static double CSCH(double value) { return 2 / (Math.Exp(value) - Math.Exp(-value)); }", 3);
            // E, PI, TRUE and FALSE are emitted as static fields so expressions can use them like
            // constants.
            WriteLine("public static double E = Math.E;", 3);
            WriteLine("public static bool TRUE = true;", 3);
            WriteLine("public static bool FALSE = false;", 3);
            WriteLine("public static double EXP(double value) { return Math.Exp(value); }", 3);
            WriteLine("public static double FLOOR(double value) { return Math.Floor(value); }", 3);
            WriteLine("public static double LOG(double value) { return Math.Log(value); }", 3);
            WriteLine("public static double LOG10(double value) { return Math.Log10(value); }", 3);
            WriteLine("public static double MAX(double val1, double val2) { return Math.Max(val1, val2); }", 3);
            WriteLine("public static double MIN(double val1, double val2) { return Math.Min(val1, val2); }", 3);
            WriteLine("public static double PI =  Math.PI;", 3);
            WriteLine("public static double POW(double x, double y) { return Math.Pow(x, y); }", 3);
            WriteLine("public static double ROUND(double value) { return Math.Round(value); }", 3);
            WriteLine("public static double SEC(double value) { return 1 / Math.Cos(value); }", 3);
            WriteLine("public static double SECH(double value) { return 2 / (Math.Exp(value) + Math.Exp(-value)); }", 3);
            WriteLine("public static double SIGN(double value) { return Math.Sign(value); }", 3);
            WriteLine("public static double SIN(double value) { return Math.Sin(value); }", 3);
            WriteLine("public static double SQRT(double value) { return Math.Sqrt(value); }", 3);
            WriteLine("public static double TAN(double value) { return Math.Tan(value); }", 3);
            WriteLine("public static double TANH(double value) { return Math.Tanh(value); }", 3);
            WriteLine("public static double TRUNCATE(double value) { return Math.Truncate(value); }", 3);

            foreach (var derivedMessageDefModel in evaluator.DerivedMessageDefModels)
            {
                if (!testedfuncs.Contains(derivedMessageDefModel))
                {
                    testedfuncs.Add(derivedMessageDefModel);

                    // Calculations with a statistical model get no _calc_ method; OnChanged calls
                    // the statistical Function directly for them.
                    if (evaluator.StatisticalCalculationModels.FirstOrDefault(x => x.DerivedMessageDefModel.Equals(derivedMessageDefModel)) == null)
                    {
                        var fdecl = string.Empty;

                        // Function IDs 5, 6 and 7 produce methods returning Vector, everything
                        // else double.
                        if (derivedMessageDefModel.CalculationFunction != null && derivedMessageDefModel.CalculationFunction.ID == 5)
                        {
                            fdecl = "         private Vector _calc_" + derivedMessageDefModel.ID.ToString().Replace("-", string.Empty) + "(";
                        }
                        else if (derivedMessageDefModel.CalculationFunction != null && (derivedMessageDefModel.CalculationFunction.ID == 6 || derivedMessageDefModel.CalculationFunction.ID == 7))
                        {
                            fdecl = "         private Vector _calc_" + derivedMessageDefModel.ID.ToString().Replace("-", string.Empty) + "(";
                        }
                        else
                        {
                            fdecl = "         private double _calc_" + derivedMessageDefModel.ID.ToString().Replace("-", string.Empty) + "(";
                        }

                        var count = 0;
                        // For IDs 6 and 7 the method takes the vector series and returns
                        // VectorAverage of it; the configured expression and parameters are not
                        // used in this case.
                        if (derivedMessageDefModel.CalculationFunction != null && (derivedMessageDefModel.CalculationFunction.ID == 6 || derivedMessageDefModel.CalculationFunction.ID == 7))
                        {
                            fdecl += "VectorSeries vectorseries";
                            fdecl += ")";
                            _code.Add(fdecl);
                            _code.Add(@"         {");
                            _code.Add(@"             return VectorAverage(vectorseries);");
                            _code.Add(@"         }");
                            _code.Add(@"");
                        }
                        else
                        {
                            // Every parameter is declared double under its ParameterName, which
                            // must match the named arguments written in OnChanged; e.g. parameters
                            // speed and dir give "private double _calc_<id>(double speed, double
                            // dir)".
                            foreach (var parameter in derivedMessageDefModel.CalculationParameters)
                            {
                                fdecl += "double " + parameter.ParameterName;

                                if (++count < derivedMessageDefModel.CalculationParameters.Count()) fdecl += ", ";
                            }
                            fdecl += ")";
                            _code.Add(fdecl);
                            _code.Add(@"         {");

                            // For function IDs 20 and 21 a conversion statement is placed before
                            // the return; it assigns to a parameter named temperature, so the
                            // generated method only compiles when the calculation has a parameter
                            // with that name.
                            if (derivedMessageDefModel.CalculationFunction != null && derivedMessageDefModel.CalculationFunction.ID == 20)
                            {
                                WriteTemperatureConversionToKelvin(derivedMessageDefModel);
                            }

                            if (derivedMessageDefModel.CalculationFunction != null && derivedMessageDefModel.CalculationFunction.ID == 21)
                            {
                                WriteTemperatureConversionToFahrenheit(derivedMessageDefModel);
                            }

                            var calcExpr = derivedMessageDefModel.CalculationExpression;

                            // The expression's last character is dropped and a zero-reference
                            // argument appended; e.g. "WIND(speed, dir)" with
                            // AnemometerZeroLineRefDeg 90 becomes "WIND(speed, dir, 90)", and a
                            // null reference gives ", 0)". A calculation without a parameter whose
                            // FunctionParameterId is 15 makes generation throw here.
                            if (derivedMessageDefModel.CalculationFunction != null && derivedMessageDefModel.CalculationFunction.ID == 5) // wind vector calculation
                            {
                                var defaultWindDirectionArgs = string.Empty;

                                calcExpr = derivedMessageDefModel.CalculationExpression.Substring(0, derivedMessageDefModel.CalculationExpression.Length - 1);

                                var windIsZeroRefPort = derivedMessageDefModel.CalculationParameters.FirstOrDefault(p => p.FunctionParameterId == 15);
                                var windIsZeroRefDataField = windIsZeroRefPort.ParameterBaseDataFieldDef;
                                var ZeroReferenceDegrees = windIsZeroRefDataField.AnemometerZeroLineRefDeg;
                                if (ZeroReferenceDegrees != null)
                                {
                                    defaultWindDirectionArgs = ", " + ZeroReferenceDegrees + ")";
                                }
                                else
                                {
                                    defaultWindDirectionArgs = ", 0)";
                                }

                                calcExpr += defaultWindDirectionArgs;
                            }

                            _code.Add(@"             return " + calcExpr + ";");
                            _code.Add(@"         }");
                            _code.Add(@"");
                        }
                    }
                }
            }
        }

        private void WriteTemperatureConversionToKelvin(DerivedMessageDefModel derivedMessageDefModel)
        {
            // Uses the first parameter with temperature units; with none, no conversion is
            // written. Units IDs map to the labelled conversions below, and any other ID throws,
            // which makes IsAssemblyValid return false.
            var temperatureParam = derivedMessageDefModel.CalculationParameters.FirstOrDefault(p => p.UnitsTypeId == (int)UnitsTypes.Temperature);
            if (temperatureParam != null)
            {
                var units = temperatureParam.ParameterBaseDataFieldDef.Units.SelectedRefModel.ID;
                switch (units)
                {
                    case 14: // Celsius
                        _code.Add("             temperature = CelsiusToKelvin(temperature);");
                        break;
                    case 15: // Fahrenheit
                        _code.Add("             temperature = FahrenheitToKelvin(temperature);");
                        break;
                    case 16: // Rankine
                        _code.Add("             temperature = RankineToKelvin(temperature);");
                        break;
                    case 34: // Kelvin
                        // no need to convert
                        break;
                    default:
                        var errString = "DerivedEquationAssembly: Invalid temperature units: " + units;
                        throw new Exception(errString);
                }
            }
        }

        private void WriteTemperatureConversionToFahrenheit(DerivedMessageDefModel derivedMessageDefModel)
        {
            // Same selection as the Kelvin variant, targeting Fahrenheit; Fahrenheit input writes
            // nothing and an unknown units ID throws.
            var temperatureParam = derivedMessageDefModel.CalculationParameters.FirstOrDefault(p => p.UnitsTypeId == (int)UnitsTypes.Temperature);
            if (temperatureParam != null)
            {
                var units = temperatureParam.ParameterBaseDataFieldDef.Units.SelectedRefModel.ID;
                switch (units)
                {
                    case 14: // Celsius
                        _code.Add("             temperature = CelsiusToFahrenheit(temperature);");
                        break;
                    case 15: // Fahrenheit
                        // no need to convert
                        break;
                    case 16: // Rankine
                        _code.Add("             temperature = RankineToFahrenheit(temperature);");
                        break;
                    case 34: // Kelvin
                        _code.Add("             temperature = KelvinToFahrenheit(temperature);");
                        break;
                    default:
                        var errString = "DerivedEquationAssembly: Invalid temperature units: " + units;
                        throw new Exception(errString);
                }
            }
        }

        /// <summary>
        /// True when any calculation in the given list has a series parameter with this field's ID.
        /// OnChanged uses this list-based overload so series updates are limited to the
        /// calculations of one message group.
        /// </summary>
        private bool IsUsedAsSeries(DataFieldDefinitionModel baseField, List<DerivedMessageDefModel> derivedMessages)
        {
            var used = derivedMessages.Any(calculationModel => calculationModel.CalculationParameters.Any(x => x.ParameterBaseDataFieldDef.ID.Equals(baseField.ID) && x.IsSeries));
            return used;
        }

        private bool IsUsedAsVectorSeries(DataFieldDefinitionModel baseField, List<DerivedMessageDefModel> derivedMessages)
        {
            // Same test as IsUsedAsSeries, further restricted to calculations whose function ID is
            // 6 or 7.
            var used = derivedMessages.Any(calculationModel => calculationModel.CalculationParameters.Any(x => x.ParameterBaseDataFieldDef.ID.Equals(baseField.ID) && x.IsSeries) && calculationModel.CalculationFunction != null && (calculationModel.CalculationFunction.ID == 7 || calculationModel.CalculationFunction.ID == 6));
            return used;
        }

        /// <summary>
        /// Evaluator-wide variant: series declarations and the generated Dispose use it, so a
        /// series exists whenever any calculation in the evaluator uses the field as a series, even
        /// if this message group does not.
        /// </summary>
        private bool IsUsedAsSeries(DerivedEvaluator evaluator, Guid baseFieldGuid)
        {
            var used = evaluator.DerivedMessageDefModels.Any(calculationModel => calculationModel.CalculationParameters.Any(x => x.ParameterBaseDataFieldDef.ID.Equals(baseFieldGuid) && x.IsSeries));
            return used;
        }

        private bool IsUsedWithinCalculation(DataFieldDefinitionModel baseField, List<DerivedMessageDefModel> derivedMessages)
        {
            // True when any calculation in the list uses the field as a parameter, whether or not
            // it is a series.
            var used = derivedMessages.Any(calculationModel => calculationModel.CalculationParameters.Any(x => x.ParameterBaseDataFieldDef.ID.Equals(baseField.ID)));
            return used;
        }

        private bool IsUsedWithinCalculation(Guid id, List<DerivedMessageDefModel> derivedMessages)
        {
            var used = derivedMessages.Any(calculationModel => calculationModel.CalculationParameters.Any(x => x.ParameterBaseDataFieldDef.ID.Equals(id)));
            return used;
        }


        public void GenerateVectorSeriesDeclarations(DerivedEvaluator evaluator)
        {
            // A null VectorCalculationModels means no vector series fields are declared.
            if (evaluator.VectorCalculationModels == null) return;

            var vectorSeriesModels = new List<string>();
            foreach (var vectorCalculationModel in evaluator.VectorCalculationModels)
            {
                foreach (var vectorSeriesModel in vectorCalculationModel.VectorSeriesModels)
                {
                    // Deduplication compares the whole statement text, so identical declarations
                    // collapse to one field while any difference in name or sample argument yields
                    // a separate declaration.
                    string moreCode = "private VectorSeries " + vectorSeriesModel.Name + " = new VectorSeries(" + vectorSeriesModel.SampleArgument + ");";
                    if (!vectorSeriesModels.Contains(moreCode))
                        vectorSeriesModels.Add(moreCode);
                }
            }

            foreach (var statement in vectorSeriesModels)
            {
                WriteLine(statement, 3);
                WriteLine();
            }
        }

        /// <summary>
        /// The generated Dispose disposes each declared series once and unsubscribes every
        /// OnChanged handler. If AddBaseMessage never ran for a message, its _message_ field is
        /// null and the generated -= throws a NullReferenceException.
        /// </summary>
        private void GenerateDisposeFunctions(DerivedEvaluator evaluator)
        {
            var seriesModels = new List<string>();

            WriteLine("public void Dispose()", 3);
            OpenSection(3);

            foreach (var calculationModel in evaluator.StatisticalCalculationModels)
            {
                foreach (var seriesModel in calculationModel.SeriesModels)
                {
                    // Uses the same evaluator-wide series test as GenerateDataSeriesDeclarations,
                    // so every disposed statistical series name has a matching declaration.
                    if (IsUsedAsSeries(evaluator, seriesModel.DataField.ID))
                    {
                        string dispose = seriesModel.Name + ".Dispose();";
                        if (!seriesModels.Contains(dispose))
                            seriesModels.Add(dispose);
                    }
                }
            }

            if (evaluator.VectorCalculationModels != null)
            {
                foreach (var calculationModel in evaluator.VectorCalculationModels)
                {
                    foreach (var seriesModel in calculationModel.VectorSeriesModels)
                    {
                        string dispose = seriesModel.Name + ".Dispose();";
                        if (!seriesModels.Contains(dispose))
                            seriesModels.Add(dispose);
                    }
                }
            }

            // de-commission series

            foreach (var statement in seriesModels)
            {
                WriteLine(statement, 5);
                WriteLine();
            }

            // remove update message event handlers

            foreach (var basemessageDef in evaluator.BaseFieldMessages)
            {
                var messageName = "_message_" + basemessageDef.ID.ToString().Replace("-", string.Empty);
                WriteLine(messageName + ".MessageUpdated -= OnChanged" + messageName + ";", 5);
            }

            CloseSection(3);
        }

        /// <summary>
        /// A statistical series field is declared only when its data field is a series parameter
        /// somewhere in the evaluator; IsPolar selects PolarDataFieldSeries instead of
        /// DataFieldSeries. Both are keyed by the data field GUID and deduplicated by full
        /// statement text.
        /// </summary>
        private void GenerateDataSeriesDeclarations(DerivedEvaluator evaluator)
        {
            var statisticalSeriesModels = new List<string>();
            foreach (var calculationModel in evaluator.StatisticalCalculationModels)
            {
                foreach (var seriesModel in calculationModel.SeriesModels)
                {
                    if (IsUsedAsSeries(evaluator, seriesModel.DataField.ID))
                    {
                        string moreCode;
                        if (seriesModel.IsPolar())
                        {
                            moreCode = "private PolarDataFieldSeries " + seriesModel.Name + " = new PolarDataFieldSeries(new Guid(\"" + seriesModel.DataField.ID + "\"), " + seriesModel.SampleArgument + ");";
                        }
                        else
                        {
                            moreCode = "private DataFieldSeries " + seriesModel.Name + " = new DataFieldSeries(new Guid(\"" + seriesModel.DataField.ID + "\"), " + seriesModel.SampleArgument + ");";
                        }

                        if (!statisticalSeriesModels.Contains(moreCode))
                            statisticalSeriesModels.Add(moreCode);
                    }
                }
            }

            foreach (var statement in statisticalSeriesModels)
            {
                WriteLine(statement, 3);
                WriteLine();
            }
        }

        private void WriteUpdateSeries(DerivedEvaluator evaluator, string dataFieldName, Guid dataFieldDefId, int indent)
        {
            var statements = new List<string>();

            // Collects every series model of every statistical calculation whose DataField is the
            // given field, so one field value can feed several series.
            foreach (var seriesModel in from x in evaluator.StatisticalCalculationModels from y in x.SeriesModels where y.DataField.ID.Equals(dataFieldDefId) select y)
            {
                string update;
                // TimeSpan series get UpdateTimeSeries and all other series types
                // UpdateSampleSeries, each stamped with the incoming message's timestamp formatted
                // with the invariant culture.
                if (seriesModel.SeriesType.Equals(SeriesType.TimeSpan))
                {
                    update = seriesModel.Name + ".UpdateTimeSeries(currentValue.Timestamp.ToString(CultureInfo.InvariantCulture)," + dataFieldName + ");";
                }
                else
                {
                    update = seriesModel.Name + ".UpdateSampleSeries(currentValue.Timestamp.ToString(CultureInfo.InvariantCulture)," + dataFieldName + ");";
                }

                if (!statements.Contains(update))
                    statements.Add(update);
            }

            foreach (var statement in statements)
            {
                WriteLine(statement, indent);
                WriteLine();
            }
        }

        /// <summary>
        /// For each vector calculation with a parameter on the given field, only its first vector
        /// series is updated with the named vector; the update kind follows that series'
        /// SeriesType, and a null VectorCalculationModels writes nothing.
        /// </summary>
        private void WriteUpdateVectorSeries(DerivedEvaluator evaluator, string dataFieldName, Guid dataFieldDefId, int indent)
        {
            var statements = new List<string>();

            if (evaluator.VectorCalculationModels != null)
            {
                foreach (var calculationModel in evaluator.VectorCalculationModels)
                {
                    var seriesModel = calculationModel.VectorSeriesModels.FirstOrDefault();
                    var calcParameter = calculationModel.DerivedMessageDefModel.CalculationParameters.FirstOrDefault(x => x.ParameterBaseDataFieldDef.ID.Equals(dataFieldDefId));

                    if (seriesModel != null && calcParameter != null)
                    {
                        string update;
                        if (seriesModel.SeriesType.Equals(SeriesType.TimeSpan))
                        {
                            update = seriesModel.Name + ".UpdateVectorTimeSeries(currentValue.Timestamp.ToString(CultureInfo.InvariantCulture), " + dataFieldName + ");";
                        }
                        else
                        {
                            update = seriesModel.Name + ".UpdateVectorSampleSeries(currentValue.Timestamp.ToString(CultureInfo.InvariantCulture), " + dataFieldName + ");";
                        }

                        if (!statements.Contains(update))
                            statements.Add(update);
                    }
                }

                foreach (var statement in statements)
                {
                    WriteLine(statement, indent);
                    WriteLine();
                }
            }
        }

        private void OpenSection(int indent)
        {
            WriteLine("{", indent);
        }

        private void CloseSection(int indent)
        {
            WriteLine("}", indent);
        }

        /// <summary>
        /// Three spaces per indent level, so indent 4 yields 12 leading spaces; lines added through
        /// _code.Add directly carry their own literal spaces.
        /// </summary>
        private void WriteLine(string code, int indent)
        {
            var spaces = string.Empty;
            for (var i = 0; i < indent; i++) spaces += "   ";
            spaces += code;
            _code.Add(spaces);
        }

        private void WriteLine()
        {
            _code.Add(string.Empty);
        }

        /// <summary>
        /// Every line, including the last, is followed by a carriage return; C# accepts a lone
        /// carriage return as a line terminator, so the // comments in the generated code end
        /// correctly.
        /// </summary>
        private string GetCodeAsString()
        {
            var carriageReturn = '\r'.ToString(CultureInfo.InvariantCulture);
            return _code.Aggregate(string.Empty, (current, line) => current + (line + carriageReturn));
        }

        /// <summary>
        /// Compiles the source in memory and returns the assembly. The executing assembly is
        /// referenced so IDerivedValues and the types it exposes resolve; the remaining references
        /// are framework libraries and the project's DLLs located beside the executing assembly.
        /// </summary>
        public static Assembly GetAssembly(string code)
        {
            var cSharpCodeProvider = new CSharpCodeProvider();

            var compilerParameters = new CompilerParameters
            {
                GenerateExecutable = false,
                GenerateInMemory = true,
            };

            var dllAssembly = Assembly.GetExecutingAssembly().Location;
            compilerParameters.ReferencedAssemblies.Add(dllAssembly);
            compilerParameters.ReferencedAssemblies.Add("System.dll");
            // Mono keeps the System.Runtime facade in Facades/ beside mscorlib, where its compiler does not look.
            var runtimeFacade = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "Facades", "System.Runtime.dll");
            compilerParameters.ReferencedAssemblies.Add(File.Exists(runtimeFacade) ? runtimeFacade : "System.Runtime.dll");
            compilerParameters.ReferencedAssemblies.Add("System.Core.dll");

            // CodeBase is a URI, so it is converted to a local file path before the directory is
            // taken.
            var curDir = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);

            compilerParameters.ReferencedAssemblies.Add(Path.Combine(curDir, "CALLAREL.ACQ.Exceptions.dll"));
            compilerParameters.ReferencedAssemblies.Add(Path.Combine(curDir, "CALLAREL.ACQ.MathFunctions.dll"));
            compilerParameters.ReferencedAssemblies.Add(Path.Combine(curDir, "CALLAREL.ACQModel.dll"));
            compilerParameters.ReferencedAssemblies.Add(Path.Combine(curDir, "CALLAREL.CFEModel.dll"));
            compilerParameters.ReferencedAssemblies.Add(Path.Combine(curDir, "CALLAREL.CFEModel.DAL.dll"));
            compilerParameters.ReferencedAssemblies.Add(Path.Combine(curDir, "CALLAREL.Parsing.dll"));
            compilerParameters.ReferencedAssemblies.Add(Path.Combine(curDir, "NLog.dll"));
            compilerParameters.ReferencedAssemblies.Add(Path.Combine(curDir, "RENVARIA.Common.Extensions.dll"));

            CompilerResults em = cSharpCodeProvider.CompileAssemblyFromSource(compilerParameters, code);

            // The thrown exception carries the full error collection, which the caller of
            // Initialize can inspect; IsAssemblyValid logs it and returns false.
            if (em.Errors.HasErrors)
                throw new DerivedCalculationCompilerException(em.Errors);

            if (em.Errors.HasWarnings)
            {
            }

            return em.CompiledAssembly;
        }

        /// <summary>
        /// Requires a successful Initialize or IsAssemblyValid first. Each exported type
        /// implementing IDerivedValues with a public parameterless constructor is instantiated and
        /// kept; each call starts a new list, so Dispose only reaches instances from the latest
        /// call.
        /// </summary>
        public void RunAssembly()
        {
            derivedValues = new List<IDerivedValues>();

            // walk through the types exported by the compiled assembly
            foreach (var type in _assembly.GetExportedTypes())
            {
                // walk through the interfaces of each type to determine if it implements IDerivedValues
                foreach (var interfaceType in type.GetInterfaces())
                {
                    if (interfaceType == typeof(IDerivedValues))
                    {
                        // get the constructor that doesn't take on any values defined
                        ConstructorInfo ciCtor = type.GetConstructor(Type.EmptyTypes);

                        // ensure the ctor is public AND is the ctor that doesn't take any parameters
                        if (ciCtor != null && ciCtor.IsPublic)
                        {
                            // create an instance of the IDerivedValues
                            var derivedType = ciCtor.Invoke(null) as IDerivedValues;
                            if (derivedType != null)
                            {
                                derivedValues.Add(derivedType);
                                // Matches on the type name without namespace, which equals
                                // evaluator.Name because GenerateCode named each class after its
                                // evaluator; the evaluator then routes messages into the instance
                                // through these two delegates.
                                var evaluator = _evaluators.FirstOrDefault(x => x.Name.Equals(derivedType.GetType().Name));
                                if (evaluator != null)
                                {
                                    evaluator.AddBaseMessage = derivedType.AddBaseMessage;
                                    evaluator.AddDerivedMessage = derivedType.AddDerivedMessage;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Disposing an instance runs its generated Dispose, which releases its series and detaches
        /// its handlers; nothing happens if RunAssembly never ran.
        /// </summary>
        public void Dispose()
        {
            if (derivedValues != null)
            {
                foreach (var evaluator in derivedValues)
                {
                    evaluator.Dispose();
                }
            }
        }
    }
}
