/*
 * Models a quality definition: its function, the function's arguments, the input parameters,
 * alerts, expression and produced data fields. It is built empty, from an id and ship with a
 * chosen function, or from a quality_definition row resolved against a DeviceConfigurationModel,
 * which the parameters use to find what they point at. The row constructor splits the stored
 * expression into error and warning conditions and links each data field both ways through
 * Relationships. Equals and GetHashCode include the child lists.
 */
using System;
using System.Collections.Generic;
using CALLAREL.LORRAZO.DAL;
using System.Linq;
using CALLAREL.CFEModel.Models;

namespace CALLAREL.QAQCModel.Definitions
{
    public class QualityDefinition : MessageDefinitionModel
    {
        #region Members

        private string _qualityExpression;

        private string _qualityExpressionWarning;
        private string _qualityExpressionError;

        #endregion

        #region Properties

        public QualityDefinition()
        {
            // An empty definition uses Guid.Empty as both its own id and base ID.
            QualityDefinitionId = ID = Guid.Empty;
            QualityFunctionId = 0;
            QualityFunctionArguments = new List<QualityFunctionArgument>();
            QualityParameters = new List<QualityParameter>();
            QualityAlerts = new List<QualityAlert>();
            var qualityDataField = new QualityDatafield();
            // Linking before the list is built gives the starting data field its Owner/OwnedBy
            // pair with this definition.
            AddQualityResultDataFieldDef(qualityDataField);
            QualityDatafields = new List<QualityDatafield>() { qualityDataField };
            IsValidated = true;
        }

        public QualityDefinition(Guid id, int shipId, int functionId = (int)QualityFunctions.Unknown)
        {
            QualityDefinitionId = ID = id;
            QualityFunctionId = functionId;
            QualityFunction = new QualityFunction() { QualityFunctionId = functionId };
            QualityFunctionArguments = new List<QualityFunctionArgument>();
            QualityParameters = new List<QualityParameter>();
            QualityAlerts = new List<QualityAlert>();
            ShipID = shipId;
            var qualityDataField = new QualityDatafield() { QualityDefinitionId = id, ShipID = shipId };
            // These data fields only join the list; unlike the other two constructors, no
            // relationship is made here.
            QualityDatafields = new List<QualityDatafield>() { qualityDataField };

            // A Timesource definition starts with two data fields, any other function with one.
            if (functionId == (int)QualityFunctions.Timesource)
            {
                qualityDataField = new QualityDatafield() { QualityDefinitionId = id, ShipID = shipId };
                QualityDatafields.Add(qualityDataField);
            }

            IsLogged = true;
            IsEnabled = true;
            DisplayName = string.Empty;
            IsValidated = true;
        }

        public QualityDefinition(quality_definition q, DeviceConfigurationModel config)
        {
            // With no config the constructor stops here, so every property declared in this class
            // keeps its default and the collections stay null.
            if (config == null) return;

            QualityDefinitionId = ID = q.quality_definition_id;
            QualityFunctionId = q.quality_function_id;
            QualityFunction = new QualityFunction(q.quality_function);
            // Arguments sort by ParameterPosition, then by severity id, where a null severity id
            // sorts before any number.
            QualityFunctionArguments = q.quality_function_argument
                .Select(a => new QualityFunctionArgument(a))
                .OrderBy(p => p.ParameterPosition)
                .ThenBy(o => o.QualitySeverity.QualitySeverityId).ToList();
            IsLogged = q.is_logged;
            IsEnabled = q.is_enabled;
            DisplayName = q.display_name;
            IsSystem = q.is_system;
            ShipID = q.ship_id;
            QualityDefinitionId = q.quality_definition_id;
            ID = q.quality_definition_id;
            // Null becomes empty, so SplitEquation, which calls Contains on it, always gets a
            // string.
            QualityExpression = q.quality_expression ?? string.Empty;

            string warning, error;
            SplitEquation(QualityExpression, out warning, out error);
            QualityExpressionWarning = warning;
            QualityExpressionError = error;

            // Parameters follow their function parameter's position, with 0 for those that have no
            // function parameter.
            QualityParameters = q.quality_parameter
                .OrderBy(p => p.quality_function_parameter == null ? 0 : p.quality_function_parameter.quality_parameter_position).Select(parameter =>
            {
                // For a Custom function the parameter gets no function parameter id and shows its
                // own name; for any other function the display name comes from the function
                // parameter, which must then be loaded.
                var p = new QualityParameter(parameter, config)
                {
                    QualityFunctionParameterId = q.quality_function_id == (int)QualityFunctions.Custom ? null : parameter.quality_function_parameter_id,
                    ParameterDisplayName = q.quality_function_id == (int)QualityFunctions.Custom ? parameter.quality_parameter_name : parameter.quality_function_parameter.display_name
                };
                return p;
            }).ToList();
            // This replaces the function built above with one holding only name and id, the name
            // also serving as its expression.
            QualityFunction = new QualityFunction()
            {
                QualityFunctionName = q.quality_function.quality_function_name,
                QualityExpression = q.quality_function.quality_function_name,
                QualityFunctionId = q.quality_function_id
            };
            QualityDatafields = new List<QualityDatafield>();
            foreach (var d in q.quality_data_field_def.ToList())
            {
                var qualityDatafield = new QualityDatafield(d);
                // Each data field is linked before it joins the list, so
                // QualityResultDataFieldDefs also returns it.
                AddQualityResultDataFieldDef(qualityDatafield);
                QualityDatafields.Add(qualityDatafield);
            }
            IsValidated = true;
            Keywords = q.keywords;
            // Each alert row needs its quality_alert_type loaded, as the QualityAlert constructor
            // reads it.
            QualityAlerts = q.quality_alert.Select(a => new QualityAlert(a)).ToList();
        }

        public bool IsValidated { get; set; }

        public string DefinitionType
        {
            get { return IsSystem ? "System" : "User-Defined"; }
        }

        public bool IsSystem { get; set; }

        public List<QualityAlert> QualityAlerts { get; set; }

        public IEnumerable<QualityFunctionArgument> QualityFunctionArguments
        {
            get;
            set;
        }

        public IEnumerable<QualityParameter> QualityParameters
        {
            get;
            set;
        }

        public List<QualityDatafield> QualityDatafields { get; set; }

        public bool IsEquation { get; set; }

        public QualityFunction QualityFunction { get; set; }

        public string QualityExpression
        {
            get { return _qualityExpression ?? string.Empty; }
            set { _qualityExpression = value; }
        }

        public string QualityExpressionWarning
        {
            get { return _qualityExpressionWarning ?? string.Empty; }
            set { _qualityExpressionWarning = value; }
        }

        public string QualityExpressionError
        {
            get { return _qualityExpressionError ?? string.Empty; }
            set { _qualityExpressionError = value; }
        }

        /// <summary>
        /// Splits a conditional expression at the markers "? ERROR" and "? WARNING"; an absent
        /// condition comes back empty, and with neither marker both outputs are empty. The equation
        /// must not be null; the constructor passes QualityExpression, whose getter never returns
        /// null.
        /// </summary>
        public void SplitEquation(string equation, out string warning, out string error)
        {
            warning = string.Empty;
            error = string.Empty;

            // With both markers, error runs from index 1 to three characters before "? ERROR"; for
            // an equation starting "(A) ? ERROR" the marker is at 4, so error is "A". Warning
            // starts ten characters past "ERROR : ", ends two characters before the last "? ", and
            // is trimmed.
            if (equation.Contains("? WARNING") && equation.Contains("? ERROR"))
            {
                int errorIndex = equation.IndexOf("? ERROR");
                error = equation.Substring(1, errorIndex - 3);
                int warningIndex = equation.IndexOf("ERROR : ");
                int suffixIndex = equation.LastIndexOf("? ");
                warning = equation.Substring(warningIndex + 10, suffixIndex - warningIndex - 12).Trim();
            }
            else if (equation.Contains("? ERROR"))
            {
                // For "(x > 5) ? ERROR : OK" this gives "(x > 5)", and the check below strips one
                // pair of outer parentheses to leave "x > 5"; the warning-only case below works
                // the same way.
                error = equation.Substring(0, equation.IndexOf("? ERROR")).Trim();

                if (error.StartsWith("(") && error.EndsWith(")"))
                {
                    error = error.Substring(1, error.Length - 2);
                }

            }
            else if (equation.Contains("? WARNING"))
            {
                warning = equation.Substring(0, equation.IndexOf("? WARNING")).Trim();

                if (warning.StartsWith("(") && warning.EndsWith(")"))
                {
                    warning = warning.Substring(1, warning.Length - 2);
                }
            }
        }

        public Guid QualityDefinitionId { get; set; }

        public int QualityFunctionId { get; set; }

        public IEnumerable<QualityDatafield> QualityResultDataFieldDefs
        {
            get
            {
                // Each Owner relationship's model is cast to a data field, so a model of any other
                // type comes out as null; the query is lazy and reads Relationships only when
                // enumerated.
                var qualityDatafield =Relationships.Where(r => r.Type.Equals(RelationshipType.Owner))
                    .Select(r => r.RelatedConfigModel as QualityDatafield);
                return qualityDatafield;
            }
        }

        public void AddQualityResultDataFieldDef(QualityDatafield qualityResultDataFieldDef)
        {
            // A field already tied by any relationship with its ID, of whatever type, is skipped,
            // so a second call adds nothing.
            if (Relationships.Exists(r => r.RelatedConfigModel.ID == qualityResultDataFieldDef.ID)) return;

            AddQualityResultRelationships(qualityResultDataFieldDef);
        }

        private void AddQualityResultRelationships(QualityDatafield qualityResultDataFieldDef)
        {
            // An empty CalcResultName becomes "Calculated Field"; a null one stays null.
            var calcResultName = qualityResultDataFieldDef.CalcResultName == "" ? "Calculated Field" : qualityResultDataFieldDef.CalcResultName;
            // The field gets an OwnedBy entry pointing at this definition and this definition an
            // Owner entry pointing at the field, each checked first so neither side is duplicated.
            if (!qualityResultDataFieldDef.Relationships.Exists(r => r.RelatedConfigModel.ID == ID && r.Type == RelationshipType.OwnedBy))
            {
                qualityResultDataFieldDef.Relationships.Add(new RelationshipModel(this, RelationshipType.OwnedBy,
                    qualityResultDataFieldDef.DisplayOrder, calcResultName));
            }

            if (!Relationships.Exists(r => r.RelatedConfigModel.ID == qualityResultDataFieldDef.ID && r.Type == RelationshipType.Owner))
            {
                Relationships.Add(new RelationshipModel(qualityResultDataFieldDef, RelationshipType.Owner,
                    qualityResultDataFieldDef.DisplayOrder, calcResultName));
            }
        }
        #endregion

        #region Methods

        public override bool Equals(object y)
        {
            if (ReferenceEquals(this, y)) return true;
            if (ReferenceEquals(this, null) || ReferenceEquals(y, null)) return false;

            var x = y as QualityDefinition;

            if (x == null) return false;

            // The collections are compared in order with each item's Equals and must be non-null
            // on both sides.
            var isEqual = QualityFunctionId == x.QualityFunctionId &&
                          QualityExpression == x.QualityExpression &&
                          IsLogged == x.IsLogged && IsSystem == x.IsSystem &&
                          IsEnabled == x.IsEnabled && DisplayName == x.DisplayName &&
                          QualityDefinitionId == x.QualityDefinitionId &&
                          QualityFunctionArguments.SequenceEqual(x.QualityFunctionArguments) &&
                          QualityParameters.SequenceEqual(x.QualityParameters) &&
                          QualityAlerts.SequenceEqual(x.QualityAlerts) &&
                          QualityDatafields.SequenceEqual(x.QualityDatafields);

            return isEqual;
        }

        public override int GetHashCode()
        {
            if (ReferenceEquals(this, null)) return 0;

            var qualityDefIdHash = QualityDefinitionId.GetHashCode();
            var qualityFuncIdHash = QualityFunctionId.GetHashCode();
            var qualityExpHash = QualityExpression == null ? 0 : QualityExpression.GetHashCode();
            var displayNameHash = DisplayName == null ? 0 : DisplayName.GetHashCode();
            var isEnabledHash = IsEnabled.GetHashCode();
            var isLoggedHash = IsLogged.GetHashCode();
            var qualityParamHash = GetListHashCode(QualityParameters);
            var qualityFuncHash = GetListHashCode(QualityFunctionArguments);
            var qualityAlerts = GetListHashCode(QualityAlerts);
            var qualityDataFieldHash = GetListHashCode(QualityDatafields);
            var isSystemHash = IsSystem.GetHashCode();


            // Each XOR part comes from a member that Equals also compares.
            var hash = qualityDefIdHash ^ qualityFuncIdHash ^ qualityExpHash ^ displayNameHash ^ isEnabledHash ^ isLoggedHash ^
                       qualityParamHash ^ qualityFuncHash ^ qualityAlerts ^ qualityDataFieldHash ^ isSystemHash;

            return hash;
        }

        /// <summary>
        /// Order does not matter and a null list gives 0; items hashing 5 and 3 give 6, and two
        /// items with the same hash cancel to 0.
        /// </summary>
        private int GetListHashCode<T>(IEnumerable<T> list)
        {
            if (list == null) return 0;

            var hash = 0;

            foreach (var item in list)
                hash = hash ^ item.GetHashCode();

            return hash;
        }

        /// <summary>
        /// A new definition (new id) with this one's settings; the argument, parameter and alert
        /// lists are new lists holding the same items.
        /// </summary>
        public override ConfigModel GetCopy()
        {
            // The constructor supplies fresh data fields (two for Timesource) rather than this
            // definition's, and the QualityFunction object is shared with the copy, not copied.
            var copy = new QualityDefinition(Guid.NewGuid(), ShipID, QualityFunctionId);
            setConfigModelCopyProperties(this, copy);
            setMessageDefCopyProperties(this, copy);
            copy.QualityFunction = QualityFunction;
            copy.QualityExpression = QualityExpression;
            copy.QualityFunctionArguments = QualityFunctionArguments.ToList();
            copy.QualityParameters = QualityParameters.ToList();
            copy.QualityAlerts = QualityAlerts.ToList();
            copy.IsSystem = IsSystem;
            return copy;
        }

        public bool ValidateEquation()
        {
            // The check is handed to QualityDefinitionValidation with the display name, a list of
            // the parameters and the expression.
            var qualityValidationBizLogic = new QualityDefinitionValidation();
            return qualityValidationBizLogic.IsEquationValid(DisplayName, QualityParameters.ToList(), QualityExpression);
        }

        #endregion
    }
}
