/*
 * Describes a calculation parameter that may be tied to a data field definition. Base field names,
 * the units symbol and the units type name are read from that definition whenever one is attached,
 * and otherwise come from values set directly. Each read made while a definition is attached
 * overwrites the stored backing value, so that derived value then stays even if the definition is
 * later removed. Equals and GetHashCode use the Guid, definition id, name, position and two flags.
 * GetCopy clones every property under a new Guid.
 */
using System;
using CALLAREL.CFEModel.Infrastructure;
using System.ComponentModel.DataAnnotations;
using System.Web.Script.Serialization;

namespace CALLAREL.CFEModel.Models
{
    public class CalculationParameterModel
    {
        #region Member Vars

        private string _unitsSymbol;
        private string _unitsTypeName;
        private int _unitsTypeId;

        private string _baseFieldDisplayName;
        private string _baseFieldSystemName;
        #endregion

        #region Constructors

        public CalculationParameterModel()
        {
            ParameterName = string.Empty;
            // Every instance starts with a unique Guid. Because Equals compares it, two freshly
            // built parameters with identical settings are never equal.
            CalculationParameterID = Guid.NewGuid();
        }

        #endregion
        #region Class Properties

        public int? DataFieldCategoryID { get; set; }


        public Guid CalculationParameterID { get; set; }

        [UIHint("ParameterBaseDataFieldDefIdEditor")]
        public Guid ParameterBaseDataFieldDefId { get; set; }

        /// <summary>
        /// ScriptIgnore keeps the definition object out of JavaScriptSerializer output. The derived
        /// name and units properties below are still public and can carry its values.
        /// </summary>
        [ScriptIgnore]
        public DataFieldDefinitionModel ParameterBaseDataFieldDef { get; set; }

        public string BaseFieldDisplayName
        {
            get
            {
                // Reading with a definition attached stores its display name in the backing field,
                // replacing any value set earlier.
                if (ParameterBaseDataFieldDef != null)
                {
                    _baseFieldDisplayName = ParameterBaseDataFieldDef.DisplayName;
                }
                return _baseFieldDisplayName;
            }
            set
                { _baseFieldDisplayName = value; }
        }

        public string BaseFieldSystemName
        {
            get
            {
                if (ParameterBaseDataFieldDef != null)
                {
                    _baseFieldSystemName = ParameterBaseDataFieldDef.Name;
                }
                return _baseFieldSystemName;
            }
            set
            { _baseFieldSystemName = value; }
        }


        [IncludeInSearch(false, "Calculation Parameters")]
        public string ParameterName { get; set; }

        [IncludeInSearch(false, "Calculation Parameters")]
        public string ParameterDisplayName { get; set; }

        public short DataFieldPosition { get; set; }

        public bool IsSeries { get; set; }

        public bool IsDataField { get; set; }

        public bool IsComputeOnUpdate { get; set; }

        public short DisplayOrder { get; set; }

        public int? FunctionParameterId { get; set; }

        public int? ParameterPosition { get; set; }

 

        /// <summary>
        /// Returns the units symbol displayed for the calculation parameter.  
        /// <remarks>If a DataFieldDefinition related ot the calculation parameter is avaliable, this method returns the units specified there.  
        /// Otherwise the setter must be used to set a specific value</remarks>
        /// </summary>
        public string UnitsSymbol
        {
            get
            {
                // The ?. guards only the definition, so its Units must be non-null. If the
                // selected model is not a UnitsModel, the stored symbol is returned unchanged.
                var units = ParameterBaseDataFieldDef?.Units.SelectedRefModel as UnitsModel;
                if (units != null)
                {
                    _unitsSymbol = units.Symbol;
                }
                return _unitsSymbol;
            }
            set
            {
                _unitsSymbol = value;
            }
        }

        public string UnitsTypeName
        {
            get
            {
                var units = ParameterBaseDataFieldDef?.Units.SelectedRefModel as UnitsModel;
                if (units != null)
                {
                    // UnitsType must be non-null once a UnitsModel is found, or this read throws.
                    _unitsTypeName = units.UnitsType.Name;
                }
                return _unitsTypeName;
            }
            set
            {
                _unitsTypeName = value;
            }
        }

        /// <summary>
        /// Unlike the symbol and type name, this is never derived from the definition; it returns
        /// only what was set.
        /// </summary>
        public int UnitsTypeId
        {
            get
            {
                return _unitsTypeId;
            }
            set
            {
                _unitsTypeId = value;
            }
        }

        #endregion

        #region Class Methods


        /// <summary>
        /// DisplayOrder, IsDataField, ParameterDisplayName, FunctionParameterId and the units
        /// values do not affect equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Check for null values and compare run-time types.
            if (!(obj is CalculationParameterModel))
                return false;
            else if (Object.ReferenceEquals(this, obj))
                return true;
            else if (this == null || obj == null)
                return false;
            else
                return (CalculationParameterID == (obj as CalculationParameterModel).CalculationParameterID &&
                        ParameterBaseDataFieldDefId == (obj as CalculationParameterModel).ParameterBaseDataFieldDefId &&
                        ParameterName == (obj as CalculationParameterModel).ParameterName &&
                        DataFieldPosition == (obj as CalculationParameterModel).DataFieldPosition &&
                        IsSeries == (obj as CalculationParameterModel).IsSeries &&
                        IsComputeOnUpdate == (obj as CalculationParameterModel).IsComputeOnUpdate);
        }


        public override int GetHashCode()
        {
            if (this == null)
                return 0;
            else
            {
                // The six hashes are combined with XOR. Since bool hashes are 1 for true and 0 for
                // false, IsSeries and IsComputeOnUpdate both true contribute 1 ^ 1 = 0, the same
                // as both false.
                int hashID = CalculationParameterID.GetHashCode();
                int hashDataFieldDefID = ParameterBaseDataFieldDefId.GetHashCode();
                int hashName = ParameterName == null ? 0 : ParameterName.GetHashCode();
                int hashPosition = DataFieldPosition.GetHashCode();
                int hashSeries = IsSeries.GetHashCode();
                int hashComputeOnUpdate = IsComputeOnUpdate.GetHashCode();
                // DisplayOrder is not part of Equals, so it is kept out of the combined hash.
                return hashID ^ hashDataFieldDefID ^ hashName ^ hashPosition ^ hashSeries ^ hashComputeOnUpdate;
            }
        }

        public CalculationParameterModel GetCopy()
        {
            var copy = new CalculationParameterModel();
            copy.CalculationParameterID = Guid.NewGuid();
            copy.ParameterBaseDataFieldDefId = this.ParameterBaseDataFieldDefId;
            copy.ParameterBaseDataFieldDef = this.ParameterBaseDataFieldDef;
            // These read the getters, so the copy's backing fields receive the definition's
            // current names when one is attached.
            copy.BaseFieldDisplayName = this.BaseFieldDisplayName;
            copy.BaseFieldSystemName = this.BaseFieldSystemName;
            copy.ParameterName = this.ParameterName;
            copy.ParameterDisplayName = this.ParameterDisplayName;
            copy.DataFieldPosition = this.DataFieldPosition;
            copy.IsSeries = this.IsSeries;
            copy.IsDataField = this.IsDataField;
            copy.IsComputeOnUpdate = this.IsComputeOnUpdate;
            copy.DisplayOrder = this.DisplayOrder;
            copy.FunctionParameterId = this.FunctionParameterId;
            copy.ParameterPosition = this.ParameterPosition;
            // The symbol and type name are likewise taken from the getters and stored in the
            // copy's backing fields, so the copy keeps them even without the definition.
            copy.UnitsSymbol = this.UnitsSymbol;
            copy.UnitsTypeName = this.UnitsTypeName;
            copy.UnitsTypeId = this.UnitsTypeId;
            copy.ParameterPosition = this.ParameterPosition;
            copy.DataFieldCategoryID = this.DataFieldCategoryID;
            return copy;
        }
        #endregion
    }
}
