/*
 * Holds one argument given to a calculation function parameter: its value, its units and a
 * text/value selector. Assigning FunctionParameter or Units copies several of their fields into
 * flat properties, which stay as they were last copied even if the reference is later replaced by
 * null. Equality and hashing combine the argument Guid, parameter identity, value text and units
 * ID. GetCopy produces an equivalent argument under a new Guid, so a copy never equals its source.
 */
using System;
using System.ComponentModel.DataAnnotations;
using NLog;
using CALLAREL.CFEModel.Infrastructure;

namespace CALLAREL.CFEModel.Models
{
    public class CalculationFunctionArgumentModel 
    {
        #region Member Vars
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private CalculationFunctionParameterModel _functionParameter;
        private UnitsModel _units;
        #endregion
        #region Class Properties

        public Guid CalcFunctionArgumentID { get; set; }

        [IncludeInSearch(false, "Calculation Function Arguments")]
        public CalculationFunctionParameterModel FunctionParameter
        {
            get
            {
                return _functionParameter;
            }
            set
            {
                // A null value clears only the reference; the flat FunctionParameter* properties
                // keep whatever they held before.
                _functionParameter = value;
                if (_functionParameter != null)
                {
                    FunctionParameterName = _functionParameter.Name;
                    FunctionParameterDisplayName = _functionParameter.ParameterDisplayName;
                    FunctionParameterId = _functionParameter.ID;
                    FunctionParameterIsDataField = _functionParameter.IsDataField;
                    FunctionParameterParameterPosition = _functionParameter.ParameterPosition;
                }
            }
        }

        [IncludeInSearch(false, "Calculation Function Arguments")]
        public string ArgumentValue { get; set; }

        public ArgumentModel ArgumentSelector { get; set; }

        [IncludeInSearch(false, "Calculation Function Arguments")]
        public UnitsModel Units
        {
            get
            {
                return _units;
            }
            set
            {
                // As with FunctionParameter, assigning null leaves every flat units property
                // unchanged.
                _units = value;
                if (_units != null)
                {
                    UnitsSymbol = _units.Symbol;
                    // UnitsType must be non-null here; otherwise this line throws and the type id,
                    // units symbol, units id and units name are not copied.
                    FunctionParameterUnitsTypeName = _units.UnitsType.Name;
                    FunctionParameterUnitsTypeId = _units.UnitsType.ID;
                    // The same symbol is stored in both UnitsSymbol and
                    // FunctionParameterUnitsSymbol.
                    FunctionParameterUnitsSymbol = _units.Symbol;
                    FunctionParameterUnitsId = _units.ID;
                    FunctionParameterUnitsName = _units.Name;
                }
            }
        }

        public int FunctionParameterId { get; set; }

        public string FunctionParameterName { get; set; }

        public string FunctionParameterDisplayName { get; set; }

        public bool FunctionParameterIsDataField { get; set; }

        public string UnitsSymbol { get; set; }

        public string FunctionParameterUnitsTypeName { get; set; }

        public string FunctionParameterUnitsName { get; set; }

        public int FunctionParameterUnitsId { get; set; }

        public int FunctionParameterUnitsTypeId { get; set; }

        public string FunctionParameterUnitsSymbol { get; set; }

        public int FunctionParameterParameterPosition { get; set; }

        #endregion
        #region Class Methods

        /// <summary>
        /// Equality is decided by the argument Guid, the parameter ID, the value text and the units
        /// ID. A null parameter or null units on both sides counts as a match, because the lifted
        /// ?. comparison of two nulls is true.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Check for null values and compare run-time types.
            if (!(obj is CalculationFunctionArgumentModel))
                return false;
            else if (Object.ReferenceEquals(this, obj))
                return true;

            else if (this == null || obj == null)
                return false;
            else
                return (CalcFunctionArgumentID == (obj as CalculationFunctionArgumentModel).CalcFunctionArgumentID &&
                        FunctionParameter?.ID == (obj as CalculationFunctionArgumentModel).FunctionParameter?.ID &&
                        ArgumentValue == (obj as CalculationFunctionArgumentModel).ArgumentValue &&
                        Units?.ID == (obj as CalculationFunctionArgumentModel).Units?.ID);
        }

        public override int GetHashCode()
        {
            if (this == null)
                return 0;
            else
            {

                // Any exception while hashing is logged, and 0 is returned instead of the
                // exception propagating.
                try
                {
                    int hashCalcFunctionArgumentID = CalcFunctionArgumentID.GetHashCode();
                    // This uses the flat FunctionParameterId, which the FunctionParameter setter
                    // fills, rather than reading the reference itself.
                    int hashFunctionParameterId = FunctionParameterId.GetHashCode();
                    int hashArgumentValue = ArgumentValue == null ? 0 : ArgumentValue.GetHashCode();
                    int hashUnits = Units == null ? 0 : Units.ID.GetHashCode();
                    
                    // The four hashes are combined with XOR. For example, a null value and null
                    // units each contribute 0, leaving just the Guid hash XOR the parameter-id
                    // hash.
                    return hashCalcFunctionArgumentID ^ hashFunctionParameterId ^ hashArgumentValue ^ hashUnits;
                }
                catch(Exception ex)
                {
                    Logger.Error(ex, "CalculationFunctionArgumentModel.GetHashCode error: ");
                    return 0;
                }
            }
        }

        /// <summary>
        /// The copy shares the same parameter and units objects with this instance. Assigning them
        /// through the setters refills the flat fields, and the lines that follow then copy
        /// selected flat values from this instance over them.
        /// </summary>
        public CalculationFunctionArgumentModel GetCopy()
        {
            var copy = new CalculationFunctionArgumentModel();
            // A fresh Guid makes the copy unequal to its source, since Equals compares
            // CalcFunctionArgumentID.
            copy.CalcFunctionArgumentID = Guid.NewGuid();
            copy.FunctionParameter = this.FunctionParameter;
            copy.ArgumentValue = this.ArgumentValue;
            copy.Units = this.Units;
            copy.FunctionParameterDisplayName = this.FunctionParameterDisplayName;
            copy.FunctionParameterParameterPosition = this.FunctionParameterParameterPosition;
            copy.FunctionParameterUnitsTypeName = this.FunctionParameterUnitsTypeName;
            copy.UnitsSymbol = this.UnitsSymbol;
            copy.FunctionParameterName = this.FunctionParameterName;

            return copy;
        }

        #endregion
    }

    /// <summary>
    /// A plain text and value pair. An argument holds one as ArgumentSelector, which Equals,
    /// GetHashCode and GetCopy all ignore.
    /// </summary>
    public class ArgumentModel
    {
        public string Text { get; set; }
        public string Value { get; set; }
    }
    }
