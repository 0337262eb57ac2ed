/*
 * Holds one calculation parameter as a record of internal auto-properties: identifiers tying it to
 * a message definition, a data field definition and a category, naming and display fields, and
 * flags for series and compute-on-update. Neither constructor sets any property, so every value
 * comes from assignments made after construction.
 */
using NLog.Fluent;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using System;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;

namespace CALLAREL.ElroDor.Repositories_EF
{
    class CalcParameterConnector
    {

        
        
        /// <summary>
        /// Leaves every property at its default: Guid.Empty for the ids, null strings, zero shorts,
        /// false flags and null for the nullable ints.
        /// </summary>
        public CalcParameterConnector() { 
        }


        public CalcParameterConnector(ReferenceModel model, int id)
        {
            var currKwFunctions = model.CalculationFunctionParameters;
            var temp = currKwFunctions[id].ParameterDisplayName;
        }


        internal Guid CalculationParameterID
        {
            get;
            set;
        }

        internal Guid MessageDefinitionID
        {
            get;
            set;
        }

        internal Guid DatafieldDefID
        {
            get;
            set;
        }

        internal string ParameterName
        {
            get;
            set;
        }

        internal string ParameterDisplayName
        {
            get;
            set;
        }
        
        internal short DataFieldPosition
        {
            get;
            set;
        }

        internal bool IsSeries
        {
            get;
            set;
        }

        internal bool IsComputeOnUpdate
        {
            get;
            set;
        }

        internal short DisplayOrder
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so a parameter can have no function parameter link; null here is distinct from
        /// zero, as it is for the two ints below.
        /// </summary>
        internal int? FunctionParameterId
        {
            get;
            set;
        }

        internal int? ParameterPosition
        {
            get;
            set;
        }


        internal int? DataFieldCatId
        {
            get;
            set;
        }
        



    }
}
