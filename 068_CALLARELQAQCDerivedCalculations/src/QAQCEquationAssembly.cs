/*
 * Turns a list of QAQCEvaluator definitions into C# source text, compiles it in memory, and
 * creates one instance of each generated class so that evaluators can pass messages into it.
 * Initialize or IsAssemblyValid stores the evaluators and calls GenerateCode, which fills the
 * _code line list through WriteLine, OpenSection, CloseSection and direct adds. GetCodeAsString
 * then joins those lines, and GetAssembly compiles them into _assembly. RunAssembly must come
 * afterwards: it creates the instances and hooks their AddBaseMessage and AddQAQCMessage into the
 * matching evaluator, and Dispose later releases them. Every generated member name is a prefix
 * such as _data_, _guid_, _qaqc_, _qaqc_state_, _message_, _parser_, _timer_ or _calc_ followed by
 * a GUID with its hyphens removed. A declaration written by one generator method and a use written
 * by another only line up if both build the name the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using CALLAREL.CFEModel.Models;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using Microsoft.CSharp;
using CALLAREL.QAQCModel.Definitions;
using System.Globalization;
using CALLAREL.QAQCDefinitionRepositories;

namespace CALLAREL.QAQC.DerivedCalculations
{
    /// <summary>
    /// Holds the generation state for one set of evaluators. Every generator method appends to the
    /// shared _code list, so the text comes out in the order GenerateCode calls them, and each call
    /// to GenerateCode discards the previous text.
    /// </summary>
    public class QAQCEquationAssembly
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read only by GenerateConstructor, which looks up the time server for a Timesource
        /// definition in its ConfigModels.
        /// </summary>
        private DeviceConfigurationModel _deviceConfiguration;

        /// <summary>
        /// Null until a compile succeeds. RunAssembly reads it without a null check, so a
        /// successful Initialize must come before RunAssembly.
        /// </summary>
        private Assembly _assembly;
        /// <summary>
        /// One entry per generated source line, indentation included. It is recreated at the start
        /// of each GenerateCode run.
        /// </summary>
        private List<string> _code;
        /// <summary>
        /// Filled by RunAssembly with the instances it creates. It stays null before that, and
        /// Dispose then does nothing.
        /// </summary>
        private List<IDerivedQAQCValues> _derivedValues;
        /// <summary>
        /// Each evaluator becomes one generated class named after evaluator.Name. RunAssembly later
        /// matches instances back to evaluators by that simple type name.
        /// </summary>
        private List<QAQCEvaluator> _evaluators;
        private readonly ReferenceModel _referenceModel;

        /// <summary>
        /// Only stores the configuration. No code is generated or compiled until Initialize or
        /// IsAssemblyValid runs.
        /// </summary>
        public QAQCEquationAssembly(DeviceConfigurationModel deviceConfiguration)
        {
            _referenceModel = ReferenceModel.Instance;
            _deviceConfiguration = deviceConfiguration;
        }

        /// <summary>
        /// Static, so it is shared by every instance. It is assigned only when a compile has errors
        /// and holds the messages from the most recent failed compile. A later successful compile
        /// leaves it unchanged, and it is null if no compile has failed yet.
        /// </summary>
        public static List<string> CompilerErrors { get; set; }

        /// <summary>
        /// Generates, compiles and stores the assembly for the given evaluators, and throws if
        /// compilation fails. A failure while generating one evaluator's class is logged inside
        /// GenerateCode and does not stop this method. The lines already written for that class
        /// stay in _code and are compiled with the rest.
        /// </summary>
        public void Initialize(List<QAQCEvaluator> evaluators)
        {
            _evaluators = evaluators;

            // GenerateCode must run first, because GetCodeAsString only reads whatever _code holds
            // at that moment.
            GenerateCode();

            _assembly = GetAssembly(GetCodeAsString());

            // GetAssembly returns null on compiler errors and has already copied them into
            // CompilerErrors, so this exception adds only a generic message.
            if (_assembly == null)
                throw new Exception("QAQC Manager: Error creating the assembly for the quality control calculations");
        }

        /// <summary>
        /// Does the same work as Initialize but reports failure as false instead of throwing. It
        /// also overwrites _evaluators and _assembly, so a later RunAssembly uses whatever this
        /// call compiled.
        /// </summary>
        public bool IsAssemblyValid(List<QAQCEvaluator> evaluators)
        {
            try
            {
                _evaluators = evaluators;

                GenerateCode();

                _assembly = GetAssembly(GetCodeAsString());

                if (_assembly == null)
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Reached only by exceptions outside GenerateCode's per-evaluator try, for example
                // from the compile step itself.
                _logger.Error(ex, "QAQCEquationAssembly.IsAssemblyValid error: ");
                return false;
            }
        }

        /// <summary>
        /// Builds the whole compilation unit. It writes the using lines and the namespace line,
        /// opens the namespace, writes one class per evaluator, then closes the namespace.
        /// </summary>
        private void GenerateCode()
        {
            _code = new List<string>();

            #region Header
            GenerateHeader();
            #endregion

            // GenerateHeader ends with the namespace line and no brace, so this brace opens the
            // namespace body and the CloseSection(0) at the end closes it.
            OpenSection(0);

            #region Class

            foreach (var evaluator in _evaluators)
            {
                // Each evaluator is wrapped separately so that an exception in one evaluator's
                // definitions does not stop the others from being generated.
                try
                {
                    // RunAssembly finds the class through this interface, which is written fully
                    // qualified. evaluator.Name becomes the type name, so it has to be a valid C#
                    // identifier that no other evaluator uses.
                    WriteLine($"public class {evaluator.Name} : QAQCFunctions, CALLAREL.QAQC.DerivedCalculations.IDerivedQAQCValues", 1);

                    OpenSection(1);

                    // Declared first because every generated handler body locks on this object.
                    GenerateLockDeclaration();

                    // Field order inside a C# class does not affect compilation, so the order of
                    // these calls only shapes the text layout. Each _guid_ name, however, must be
                    // declared once: GenerateQAQCMessageGuidDeclarations skips IDs that
                    // GenerateBaseMessageGuidDeclarations already covered.
                    GenerateQAQCStateFieldDeclarations(evaluator);

                    GenerateBaseFieldDeclarations(evaluator);

                    GenerateQAQCFieldDeclarations(evaluator);

                    GenerateBaseMessageDeclarations(evaluator);

                    GenerateBaseMessageGuidDeclarations(evaluator);

                    GenerateBaseFieldGuidDeclarations(evaluator);

                    GenerateQAQCFieldGuidDeclarations(evaluator);

                    GenerateQAQCMessageGuidDeclarations(evaluator);

                    GenerateQAQCMessageDeclarations(evaluator);

                    // Declares the static _Logger that the generated catch blocks write to.
                    GenerateMiscellaneousDeclarations();

                    GenerateConstructor(evaluator);

                    // Also writes the _calc_ methods that the OnChanged and OnTimeoutUpdated
                    // handlers call for Custom definitions.
                    GenerateQualityFunctions(evaluator);

                    GenerateAddBaseMessageFunction(evaluator);

                    GenerateAddQAQCMessageFunction(evaluator);

                    // The handler names written here must match the += lines in AddQAQCMessage, in
                    // the constructor and in Dispose, so the conditions that select definitions in
                    // each place have to agree.
                    GenerateOnTimeoutUpdatedFunctions(evaluator);

                    GenerateOnTimerElapsedFunctions(evaluator);

                    GenerateOnChangedFunctions(evaluator);

                    GenerateDisposeFunctions(evaluator);

                    // Mixed-case helpers written at a shallower indent next to the uppercase EXP
                    // and ABS from GenerateQualityFunctions, so expressions can use either
                    // spelling.
                    WriteLine(@" public static double Exp(double a) { return Math.Exp(a); }", 2);
                    WriteLine(@" public static double Abs(double a) { return Math.Abs(a); }", 2);

                    CloseSection(1);

                    WriteLine();
                }
                catch (Exception ex)
                {
                    // Only logged. The lines this evaluator had written before the exception
                    // remain in _code.
                    _logger.Error("QAQC ERROR in GenerateCode: {0}", ex.ToString());
                }
            }

            CloseSection(0);
            #endregion
        }

        /// <summary>
        /// Declares a _data_ observation for every QAQC result field. It is a DoubleObservation
        /// only when the owning definition is a Timesource and the field is at the ExternalTime
        /// position, because OnTimerElapsed writes an offset in seconds there. Every other result
        /// field is an IntegerObservation that receives a severity value.
        /// </summary>
        private void GenerateQAQCFieldDeclarations(QAQCEvaluator evaluator)
        {
            foreach (var qaqcField in evaluator.QAQCFieldModels)
            {
                var id = "_data_" + qaqcField.ID.ToString().Replace("-", string.Empty);

                // First throws InvalidOperationException when no definition lists the field.
                // GenerateCode catches and logs that for the evaluator.
                var qualityDataField = evaluator.QualityDefinitions.First(q => q.DataFieldDefinitions.ToList().Any(d => d.ID == qaqcField.ID));

                // The cast to QualityDatafield is evaluated only when the function is Timesource,
                // because && short-circuits. It throws if the model is another type.
                if (qualityDataField.QualityFunction.QualityFunctionId == (int)QualityFunctions.Timesource && ((QualityDatafield) qaqcField).DataFieldPosition == (int)DerivedDataFieldPosition.ExternalTime)
                {
                    _code.Add($"         private DoubleObservation {id};");
                }
                else
                {
                    _code.Add($"         private IntegerObservation {id};");
                }
            }

            _code.Add("");
        }

        /// <summary>
        /// One GUID field per base message, named after the message ID. For example, an ID "ab-cd"
        /// gives _guid_abcd, initialised from the original hyphenated text. OnChanged handlers pass
        /// this field as the triggering message GUID.
        /// </summary>
        private void GenerateBaseMessageGuidDeclarations(QAQCEvaluator evaluator)
        {
            foreach (var baseField in evaluator.BaseFieldMessages)
            {
                var id = "_guid_" + baseField.ID.ToString().Replace("-", string.Empty);
                _code.Add($"         private Guid {id} = new Guid(\"{baseField.ID.ToString()}\");");
            }

            _code.Add("");
        }

        /// <summary>
        /// Only DataField and QualityDataField inputs get a GUID field. OnChanged handlers compare
        /// it with the Source.Id of each parsed observation and use it as a key in
        /// triggerDataFieldDefIds.
        /// </summary>
        private void GenerateBaseFieldGuidDeclarations(QAQCEvaluator evaluator)
        {
            foreach (var baseField in evaluator.BaseFieldModels)
            {
                if (baseField.BaseModelType == QualityInputCategories.DataField 
                    || baseField.BaseModelType == QualityInputCategories.QualityDataField)
                {
                    var id = "_guid_" + baseField.BaseModelId.ToString().Replace("-", string.Empty);
                    _code.Add($"         private Guid {id} = new Guid(\"{baseField.BaseModelId.ToString()}\");");
                }
            }

            _code.Add("");
        }

        /// <summary>
        /// Declares a GUID field for every QualityDatafield of every definition in the evaluator,
        /// using QualityDatafieldId for the name.
        /// </summary>
        private void GenerateQAQCFieldGuidDeclarations(QAQCEvaluator evaluator)
        {
            foreach (var qualityDefinition in evaluator.QualityDefinitions)
            {
                foreach (var qualityDatafield in qualityDefinition.QualityDatafields)
                {
                    var id = "_guid_" + qualityDatafield.QualityDatafieldId.ToString().Replace("-", string.Empty);
                    _code.Add($"         private Guid {id} = new Guid(\"{qualityDatafield.QualityDatafieldId.ToString()}\");");
                }
            }

            _code.Add("");
        }

        /// <summary>
        /// One QualityMessage field per definition. It stays null until AddQAQCMessage receives a
        /// message with that definition's ID, and every generated handler calls ProcessMessage on
        /// it.
        /// </summary>
        private void GenerateQAQCMessageDeclarations(QAQCEvaluator evaluator)
        {
            foreach (var qualityDefinition in evaluator.QualityDefinitions)
            {
                var id = "_qaqc_" + qualityDefinition.ID.ToString().Replace("-", string.Empty);
                _code.Add($"         private QualityMessage {id};");
            }

            _code.Add("");
        }

        /// <summary>
        /// Writes the GUID passed to ProcessMessage for each definition.
        /// </summary>
        private void GenerateQAQCMessageGuidDeclarations(QAQCEvaluator evaluator)
        {
            foreach (var qualityDefinition in evaluator.QualityDefinitions)
            {
                // A definition that also appears as a base message already has this _guid_ name
                // from GenerateBaseMessageGuidDeclarations. Declaring it a second time would make
                // the class fail to compile.
                if (!evaluator.BaseFieldMessages.Select(s => s.ID).Contains(qualityDefinition.ID))
                {
                    var id = "_guid_" + qualityDefinition.ID.ToString().Replace("-", string.Empty);
                    _code.Add($"         private Guid {id} = new Guid(\"{qualityDefinition.ID.ToString()}\");");
                }
            }

            _code.Add("");
        }

        /// <summary>
        /// The state type is the function name plus "State". For example, a function named Timeout
        /// gives a TimeoutState field, so that type must exist in an assembly referenced by
        /// GetAssembly. The field is assigned in the generated constructor.
        /// </summary>
        private void GenerateQAQCStateFieldDeclarations(QAQCEvaluator evaluator)
        {
            foreach (var qualityDefinition in evaluator.QualityDefinitions)
            {
                var id = "_qaqc_state_" + qualityDefinition.ID.ToString().Replace("-", string.Empty);
                _code.Add($"         private {qualityDefinition.QualityFunction.QualityFunctionName}State {id};");
            }

            _code.Add("");
        }

        /// <summary>
        /// Writes uppercase math wrappers, constants and severity names that quality expressions
        /// can refer to by name. It then writes one private _calc_ method for each Custom
        /// definition.
        /// </summary>
        private void GenerateQualityFunctions(QAQCEvaluator evaluator)
        {
            WriteLine(@"public static double ABS(double value) { return Math.Abs(value); }", 3);
            WriteLine(@"public static double ACOS(double value) { return Math.Acos(value); }", 3);
            WriteLine(@"public static double ACOSH(double value) { return Math.Log(value + Math.Sqrt(value * value - 1)); }", 3);
            WriteLine(@"public static double ACOT(double value) { return 2 * Math.Atan(1) - Math.Atan(value); }", 3);
            WriteLine(@"public static double ACSC(double value) { return Math.Atan(Math.Sign(value) / Math.Sqrt(value * value - 1)); }", 3);
            WriteLine(@"public static double ACOTH(double value) { return Math.Log((value + 1) / (value - 1)) / 2; }", 3);
            WriteLine(@"public static double ASEC(double value) { return 2 * Math.Atan(1) - Math.Atan(Math.Sign(value) / Math.Sqrt(value * value - 1)); }", 3);
            WriteLine(@"public static double ACSCH(double value) { return Math.Log((Math.Sign(value) * Math.Sqrt(value * value + 1) + 1) / value); }", 3);
            WriteLine(@"public static double ASECH(double value) { return Math.Log((Math.Sqrt(-value * value + 1) + 1) / value); }", 3);
            WriteLine(@"public static double ASIN(double value) { return Math.Asin(value); }", 3);
            WriteLine(@"public static double ASINH(double value) { return Math.Log(value + Math.Sqrt(value * value + 1)); }", 3);
            WriteLine(@"public static double ATAN(double value) { return Math.Atan(value); }", 3);
            WriteLine(@"public static double ATAN2(double y, double x) { return Math.Atan2(y, x); }", 3);
            WriteLine(@"public static double ATANH(double value) { return Math.Log((1 + value) / (1 - value)) / 2; }", 3);
            WriteLine(@"public static double CEILING(double value) { return Math.Ceiling(value); }", 3);
            WriteLine(@"public static double COS(double value) { return Math.Cos(value); }", 3);
            WriteLine(@"public static double COSH(double value) { return Math.Cosh(value); }", 3);
            WriteLine(@"public static double COT(double value) { return 1 / Math.Tan(value); }", 3);
            WriteLine(@"public static double COTH(double value) { return (Math.Exp(value) + Math.Exp(-value)) / (Math.Exp(value) - Math.Exp(-value)); }", 3);
            WriteLine(@"public static double CSC(double value) { return 1 / Math.Sin(value); }", 3);
            WriteLine(@"public static double CSCH(double value) { return 2 / (Math.Exp(value) - Math.Exp(-value)); }", 3);
            // E, TRUE, FALSE and PI are written as static fields rather than methods, so
            // expressions use them without parentheses.
            WriteLine(@"public static double E = Math.E;", 3);
            WriteLine(@"public static bool TRUE = true;", 3);
            WriteLine(@"public static bool FALSE = false;", 3);
            WriteLine(@"public static double EXP(double value) { return Math.Exp(value); }", 3);
            WriteLine(@"public static double FLOOR(double value) { return Math.Floor(value); }", 3);
            WriteLine(@"public static double LOG(double value) { return Math.Log(value); }", 3);
            WriteLine(@"public static double LOG10(double value) { return Math.Log10(value); }", 3);
            WriteLine(@"public static double MAX(double val1, double val2) { return Math.Max(val1, val2); }", 3);
            WriteLine(@"public static double MIN(double val1, double val2) { return Math.Min(val1, val2); }", 3);
            WriteLine(@"public static double PI =  Math.PI;", 3);
            WriteLine(@"public static double POW(double x, double y) { return Math.Pow(x, y); }", 3);
            WriteLine(@"public static double ROUND(double value) { return Math.Round(value); }", 3);
            WriteLine(@"public static double SEC(double value) { return 1 / Math.Cos(value); }", 3);
            WriteLine(@"public static double SECH(double value) { return 2 / (Math.Exp(value) + Math.Exp(-value)); }", 3);
            WriteLine(@"public static double SIGN(double value) { return Math.Sign(value); }", 3);
            WriteLine(@"public static double SIN(double value) { return Math.Sin(value); }", 3);
            WriteLine(@"public static double SQRT(double value) { return Math.Sqrt(value); }", 3);
            WriteLine(@"public static double TAN(double value) { return Math.Tan(value); }", 3);
            WriteLine(@"public static double TANH(double value) { return Math.Tanh(value); }", 3);
            WriteLine(@"public static double TRUNCATE(double value) { return Math.Truncate(value); }", 3);
            // These let a Custom expression return ERROR, WARNING or NORMAL, which fits the
            // QualitySeverities return type of the _calc_ methods.
            WriteLine(@"public static QualitySeverities ERROR =  QualitySeverities.Error;", 3);
            WriteLine(@"public static QualitySeverities WARNING =  QualitySeverities.Warning;", 3);
            WriteLine(@"public static QualitySeverities NORMAL =  QualitySeverities.Normal;", 3);

            // Compared with List.Contains, so a definition listed twice yields one _calc_ method
            // instead of two methods with the same name.
            var processedDefs = new List<QualityDefinition>();

            foreach (var qualityDefinition in evaluator.QualityDefinitions)
            {
                if (!processedDefs.Contains(qualityDefinition))
                {
                    processedDefs.Add(qualityDefinition);

                    if (qualityDefinition.QualityFunctionId == (int)QualityFunctions.Custom)
                    {
                        var calcMethod =
                            $"         private QualitySeverities _calc_{qualityDefinition.ID.ToString().Replace("-", string.Empty)}(";

                        // cnt counts every parameter, and a comma follows each one until cnt
                        // reaches the total. For example, a DataField parameter x followed by a
                        // Message parameter m gives "(double x, BaseMessage m)".
                        var cnt = 0;
                        foreach (var parameter in qualityDefinition.QualityParameters)
                        {
                            // Message inputs are passed as BaseMessage. Every other category,
                            // TimeServer and TimeoutDuration included, is typed double.
                            if (parameter.BaseModel.BaseModelType == QualityInputCategories.Message)
                            {
                                calcMethod += $"BaseMessage {parameter.ParameterName}";

                                if (++cnt < qualityDefinition.QualityParameters.Count())
                                    calcMethod += ", ";
                            }
                            else
                            {
                                calcMethod += $"double {parameter.ParameterName}";

                                if (++cnt < qualityDefinition.QualityParameters.Count())
                                    calcMethod += ", ";
                            }
                        }

                        calcMethod += ")";

                        _code.Add(calcMethod);
                        _code.Add("         {");
                        // The user expression is inserted verbatim as the return value. It must
                        // compile as a QualitySeverities expression using only the parameter names
                        // and the helpers above.
                        _code.Add($"             return {qualityDefinition.QualityExpression};");
                        _code.Add("         }");
                        _code.Add("");
                    }
                }
            }
        }

        /// <summary>
        /// Each base message gets a BaseMessage field and a parser field. AddBaseMessage fills
        /// both, and the OnChanged handler uses the parser to split incoming text into
        /// observations.
        /// </summary>
        private void GenerateBaseMessageDeclarations(QAQCEvaluator evaluator)
        {
            foreach (var baseField in evaluator.BaseFieldMessages)
            {
                var id = "_message_" + baseField.ID.ToString().Replace("-", string.Empty);
                _code.Add($"         private BaseMessage {id};");

                var parser = "_parser_" + baseField.ID.ToString().Replace("-", string.Empty);
                _code.Add($"         protected IMessageParser  {parser};");
            }

            _code.Add("");
        }

        /// <summary>
        /// Declares a GUID field for each base model whose ID is not already a base message ID,
        /// following the same skip rule as GenerateQAQCMessageGuidDeclarations.
        /// </summary>
        private void GenerateBaseModelGuidDeclarations(QAQCEvaluator evaluator)
        {
            foreach (var baseField in evaluator.BaseFieldModels)
            {
                if (!evaluator.BaseFieldMessages.Select(m => m.ID).Contains(baseField.BaseModelId))
                {
                    var id = "_guid_" + baseField.BaseModelId.ToString().Replace("-", string.Empty);
                    _code.Add($"         private Guid {id} = new Guid(\"{baseField.BaseModelId.ToString()}\");");
                }
            }

            _code.Add("");
        }

        /// <summary>
        /// Declares the storage for input data fields. _data_ holds the numeric value that
        /// calculations read. _dataField_ holds the last parsed observation in a type chosen by its
        /// format, and that type must match the casts written in GenerateOnChangedFunctions.
        /// </summary>
        private void GenerateBaseFieldDeclarations(QAQCEvaluator evaluator)
        {
            foreach (var baseField in evaluator.BaseFieldModels)
            {
                var id = "_data_" + baseField.BaseModelId.ToString().Replace("-", string.Empty);

                switch (baseField.BaseModelType)
                {
                    case QualityInputCategories.DataField:

                        _code.Add($"         private DoubleObservation {id};");

                        #region DataField
                        var dataFieldId = "_dataField_" + baseField.BaseModelId.ToString().Replace("-", string.Empty);

                        // Latitude is tested first, so a field with both a latitude and a
                        // longitude format is still a CoordinateObservation. A datetime format
                        // only counts when neither is set.
                        if (baseField.LatitudeFormat != null)
                        {
                            _code.Add($"         private CoordinateObservation {dataFieldId};");
                        }
                        else if (baseField.LongitudeFormat != null)
                        {
                            _code.Add($"         private CoordinateObservation {dataFieldId};");
                        }
                        else if (baseField.DatetimeFormat != null)
                        {
                            _code.Add($"         private StringObservation {dataFieldId};");
                        }
                        else
                        {
                            _code.Add($"         private DoubleObservation {dataFieldId};");
                        }
                        #endregion
                        break;
                    case QualityInputCategories.QualityDataField:
                        // do nothing since guid handled in GenerateBaseFieldGuidDeclarations
                        break;
                    case QualityInputCategories.Message:
                        // do nothing since MessageDeclarations already created
                        break;
                    case QualityInputCategories.TimeoutDuration:
                    case QualityInputCategories.TimeServer:
                        // do nothing since message parameters
                        break;
                    default:
                        // Any other category throws. GenerateCode catches this per evaluator and
                        // logs it.
                        throw new Exception("TODO: QAQC Exception");
                }
            }

            // Loop through QAQC Calculations and generate timers for them (only timeout needs this)
            var qaqcCalculations = evaluator.QualityDefinitions.Where(d => d.QualityFunctionId == (int)QualityFunctions.Timesource).ToList();
            // One timer per Timesource definition. The generated "new Timer()" resolves through
            // the System.Timers using in the header.
            foreach (var calculation in qaqcCalculations)
            {
                _code.Add($"         private System.Timers.Timer _timer_" + calculation.QualityDefinitionId.ToString().Replace("-", string.Empty) + " = new Timer();");
            }

            _code.Add("");
        }

        /// <summary>
        /// Generate other declarations needed
        /// </summary>
        public void GenerateMiscellaneousDeclarations()
        {
            _code.Add($"         private static readonly Logger _Logger = LogManager.GetCurrentClassLogger();");
        }

        /// <summary>
        /// Writes AddBaseMessage, which switches on the configuration ID of the incoming message.
        /// On a match it subscribes that message's OnChanged handler, creates its parser and stores
        /// the message. IDs with no case are ignored. Passing the same message twice subscribes the
        /// handler twice, so each update is then handled twice.
        /// </summary>
        private void GenerateAddBaseMessageFunction(QAQCEvaluator evaluator)
        {
            _code.Add($"         public void AddBaseMessage(BaseMessage baseMessage)");
            _code.Add("         {");
            _code.Add("             switch (baseMessage.DetailedConfiguration.ID.ToString())");
            _code.Add("             {");

            foreach (var baseField in evaluator.BaseFieldMessages)
            {
                _code.Add($"                 case \"{baseField.ID.ToString()}\":");
                // Written as a // comment inside the generated case so the compiled source shows
                // which message each GUID belongs to.
                WriteLine($"// {baseField.DisplayName}", 5);

                var messageId = "_message_" + baseField.ID.ToString().Replace("-", string.Empty);
                var parserId = "_parser_" + baseField.ID.ToString().Replace("-", string.Empty);

                // When the base message is itself a quality definition, the generated code casts
                // it to QualityMessage before subscribing to MessageUpdated. That cast throws at
                // runtime if the object passed in is not a QualityMessage.
                if (baseField is QualityDefinition)
                {
                    _code.Add($"                     ((QualityMessage)baseMessage).MessageUpdated += OnChanged{messageId};");
                    _code.Add($"                     {parserId} = MessageParser.Create(baseMessage.DetailedConfiguration as MessageDefinitionModel);");
                }
                else
                {
                    _code.Add($"                     baseMessage.MessageUpdated += OnChanged{messageId};");
                    _code.Add($"                     {parserId} = MessageParser.Create(baseMessage.DetailedConfiguration as MessageDefinitionModel);");
                }
                
                _code.Add($"                     {messageId} = baseMessage; ");
                _code.Add("                     break;");
            }

            _code.Add("             }");
            _code.Add("         }");
            _code.Add("");
        }


        /// <summary>
        /// Writes AddQAQCMessage, which stores each incoming quality message in its _qaqc_ field by
        /// ID. Timeout-type definitions also get their TimeoutUpdated event subscribed.
        /// </summary>
        private void GenerateAddQAQCMessageFunction(QAQCEvaluator evaluator)
        {
            _code.Add($"         public void AddQAQCMessage(QualityMessage qaqcMessage)");
            _code.Add("         {");
            _code.Add("             switch (qaqcMessage.ID.ToString())");
            _code.Add("             {");

            foreach (var qualityDefinition in evaluator.QualityDefinitions)
            {
                // Must use the same condition as GenerateOnTimeoutUpdatedFunctions. Otherwise the
                // += below would name a handler that was never generated, and the class would fail
                // to compile.
                var isTimeout = qualityDefinition.QualityFunction.QualityFunctionId == (int)QualityFunctions.Timeout || qualityDefinition.QualityParameters.Any(p => p.QualityInputCategory.QualityInputCategoryId == (int)QualityInputCategories.TimeoutDuration);

                _code.Add($"                 case \"{qualityDefinition.ID.ToString()}\":");
                WriteLine($"/* {qualityDefinition.DisplayName}: {qualityDefinition.Description} */", 5);

                var id = "_qaqc_" + qualityDefinition.ID.ToString().Replace("-", string.Empty);

                _code.Add($"                     {id} = qaqcMessage; ");
                if (isTimeout) _code.Add($"                     {id}.TimeoutUpdated += OnTimeoutUpdated{id};");
                _code.Add("                     break;");
            }

            _code.Add("             }");
            _code.Add("         }");
            _code.Add("");
        }

        /// <summary>
        /// Writes every using the generated classes rely on, followed by the namespace line. The
        /// namespace name does not matter to RunAssembly, which looks only at exported types.
        /// </summary>
        private void GenerateHeader()
        {
            _code.Add("using System;");
            _code.Add("using System.Threading.Tasks;");
            _code.Add("using CALLAREL.QAQC.Exceptions;");
            _code.Add("using CALLAREL.QAQC.MathFunctions;");
            _code.Add("using CALLAREL.ACQ.MathFunctions;");          
            _code.Add("using System.ComponentModel;");
            _code.Add("using CALLAREL.CFEModel.Models;");
            _code.Add("using CALLAREL.ACQModel.Messages;");
            _code.Add("using CALLAREL.ACQModel.Messages.Derived;");
            _code.Add("using CALLAREL.ACQModel.DataFields;");
            _code.Add("using CALLAREL.Parsing.Observations;");
            _code.Add("using System.Collections.Generic;");
            _code.Add("using System.Collections.Concurrent;");
            _code.Add("using System.Timers;");
            _code.Add("using NLog;");
            _code.Add("using CALLAREL.Parsing;");
            _code.Add("using CALLAREL.QAQCModel.Messages;");
            _code.Add("using CALLAREL.QAQCModel.Definitions;");
            _code.Add("using System.Linq;");
            _code.Add("using System.Globalization;");
            _code.Add("");
            _code.Add("namespace DrameLio");
        }

        /// <summary>
        /// One lock per generated instance. Timer, timeout and message callbacks can arrive on
        /// different threads, and all of them take this lock before touching the _data_ fields and
        /// state objects.
        /// </summary>
        private void GenerateLockDeclaration()
        {
            _code.Add($"         private  object _lock = new object();");
        }

        /// <summary>
        /// Writes the parameterless constructor that builds every _qaqc_state_ object. Each key of
        /// QualityDefinitionsToConstruct that is a Timesource definition gets its state and timer
        /// set up here. Then each definition in the key's list gets a state according to its
        /// function: Custom with no arguments, Timesource skipped because the key branch builds it,
        /// and all others with a severity-grouped argument list.
        /// </summary>
        private void GenerateConstructor(QAQCEvaluator evaluator)
        {
            WriteLine($"public {evaluator.Name}()", 3);
            OpenSection(3);

            foreach (var messageToConstruct in evaluator.QualityDefinitionsToConstruct)
            {
                var message = messageToConstruct.Key;
                var qualityDefinitions = messageToConstruct.Value;

                // The is test comes first so the cast only runs on QualityDefinition keys.
                if (message is QualityDefinition && ((QualityDefinition) message).QualityFunction.QualityFunctionId == (int)QualityFunctions.Timesource)
                {
                    var qaqaDef = (QualityDefinition) message;

                    var timerId = qaqaDef.ID.ToString().Replace("-", string.Empty);

                    var qaqcStateId = "_timer_" + timerId;

                    var code = "      _qaqc_state_" + qaqaDef.ID.ToString().Replace("-", string.Empty);
                    code += " = new " + qaqaDef.QualityFunction.QualityFunctionName + "State(";

                    var withoutSeverityArgs =
                        qaqaDef.QualityFunctionArguments.Where(a => a.IsSeverityDependent == false).ToList();
                    // FirstOrDefault yields null when there are no parameters, and the next line
                    // then throws. That exception is caught per evaluator in GenerateCode.
                    var parameter = qaqaDef.QualityParameters.FirstOrDefault();
                    var baseParameterDeviceId = parameter.ParameterBaseDevice.ParameterBaseId;
                    // Picks the time server whose ID matches the first parameter's base device and
                    // which is enabled for all owners. If none matches, timeServer is null and the
                    // next line throws, caught in GenerateCode.
                    var timeServer = _deviceConfiguration.ConfigModels
                        .Where(v => v.Value is TimeServerModel && ((TimeServerModel)v.Value).IsEnabledAllOwners
                        && v.Value.ID == baseParameterDeviceId)
                        .Select(s => s.Value as TimeServerModel).FirstOrDefault();
                    // The IP address becomes a string literal and the first constructor argument
                    // of the state.
                    var timeServerIPAddress = "\"" + timeServer.IpAddress + "\"";
                    code += timeServerIPAddress + ",";

                    code += "new List<" + qaqaDef.QualityFunction.QualityFunctionName + "Argument>{";
                    code += "new " + qaqaDef.QualityFunction.QualityFunctionName + "Argument{";

                    // Severity-dependent arguments are grouped by severity ID, and each group
                    // becomes one Argument object initializer.
                    var severityDependentGroups = qaqaDef.QualityFunctionArguments.Where(a => a.IsSeverityDependent)
                        .GroupBy(g => g.QualitySeverity.QualitySeverityId).ToList();

                    var severityCount = severityDependentGroups.Count();
                    var severityIndex = 0;

                    foreach (var severityDependentGroup in severityDependentGroups)
                    {
                        foreach (var sevArgument in severityDependentGroup)
                        {
                            // Values are inserted unquoted here, unlike the general branch below,
                            // so each one must already be valid C# text.
                            var argumentValue = sevArgument.ArgumentValue;

                            var sevParam = sevArgument.ParameterName + "=" + argumentValue;

                            code += sevParam;
                            code += ",";
                        }

                        if (severityDependentGroup.Key != null)
                        {
                            var severity = GetSeverity((int)severityDependentGroup.Key);

                            code += "QualitySeverity=" + severity;
                            code += "}";
                        }

                        // A new initializer opens between groups but not after the last. For
                        // example, groups Warning {Min=1} and Error {Min=5} give "new
                        // XArgument{Min=1,QualitySeverity=QualitySeverities.Warning}, new
                        // XArgument{Min=5,QualitySeverity=QualitySeverities.Error}", where X is
                        // the function name.
                        severityIndex += 1;
                        if (severityIndex < severityCount)
                        {
                            code += ", new " + qaqaDef.QualityFunction.QualityFunctionName + "Argument{";
                        }
                    }

                    // Timer lines go straight to _code, while the state assignment is only written
                    // at the end of this branch. The timer setup therefore comes before the state
                    // construction in the generated constructor.
                    WriteLine(qaqcStateId + ".Elapsed += OnTimerElapsed_" + timerId + ";", 4);
                    
                    // Looks for the argument whose FunctionParameterId is 16 among the arguments
                    // that do not depend on severity.
                    var timeoutArgument = withoutSeverityArgs.FirstOrDefault(a => a.FunctionParameterId == 16);
                    if(timeoutArgument != null)
                    {
                        // The argument is read as minutes and converted to milliseconds. For
                        // example, "5" gives 5 × 60 × 1000 = 300000. Text that is not an integer
                        // makes int.Parse throw, which GenerateCode catches.
                        var timeout = (int.Parse(timeoutArgument?.ArgumentValue) * 60) * 1000;

                        WriteLine(qaqcStateId + ".Enabled = true;", 4);
                        WriteLine(qaqcStateId + ".Interval = " + timeout + ";", 4);
                        WriteLine(qaqcStateId + ".Start();", 4);
                    }
                    else
                    {
                        // Without that argument the timer stays disabled, but its Elapsed handler
                        // is still subscribed above.
                        WriteLine(qaqcStateId + ".Enabled = false;", 4);
                    }

                    // Closes the List initializer, then the state constructor call.
                    code += "}";

                    code += ");";
                    WriteLine(code, 2);
                }

                foreach (var qualityDefinition in qualityDefinitions)
                {
                    if (qualityDefinition.QualityFunction.QualityFunctionId == (int)QualityFunctions.Custom)
                    {
                        // Custom states get no arguments because the _calc_ method result is what
                        // decides the check.
                        var code =  "      _qaqc_state_" + qualityDefinition.ID.ToString().Replace("-", string.Empty);
                        code += " = new " + qualityDefinition.QualityFunction.QualityFunctionName + "State();";

                        WriteLine(code, 2);
                    }
                    else if (qualityDefinition.QualityFunction.QualityFunctionId == (int)QualityFunctions.Timesource)
                    {
                        //Do Nothing
                    }
                    else
                    {
                        // Built-in functions receive their arguments as a list of Argument
                        // objects, one per severity.
                        var code = "      _qaqc_state_" + qualityDefinition.ID.ToString().Replace("-", string.Empty);
                        code += " = new " + qualityDefinition.QualityFunction.QualityFunctionName + "State(";

                        code += "new List<" + qualityDefinition.QualityFunction.QualityFunctionName + "Argument>{";
                        code += "new " + qualityDefinition.QualityFunction.QualityFunctionName + "Argument{";

                        var severityDependentGroups = qualityDefinition.QualityFunctionArguments.Where(a => a.IsSeverityDependent).GroupBy(g => g.QualitySeverity.QualitySeverityId).ToList();

                        var severityCount = severityDependentGroups.Count();
                        var severityIndex = 0;
                        foreach (var severityDependentGroup in severityDependentGroups)
                        {
                            foreach (var sevArgument in severityDependentGroup)
                            {
                                var argumentValue = sevArgument.ArgumentValue;

                                // The Sync function's argument at ParameterPosition 2 is always
                                // quoted, and so is any value that double.TryParse rejects. For
                                // example, "2.5" is written as 2.5, while abc is written as "abc".
                                if ((qualityDefinition.QualityFunction.QualityFunctionId == (int)QualityFunctions.Sync && sevArgument.ParameterPosition == 2)
                                    || !double.TryParse(argumentValue, out var valueDouble))
                                {
                                    argumentValue = "\"" + argumentValue + "\"";
                                }

                                var sevParam= sevArgument.ParameterName + "=" + argumentValue;

                                code += sevParam;
                                code += ",";
                            }
                            if (severityDependentGroup.Key != null)
                            {
                                var severity = GetSeverity((int) severityDependentGroup.Key);

                                code += "QualitySeverity=" + severity;
                                code += "}";
                            }

                            severityIndex += 1;
                            if (severityIndex < severityCount)
                            {
                                code += ", new " + qualityDefinition.QualityFunction.QualityFunctionName + "Argument{";
                            }
                        }

                        // Closes the List initializer, then the constructor call.
                        code += "}";
                        code += ");";

                        WriteLine(code, 2);
                    }
                }
            }

            CloseSection(3);            
            _code.Add("");
        }

        /// <summary>
        /// Ends every line, including the last, with a carriage return, which the C# compiler
        /// accepts as a line terminator.
        /// </summary>
        private string GetCodeAsString()
        {
            var carriageReturn = '\r'.ToString(CultureInfo.InvariantCulture);

            return _code.Aggregate(string.Empty, (current, line) => current + line + carriageReturn);
        }

        /// <summary>
        /// Compiles the source in memory. Alongside the framework assemblies, it references the
        /// running assembly and the project DLLs from the same directory. It returns null after
        /// recording and logging all errors. Warnings alone do not cause a failure.
        /// </summary>
        private static Assembly GetAssembly(string code)
        {
            var codeProvider = new CSharpCodeProvider();
            // Level 2: the generated checks declare helper variables that not every check uses (level-3
            // warnings), which would otherwise be listed with any compiler errors below.
            var cp = new CompilerParameters { GenerateExecutable = false, GenerateInMemory = true, WarningLevel = 2 };

            // Referencing the running assembly lets generated code use the types it defines.
            var location = Assembly.GetExecutingAssembly().Location;
            cp.ReferencedAssemblies.Add(location);
            cp.ReferencedAssemblies.Add("System.dll");
            cp.ReferencedAssemblies.Add("System.Core.dll");
            // Mono keeps the System.Runtime facade in Facades/ beside mscorlib, where its compiler does not look.
            var runtimeFacade = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "Facades", "System.Runtime.dll");
            cp.ReferencedAssemblies.Add(File.Exists(runtimeFacade) ? runtimeFacade : "System.Runtime.dll");

            // CodeBase is a URI, so it is parsed and LocalPath gives the directory where the
            // project DLLs below are expected.
            var codeBase = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);

            cp.ReferencedAssemblies.Add(Path.Combine(codeBase, "CALLAREL.QAQC.Exceptions.dll"));
            cp.ReferencedAssemblies.Add(Path.Combine(codeBase, "CALLAREL.QAQC.MathFunctions.dll"));
            cp.ReferencedAssemblies.Add(Path.Combine(codeBase, "CALLAREL.ACQ.MathFunctions.dll"));

            cp.ReferencedAssemblies.Add(Path.Combine(codeBase, "CALLAREL.ACQModel.dll"));
            cp.ReferencedAssemblies.Add(Path.Combine(codeBase, "CALLAREL.QAQCModel.dll"));
            cp.ReferencedAssemblies.Add(Path.Combine(codeBase, "CALLAREL.QAQCModel.Messages.dll"));
            cp.ReferencedAssemblies.Add(Path.Combine(codeBase, "CALLAREL.CFEModel.dll"));
            cp.ReferencedAssemblies.Add(Path.Combine(codeBase, "CALLAREL.CFEModel.DAL.dll"));
            cp.ReferencedAssemblies.Add(Path.Combine(codeBase, "CALLAREL.Parsing.dll"));
            cp.ReferencedAssemblies.Add(Path.Combine(codeBase, "NLog.dll"));

            var res = codeProvider.CompileAssemblyFromSource(cp, new[] { code });


            // Only errors count. Warnings, limited by WarningLevel above, are ignored.
            if (res.Errors.HasErrors)
            {
                // A fresh list replaces the one from any earlier failed compile.
                CompilerErrors = new List<string>();
                foreach (var compilerError in res.Errors)
                {
                    CompilerErrors.Add(compilerError.ToString());
                    _logger.Error("QAQC ERROR: {0}", compilerError.ToString());
                }
                return null;
            }
            return res.CompiledAssembly;
        }

        /// <summary>
        /// Creates one instance of every exported type that implements IDerivedQAQCValues and has a
        /// public parameterless constructor. Invoking that constructor runs the generated one,
        /// which builds the state objects and can start timers. Each instance is then paired with
        /// the evaluator of the same simple type name, so messages reaching that evaluator are
        /// forwarded into it.
        /// </summary>
        public void RunAssembly()
        {
            _derivedValues = new List<IDerivedQAQCValues>();

            foreach (var exportedType in _assembly.GetExportedTypes())
            {
                foreach (var interfaceType in exportedType.GetInterfaces())
                {
                    if (interfaceType == typeof(IDerivedQAQCValues))
                    {                        
                        var ctor = exportedType.GetConstructor(Type.EmptyTypes);

                        if (ctor != null && ctor.IsPublic)
                        {
                            var type = ctor.Invoke(null);
                          
                            var derivedType = type as IDerivedQAQCValues;

                            if (derivedType != null)
                            {
                                _derivedValues.Add(derivedType);

                                // Matched by simple name only, so the generated namespace plays no
                                // part. An instance with no matching evaluator is kept for Dispose
                                // but receives no messages.
                                var calculation = _evaluators.FirstOrDefault(x => x.Name.Equals(derivedType.GetType().Name));
                                if (calculation != null)
                                {
                                    // Assignment replaces any delegates the evaluator held before,
                                    // so each evaluator feeds only the instance created last.
                                    calculation.AddBaseMessage = derivedType.AddBaseMessage;
                                    calculation.AddQaqcMessage = derivedType.AddQAQCMessage;
                                }
                            }                            
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opening and closing braces go through WriteLine, so they share its indentation.
        /// </summary>
        private void OpenSection(int indent)
        {
            WriteLine("{", indent);
        }

        private void CloseSection(int indent)
        {
            WriteLine("}", indent);
        }

        /// <summary>
        /// Indents three spaces per level. Lines added directly to _code carry their own spaces,
        /// and the compiler ignores the mixed layout.
        /// </summary>
        private void WriteLine(string code, int indent)
        {
            var indentStr = string.Empty;
            for (var i = 0; i < indent; i++)
                indentStr += "   ";

            indentStr += code;

            _code.Add(indentStr);
        }

        private void WriteLine()
        {
            _code.Add(string.Empty);
        }

        /// <summary>
        /// Calls the generated Dispose on each instance, which unsubscribes message handlers and
        /// stops timers. Each call is wrapped so that one failure, such as a _message_ field never
        /// set by AddBaseMessage, is logged without skipping the rest.
        /// </summary>
        public void Dispose()
        {
            if (_derivedValues != null)
            {
                foreach (var item in _derivedValues)
                {
                    try
                    {
                        item.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "QAQCEquationAssembly.Dispose error: ");
                    }
                    
                }
            }
            
        }

        /// <summary>
        /// Writes an OnTimerElapsed handler for each Timesource definition and each definition with
        /// a TimeServer parameter. Under the lock it asks the state whether to report. If so, it
        /// reads the severity and stamps the current UTC time. For Timesource it also stores the
        /// offset and the severity in the result fields, then builds the log line and calls
        /// ProcessMessage.
        /// </summary>
        public void GenerateOnTimerElapsedFunctions(QAQCEvaluator evaluator)
        {

            foreach (var qualityDefinition in evaluator.QualityDefinitions)
            {
                if (qualityDefinition.QualityFunction.QualityFunctionId == (int)QualityFunctions.Timesource
                    || qualityDefinition.QualityParameters.Any(p => p.QualityInputCategory.QualityInputCategoryId ==
                                                                    (int) QualityInputCategories.TimeServer))
                {
                    var id = qualityDefinition.ID.ToString().Replace("-", string.Empty);
                    // Timer-driven results have no triggering message, so Guid.Empty is written as
                    // the trigger GUID argument.
                    var qaqcMessageGuid = "Guid.Empty";


                    WriteLine("public void OnTimerElapsed_" + id + "(object sender, ElapsedEventArgs e)", 3);

                    OpenSection(3);

                    WriteLine();
                    WriteLine("QualitySeverities severity;", 4);
                    WriteLine("string rawMessage = string.Empty;", 4);
                    WriteLine("TimeSpan offset;", 4);
                    WriteLine();
                    WriteLine("lock (_lock)", 4);
                    OpenSection(4);
                    WriteLine("try", 5);
                    WriteLine("{", 5);
                    // Timesource states return the measured offset through an out parameter, while
                    // other states are asked with no arguments.
                    if (qualityDefinition.QualityFunction.QualityFunctionId == (int)QualityFunctions.Timesource)
                    {
                        WriteLine("if (_qaqc_state_" + qualityDefinition.ID.ToString().Replace("-", string.Empty) +
                                  ".CheckValue(out offset))", 6);
                    }
                    else
                    {
                        WriteLine("if (_qaqc_state_" + qualityDefinition.ID.ToString().Replace("-", string.Empty) +
                      ".CheckValue())", 6);
                    }

                    var dataPrefix = "_data_";
                    var baseIdValueObject = dataPrefix + qualityDefinition.QualityResultDataFieldDefs.FirstOrDefault(d => d.DataFieldPosition == 1)?.ID
                        .ToString()
                        .Replace("-", string.Empty);

                    OpenSection(6);

                    WriteLine("severity = _qaqc_state_" + qualityDefinition.ID.ToString().Replace("-", string.Empty) +
                              ".GetSeverity();", 7);
                    WriteLine();

                    WriteLine("var timeStamp = DateTime.UtcNow; ", 7);

                    if (qualityDefinition.QualityFunction.QualityFunctionId == (int)QualityFunctions.Timesource)
                    {
                        // First throws if the definition has no result field at position 2.
                        // GenerateCode catches this per evaluator.
                        var offsetDataField = qualityDefinition.QualityDatafields.ToList().First(r => r.DataFieldPosition == 2);
                        baseIdValueObject = "_data_" + offsetDataField.ID.ToString().Replace("-", string.Empty);
                        // The offset is stored in seconds. For example, 1500 ms becomes 1.5. This
                        // field has to be a DoubleObservation, unlike the severity field written
                        // next.
                        WriteLine(baseIdValueObject + " = new DoubleObservation(SourceIdFactory.Unknown(), timeStamp, offset.TotalMilliseconds / 1000);", 7);

                        var result = qualityDefinition.QualityDatafields.ToList().First(r => r.DataFieldPosition == 1);
                        baseIdValueObject = "_data_" + result.ID.ToString().Replace("-", string.Empty);
                        WriteLine(baseIdValueObject + " = new IntegerObservation(SourceIdFactory.Unknown(), timeStamp, (int)severity);", 7);
                    }
                    
                    WriteLine();

                    // The log text has to be in rawMessage before ProcessMessage, which takes it
                    // by ref.
                    GenerateQAQCLogMessage(qualityDefinition, false);

                    var id2 = "_qaqc_" + qualityDefinition.ID.ToString().Replace("-", string.Empty);
                    var id3 = "_guid_" + qualityDefinition.ID.ToString().Replace("-", string.Empty);
                    // ProcessMessage receives the raw log text, the severity as int, the function
                    // ID, the quoted display name and the definition GUID. It also receives an
                    // empty raw value, the trigger GUID, no trigger fields, the last message ID,
                    // the timestamp and false.
                    WriteLine(
                        id2 + ".ProcessMessage(ref rawMessage, (int)severity, " + qualityDefinition.QualityFunctionId + ", \"" +
                        qualityDefinition.DisplayName + "\", " + id3 + ", string.Empty, " + qaqcMessageGuid + ", null, " + id2 +
                        ".LastMessageId, timeStamp, false);", 7);

                    WriteLine();
                    CloseSection(6);

                    // Closes the try that was opened with literal text above and catches
                    // everything, so an error in one tick is logged and the timer keeps running.
                    WriteLine("} catch (Exception exDerived) {", 5);
                    WriteLine();
                    WriteLine("_Logger.Error(\"QAQC-DERIVED ERROR: {0}\",  exDerived.Message);", 6);
                    WriteLine("} ", 5);

                    CloseSection(4);
                    CloseSection(3);

                    WriteLine();
                }
            }
        }

        /// <summary>
        /// Writes an OnTimeoutUpdated handler for each Timeout definition and each definition with
        /// a TimeoutDuration parameter. The handler runs when the stored QualityMessage raises
        /// TimeoutUpdated. It evaluates the state under the lock, writes the severity to every
        /// result field and calls ProcessMessage with an empty raw value.
        /// </summary>
        private void GenerateOnTimeoutUpdatedFunctions(QAQCEvaluator evaluator)
        {
            foreach (var qualityDefinition in evaluator.QualityDefinitions)
            {
                if (qualityDefinition.QualityFunction.QualityFunctionId == (int)QualityFunctions.Timeout 
                    || qualityDefinition.QualityParameters.Any(p => p.QualityInputCategory.QualityInputCategoryId ==
                                                                   (int) QualityInputCategories.TimeoutDuration))
                {
                    var id = "_qaqc_" + qualityDefinition.ID.ToString().Replace("-", string.Empty);
                    var qaqcMessageGuid = "Guid.Empty";


                    WriteLine("public void OnTimeoutUpdated" + id + "(object sender, DateTime timeStamp)", 3);

                    OpenSection(3);

                    WriteLine();
                    // The sender is used only by the generated catch block to log its current
                    // timestamp.
                    WriteLine("BaseMessage baseMessage = (BaseMessage) sender;", 4);
                    WriteLine();

                    WriteLine("QualitySeverities severity;", 4);
                    WriteLine("string rawMessage = string.Empty;", 4);
                    WriteLine();
                    WriteLine("lock (_lock)", 4);
                    OpenSection(4);
                    WriteLine("try", 5);
                    WriteLine("{", 5);
                    
                    //SM Trigger
                    if (qualityDefinition.QualityFunctionId == (int)QualityFunctions.Custom 
                        && qualityDefinition.QualityParameters.Any(p => p.QualityInputCategory.QualityInputCategoryId.Equals((int)QualityInputCategories.TimeoutDuration)))
                    {
                        var qaqcId = "_qaqc_" + qualityDefinition.ID.ToString().Replace("-", string.Empty);
                        // Elapsed time since LastTrigger, which the OnChanged handlers set on
                        // every message.
                        WriteLine("var time = timeStamp - " + qaqcId + ".LastTrigger;", 6);
                        WriteLine();
                        var cnt = 0;
                        var calcId = "_calc_" + qualityDefinition.ID.ToString().Replace("-", string.Empty) + "(";
                        // Only TimeServer-category parameters are passed, as named arguments with
                        // the elapsed seconds. The comma test still compares cnt with the total
                        // parameter count.
                        foreach (var parameter in qualityDefinition.QualityParameters)
                        {
                            var category = parameter.BaseModel;

                            if (category.BaseModelType == QualityInputCategories.TimeServer)
                            {
                                calcId += parameter.ParameterName + ": time.TotalSeconds";
                                if (++cnt < qualityDefinition.QualityParameters.Count())
                                {    
                                   calcId += ", ";
                                }

                                // The trigger GUID becomes the TimeServer parameter's base device.
                                // With several such parameters the last one wins.
                                qaqcMessageGuid = "_guid_" +  parameter?.ParameterBaseDevice.ParameterBaseId.ToString().Replace("-", string.Empty);
                            }
                        }

                        calcId += ")";
                        var resultId = "_result_" + qualityDefinition.ID.ToString().Replace("-", string.Empty);

                        WriteLine("var " + resultId + " = " + calcId + ";", 6);

                        WriteLine("if (_qaqc_state_" + qualityDefinition.ID.ToString().Replace("-", string.Empty) +
                                  ".CheckValue(" + resultId + "))", 6);
                    }
                    else
                    {
                        var firstOrDefault = qualityDefinition.QualityParameters.ToList().FirstOrDefault();
                        // Otherwise the trigger GUID is the first parameter's base message.
                        qaqcMessageGuid =  "_guid_" + firstOrDefault?.ParameterBaseMessage.ParameterBaseId.ToString().Replace("-", string.Empty);
                    }

                    var useLocal = false;

                    var dataPrefix = "_data_";
                    var baseIdValueObject = dataPrefix + qualityDefinition.QualityDatafields.FirstOrDefault(d => d.DataFieldPosition == 1)?.ID
                        .ToString()
                        .Replace("-", string.Empty);
                    var newValueBaseIdValue = baseIdValueObject + ".Timestamp, ";
                    var argsValueObject = string.Empty;

                    //Timeout timer.
                    if (qualityDefinition.QualityFunction.QualityFunctionName == "Timeout")
                    {
                        // Passes false with the event timestamp, while the message-driven handler
                        // passes true to the same state. A definition that is neither a Custom
                        // with TimeoutDuration nor a Timeout function gets no if line, so its
                        // block below runs on every event.
                        WriteLine("if (_qaqc_state_" + qualityDefinition.ID.ToString().Replace("-", string.Empty) +
                                  ".CheckValue(timeStamp, false))", 6);
                    }
                        
                    OpenSection(6);

                    WriteLine("severity = _qaqc_state_" + qualityDefinition.ID.ToString().Replace("-", string.Empty) +
                              ".GetSeverity();", 7);
                    WriteLine();

                    // Every result field receives the same severity with the event timestamp.
                    foreach (var resultDataField in qualityDefinition.QualityResultDataFieldDefs)
                    {
                        baseIdValueObject = "_data_" + resultDataField.ID.ToString().Replace("-", string.Empty);
                        WriteLine(baseIdValueObject + " = new IntegerObservation(SourceIdFactory.Unknown(), timeStamp, (int)severity );", 7);
                    }

                    WriteLine();

                    GenerateQAQCLogMessage(qualityDefinition, false);

                    var id2 = "_qaqc_" + qualityDefinition.ID.ToString().Replace("-", string.Empty);
                    var id3 = "_guid_" + qualityDefinition.ID.ToString().Replace("-", string.Empty);
                    WriteLine(id2 + ".ProcessMessage(ref rawMessage, (int)severity, " + qualityDefinition.QualityFunctionId + ", \"" +
                              qualityDefinition.DisplayName + "\", " + id3 + ", string.Empty, " + qaqcMessageGuid + ", null, " + id2 +
                              ".LastMessageId, timeStamp, false);", 7);
                    WriteLine();

                    CloseSection(6);


                    WriteLine("} catch (Exception exDerived) {", 5);
                    WriteLine();
                    // Logs the sender's current timestamp, read from the sender cast at the top of
                    // the handler.
                    WriteLine("_Logger.Error(\"QAQC-DERIVED ERROR: {0}, {1}\", baseMessage.CurrentValue.Timestamp.ToString(CultureInfo.InvariantCulture), exDerived.Message);", 6);
                    WriteLine("} ", 5);


                    CloseSection(4);
               
                    CloseSection(3);

                    WriteLine();
                }
            }
          
        }

        /// <summary>
        /// Writes one OnChanged handler per message in QualityDefinitionGroups, named to match the
        /// += in AddBaseMessage. First the incoming text is parsed, and every data field that some
        /// definition uses is copied into its _data_ field under the lock. Then, in a second lock
        /// block, each dependent definition is evaluated and reported.
        /// </summary>
        private void GenerateOnChangedFunctions(QAQCEvaluator evaluator)
        {
            foreach (var messageDef in evaluator.QualityDefinitionGroups)
            {
                var message = messageDef.Key;
                var qualityDefinitions = messageDef.Value;
                var messageIdentifier = "_message_" + message.ID.ToString().Replace("-", string.Empty);
                // The triggering message's own GUID, declared by
                // GenerateBaseMessageGuidDeclarations.
                var qaqcMessageGuid = "_guid_" + message.ID.ToString().Replace("-", string.Empty);
                WriteLine("public void OnChanged" + messageIdentifier + "(object sender, StringObservation currentValue)", 3);
                OpenSection(3);

                // These locals are declared once because every extraction and evaluation block
                // below reuses them.
                WriteLine("Guid duration = Guid.NewGuid();", 4);
                WriteLine("QualitySeverities severity;", 4);
                WriteLine("double dataValue = double.NaN;", 4);
                WriteLine("int qualityDataValue;", 4);
                WriteLine("TimeSpan qualityDataValueTimeSpan;", 4);
                WriteLine("CoordinateObservation coordinateObs;", 4);
                WriteLine("bool derivedValue;", 4);
                WriteLine("string rawMessage = string.Empty;", 4);
                WriteLine("DateTime timeStamp;", 4);
                WriteLine();
      
                WriteLine();
                var parserId = "_parser_" + message.ID.ToString().Replace("-", string.Empty);
                WriteLine("var message = new MessageObservation(currentValue);", 4);
                // Parsing happens outside the lock, using the parser that AddBaseMessage created
                // for this message.
                WriteLine("var obs = " + parserId + ".Parse(message);", 4);
                WriteLine();

                WriteLine("lock (_lock)", 4);
                OpenSection(4);
                WriteLine("// Extract new data field values from message", 5);
                foreach (var baseField in message.DataFieldDefinitions)
                {
                    //is used to define a updated data field value 
                    if (IsUsedWithinCalculation(baseField, qualityDefinitions))
                    {
                        var guidId = "_guid_" + baseField.ID.ToString().Replace("-", string.Empty);

                        var dataIdentifier = "_data_" + baseField.ID.ToString().Replace("-", string.Empty);
                        var dataField = "_dataField_" + baseField.ID.ToString().Replace("-", string.Empty);

                        WriteLine("try", 5);
                        WriteLine("{", 5);

                        // The parsed observation is found by comparing its Source.Id with the
                        // field's GUID field.
                        WriteLine("var dfObs = obs.FirstOrDefault(curObs => curObs.Source.Id == " + guidId + ");", 6);


                        if (baseField is QualityDatafield)
                        {
                            // A missing observation or one that is not an integer leaves the
                            // previous _data_ value in place.
                            WriteLine("if (dfObs != null && int.TryParse(dfObs.AsValueString, out qualityDataValue))", 6);
                            WriteLine(dataIdentifier + " = new IntegerObservation(SourceIdFactory.Unknown(), dfObs.Timestamp, qualityDataValue);", 7);
                            WriteLine();
                        }
                        else
                        {
                            if (baseField.LatitudeFormat != null || baseField.LongitudeFormat != null)
                            {
                                WriteLine("if (dfObs != null)", 6);
                                WriteLine(dataField + " = (CoordinateObservation)dfObs;", 7);
                                WriteLine();

                                // The coordinate is turned into decimal degrees. If the field was
                                // never received, _dataField_ is still null, and the generated
                                // catch logs the exception.
                                WriteLine("dataValue = " + dataField + ".Value.ToDD().AsDecimalDegrees();", 6);
                            }
                            else if (baseField.DatetimeFormat != null)
                            {
                                WriteLine("if (dfObs != null)", 6);
                                WriteLine(dataField + " = (StringObservation)dfObs;", 7);
                                WriteLine();

                                // double.Parse throws on text that is not numeric, which the
                                // generated catch logs. _data_ then keeps its old value.
                                WriteLine("dataValue = double.Parse(" + dataField + ".Value);", 6);
                            }
                            else
                            {
                                WriteLine("if (dfObs != null)", 6);
                                WriteLine(dataField + " = (DoubleObservation)dfObs;", 7);
                                WriteLine();
                                // Values that are not numeric become NaN instead of throwing.
                                WriteLine("if (!double.TryParse(" + dataField + ".AsValueString, out dataValue))", 6);
                                OpenSection(6);
                                WriteLine("dataValue = double.NaN;", 7);
                                CloseSection(6);

                                WriteLine();
                            }


                            // Uses the timestamp of the stored observation, so _data_ keeps the
                            // time the field was parsed rather than the handler's time.
                            WriteLine(dataIdentifier + " = new DoubleObservation(SourceIdFactory.Unknown(), " + dataField + ".Timestamp, dataValue );", 6);
                            WriteLine();
                        }

                        WriteLine("} catch (Exception exDerived) {", 5);
                        WriteLine();
                        WriteLine("_Logger.Error(\"QAQC-DERIVED ERROR: {0}, {1}\", currentValue.Timestamp.ToString(CultureInfo.InvariantCulture), dataValue, exDerived.StackTrace);", 6);
                        WriteLine("} ", 5);

                        WriteLine();
                    }
                }

                WriteLine("// Assign other data field values to locals.", 5);
               
                WriteLine();

                CloseSection(4);

                WriteLine();

                WriteLine("lock (_lock)", 4);
                OpenSection(4);

                // Each definition gets its own try, so one failing check does not stop the
                // definitions after it.
                foreach (var qualityDefinition in messageDef.Value)
                {
                    //use the results to process quality messages.
                    WriteLine("try", 5);
                    WriteLine("{", 5);
                    var dataPrefix = "_data_";
                    var baseIdValueObject = dataPrefix + qualityDefinition.QualityResultDataFieldDefs.FirstOrDefault(d => d.DataFieldPosition == 1)?.ID
                        .ToString()
                        .Replace("-", string.Empty);
                    var newValueBaseIdValue = baseIdValueObject + ".Timestamp, ";
                    var cnt = 0;
                    var calcId = "_calc_" + qualityDefinition.ID.ToString().Replace("-", string.Empty) + "(";

                    var qaqcId = "_qaqc_" + qualityDefinition.ID.ToString().Replace("-", string.Empty);

                    // Set before the check whatever its outcome. The OnTimeoutUpdated handler
                    // measures elapsed time from LastTrigger.
                    WriteLine(qaqcId + ".LastTrigger = currentValue.Timestamp;", 6);
                    WriteLine(qaqcId + ".LastMessageId = currentValue.MessageId;", 6);
                    WriteLine();
                    // Sync is given the raw message string, Timeout the message timestamp with
                    // true, and NMEACheck the whole observation. Every other function is given
                    // values built from its parameters.
                    if (qualityDefinition.QualityFunction.QualityFunctionName == "Sync")
                    {
                        WriteLine("if (_qaqc_state_" + qualityDefinition.ID.ToString().Replace("-", string.Empty) +
                                  ".CheckValue(currentValue.AsValueString))", 6);
                    }
                    else if (qualityDefinition.QualityFunction.QualityFunctionName == "Timeout")
                    {
                        WriteLine("if (_qaqc_state_" + qualityDefinition.ID.ToString().Replace("-", string.Empty) +
                                  ".CheckValue(currentValue.Timestamp, true))", 6);
                    }
                    else if (qualityDefinition.QualityFunction.QualityFunctionName == "NMEACheck")
                    {
                        WriteLine("if (_qaqc_state_" + qualityDefinition.ID.ToString().Replace("-", string.Empty) +
                                  ".CheckValue(currentValue))", 6);
                    }
                    else
                    {
                        var returnId = string.Empty;
                        
                        // Builds named arguments for the _calc_ call and a plain value expression
                        // for built-in checks. TimeoutDuration inputs are passed as 0 and Message
                        // inputs as currentValue. For example, a Custom definition with DataField
                        // a (model X) and TimeoutDuration b gives "_calc_ID(a: _data_X.Value, b:
                        // 0)". A built-in function with one DataField gives
                        // CheckValue(_data_X.Value).
                        foreach (var parameter in qualityDefinition.QualityParameters)
                        {
                            var category = parameter.BaseModel;

                            if (category.BaseModelType == QualityInputCategories.DataField 
                                || category.BaseModelType == QualityInputCategories.TimeoutDuration
                                || category.BaseModelType == QualityInputCategories.QualityDataField)
                            {
                                var dataValue = "_data_" + parameter.BaseModel.BaseModelId.ToString().Replace("-", string.Empty);

                                if (category.BaseModelType == QualityInputCategories.TimeoutDuration)
                                {
                                    newValueBaseIdValue += dataValue + ".Timestamp"; //This is added in via timer code.
                                    calcId += parameter.ParameterName + ": 0"; 
                                    
                                    returnId += "0";
                                }
                                else
                                {
                                    newValueBaseIdValue += dataValue + ".Timestamp"; //This is added in via timer code.
                                    calcId += parameter.ParameterName + ": " + dataValue + ".Value";
                                    returnId += dataValue + ".Value";
                                }

                                if (++cnt < qualityDefinition.QualityParameters.Count())
                                {
                                    calcId += ", ";
                                    newValueBaseIdValue += ", ";
                                }
                            }
                            else if (category.BaseModelType == QualityInputCategories.Message)
                            {
                                string dataValue = "_data_" + parameter.BaseModel.BaseModelId.ToString().Replace("-", string.Empty);

                                calcId += parameter.ParameterName + ": currentValue";
                                newValueBaseIdValue += dataValue + ".Timestamp";

                                if (++cnt < qualityDefinition.QualityParameters.Count())
                                {
                                    calcId += ", ";
                                    newValueBaseIdValue += ", ";
                                }
                            }
                        }

                        calcId += ")";
                        // Custom results come from the _calc_ method, and the state receives its
                        // QualitySeverities value.
                        if (qualityDefinition.QualityFunctionId == (int)QualityFunctions.Custom)
                        {
                            var resultId = "_result_" + qualityDefinition.ID.ToString().Replace("-", string.Empty);

                            WriteLine("var " + resultId + " = " + calcId + ";", 6);

                            WriteLine("if (_qaqc_state_" + qualityDefinition.ID.ToString().Replace("-", string.Empty) +
                                      ".CheckValue(" + resultId + "))", 6);
                        }
                        else
                        {
                            WriteLine("if (_qaqc_state_" + qualityDefinition.ID.ToString().Replace("-", string.Empty) +
                                      ".CheckValue(" + returnId + "))", 6);
                        }
                    }

                    OpenSection(6);

                    // Maps each input field's GUID to its current value text. ProcessMessage
                    // receives this map as the trigger data fields.
                    WriteLine("var triggerDataFieldDefIds = new ConcurrentDictionary<Guid, string>();", 7);
                    // Timeout and Sync get an empty map.
                    if (qualityDefinition.QualityFunction.QualityFunctionName != "Timeout" && qualityDefinition.QualityFunction.QualityFunctionName != "Sync")
                    {
                        foreach (var parameter in qualityDefinition.QualityParameters)
                        {
                            var category = parameter.BaseModel;

                            if (category.BaseModelType == QualityInputCategories.DataField 
                                || category.BaseModelType == QualityInputCategories.TimeoutDuration
                                || category.BaseModelType == QualityInputCategories.QualityDataField)
                            {
                                var dataValue = "_data_" + parameter.BaseModel.BaseModelId.ToString().Replace("-", string.Empty);
                                var guid = "_guid_" + parameter.BaseModel.BaseModelId.ToString().Replace("-", string.Empty);

                                // TryAdd ignores a key that is already present, so a field used by
                                // two parameters appears once.
                                WriteLine("triggerDataFieldDefIds.TryAdd(" +  guid + ", " + dataValue + ".Value.ToString());", 7);
                            }
                        }
                    }

                    WriteLine("severity = _qaqc_state_" + qualityDefinition.ID.ToString().Replace("-", string.Empty) + ".GetSeverity();", 7);
                    newValueBaseIdValue = "currentValue.Timestamp;";
                    // Results take the triggering message's timestamp.
                    WriteLine("timeStamp = " + newValueBaseIdValue, 7);
                    WriteLine();
                  
                    foreach (var resultDataField in qualityDefinition.QualityResultDataFieldDefs)
                    {
                        baseIdValueObject = "_data_" + resultDataField.ID.ToString().Replace("-", string.Empty);
                        WriteLine(baseIdValueObject + " = new IntegerObservation(SourceIdFactory.Unknown(), timeStamp, (int)severity);", 7);
                    }
             
                    WriteLine();

                    GenerateQAQCLogMessage(qualityDefinition, true);

                    var id2 = "_guid_" + qualityDefinition.ID.ToString().Replace("-", string.Empty);
                    // Unlike the timer handlers, this call passes the raw message value, the
                    // message's own GUID and the filled trigger map.
                    WriteLine(qaqcId + ".ProcessMessage(ref rawMessage, (int)severity, " + qualityDefinition.QualityFunctionId + ", \"" +
                              qualityDefinition.DisplayName + "\", " + id2 + ", currentValue.AsValueString, " + qaqcMessageGuid + ", triggerDataFieldDefIds, " + qaqcId +
                              ".LastMessageId, timeStamp, false);", 7);

                    CloseSection(6);
                    WriteLine();

                    WriteLine("} catch (Exception exDerived) {", 5);
                    WriteLine();
                    WriteLine("_Logger.Error(exDerived, \"QAQC-DERIVED ERROR:  {0} ---- {1}\", currentValue.Timestamp.ToString(CultureInfo.InvariantCulture), exDerived.Message);", 6);
                    WriteLine("} ", 5);
                }

                // Closes the evaluation lock, then the handler body.
                CloseSection(4);

                CloseSection(3);

                WriteLine();
            }
            
        }

        /// <summary>
        /// Turns a severity ID into the matching enum member as C# text: 3 gives Error, 2 gives
        /// Warning, and every other value gives Normal.
        /// </summary>
        private string GetSeverity(int severity)
        {
            switch (severity)
            {
                case 3:
                    return "QualitySeverities.Error";

                case 2:
                    return "QualitySeverities.Warning";

                default:
                    return "QualitySeverities.Normal";
            }
        }

        /// <summary>
        /// Writes a statement that builds rawMessage as "$QAQC" followed by comma-separated values
        /// and a newline. Result fields come first in DataFieldPosition order, then DataField
        /// parameters in DisplayOrder, each rounded when a NumericPrecision is set. For example,
        /// result R without precision and field D with precision 2 give: rawMessage = "$QAQC" + ","
        /// +  _data_R.Value + "," + Math.Round( _data_D.Value,2) + "\n";
        /// </summary>
        private void GenerateQAQCLogMessage(QualityDefinition qualityDefinition, bool useLocal)
        {
            var logPrefix = "$QAQC";

            var namedModelParameters = (from param in qualityDefinition.QualityResultDataFieldDefs
                                        orderby param.DataFieldPosition
                                        select param).ToList();

            var qaqcModelParameters = (from param in qualityDefinition.QualityParameters
                                       orderby param.DisplayOrder
                                       select param).ToList();

            // One slot for the prefix plus one per result field and per DataField parameter. The
            // second loop below applies the same DataField filter, so the number of entries filled
            // matches the size.
            var writeArray = new string[namedModelParameters.Count + (from p in qaqcModelParameters where
                p.BaseModel.BaseModelType == QualityInputCategories.DataField select p).ToList().Count + 1];

            writeArray[0] = "rawMessage = \"" + logPrefix + "\"";

            var cnt = 0;
            foreach (var nmp in namedModelParameters)
            {
                cnt = cnt + 1;
                var tempString = " _data_" + nmp.ID.ToString().Replace("-", string.Empty) + ".Value";
                if (nmp.NumericPrecision == null)
                {
                    writeArray[cnt] = tempString;
                }
                else
                {
                    writeArray[cnt] = "Math.Round(" + tempString + "," + nmp.NumericPrecision + ")";
                }
                
            }

            foreach (var qmp in qaqcModelParameters)
            {
                var tempString = " _data_" + qmp.BaseModel.BaseModelId.ToString().Replace("-", string.Empty) + ".Value";
                if (qmp.BaseModel.BaseModelType == QualityInputCategories.DataField)
                {
                    cnt = cnt + 1;
                    if (qmp.BaseModel.NumericPrecision == null)
                        writeArray[cnt] = tempString;
                    else
                        writeArray[cnt] = "Math.Round(" + tempString + "," + qmp.BaseModel.NumericPrecision + ")";
                }
            }

            // Joining with the text + "," + puts a comma literal between the values in the
            // generated expression.
            var logMessage = String.Join(" + \",\" + ", writeArray);

            logMessage += " + \"\\n";

            logMessage += "\";";

            WriteLine(logMessage, 7);
        }


        /// <summary>
        /// True when any of the definitions has a parameter whose base model ID equals the field's
        /// ID. An empty list gives false.
        /// </summary>
        private bool IsUsedWithinCalculation(DataFieldDefinitionModel baseField,
            List<QualityDefinition> qualityDefinitions)
        {

            return
                qualityDefinitions.Any(
                    calculationModel =>
                        calculationModel.QualityParameters.Any(x => x.BaseModel.BaseModelId.Equals(baseField.ID)));
        }

        /// <summary>
        /// Same test as the overload above, taking the ID directly.
        /// </summary>
        private bool IsUsedWithinCalculation(Guid id,
         List<QualityDefinition> qualityDefinitions)
        {
            return
                qualityDefinitions.Any(calculationModel =>
                                          calculationModel.QualityParameters.Any(x =>
                                                                                     x.BaseModel.BaseModelId.Equals(id)));
        }



        /// <summary>
        /// Writes the generated Dispose. It unsubscribes every base message handler, then
        /// unsubscribes and stops each Timesource timer. The timers come from the
        /// QualityDefinitionsToConstruct keys, the same ones the constructor set up.
        /// </summary>
        private void GenerateDisposeFunctions(QAQCEvaluator evaluator)
        {
            WriteLine("public void Dispose()", 3);
            OpenSection(3);

            foreach (var baseField in evaluator.BaseFieldMessages)
            {
                var messageId = "_message_" + baseField.ID.ToString().Replace("-", string.Empty);
                // Throws in the generated code when AddBaseMessage never stored this message. The
                // outer Dispose catches and logs that.
                WriteLine($"{messageId}.MessageUpdated -= OnChanged{messageId};", 5);
            }

            foreach (var messageToConstruct in evaluator.QualityDefinitionsToConstruct)
            {
                var message = messageToConstruct.Key;

                if (message is QualityDefinition && ((QualityDefinition) message).QualityFunction.QualityFunctionId == (int)QualityFunctions.Timesource)
                {
                    var qaqaDef = (QualityDefinition) message;

                    var timerId = qaqaDef.ID.ToString().Replace("-", string.Empty);

                    var qaqcStateId = "_timer_" + timerId;
                    WriteLine($"{qaqcStateId}.Elapsed -= OnTimerElapsed_{timerId};", 4);
                    WriteLine($"{qaqcStateId}.Stop();", 4);
                }
            }

            CloseSection(3);
        }

        public void PrintSourceCode(string filename)
        {
        }
    }
}
