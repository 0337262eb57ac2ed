/*
 * Holds the naming and units metadata used to describe a data field as a variable.
 * FromDataFieldDefinition is an instance method that ignores its own instance and returns a new
 * object built only from the definition.
 */
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using System.Collections.Concurrent;

namespace CALLAREL.Parsing
{
    public class VariableInfo
    {
        public string Comment { get; private set; }
        public string Id { get; private set; }
        public string Name { get; private set; }
        public string LongName { get; private set; }
        public string Units { get; private set; }
        public VariableInfo FromDataFieldDefinition(DataFieldDefinitionModel definitionModel)
        {
            return new VariableInfo()
            {
                Comment = string.IsNullOrEmpty(definitionModel.Comment) ? "" :
                definitionModel.Comment,
                Id = definitionModel.ID.ToString(),
                Name = definitionModel.Name,
                LongName = definitionModel.DisplayName,
                Units = definitionModel.Units.SelectedRefModel.IsOtherItem ?
                definitionModel.Units.UserEnteredValue : definitionModel.Units.SelectedRefModel.Name, //for now, netcdf conversion  changes 'other' to the user entered value for the variable units.
            };
        }
    }
}
