/*
 * Unit of measure reference data: a symbol, aliases, a units type and standard data field
 * categories, all set only inside this class through Load.
 */
using System.Collections.Generic;

namespace CALLAREL.CFEModel.Models
{
    public class UnitsModel : UERefModel
    {
        public string Symbol { get; private set; }
        public string Aliases { get; private set; }

        public RefModel UnitsType { get; private set; }
        
        public IEnumerable<RefModel>  StandardDataFieldCats { get; private set; }
        
        public void Load(int id, string name, string description, bool isOtherItem, string symbol, string aliases, RefModel unitsType, IEnumerable<RefModel> standardDataFieldCats)
        {
            // Passes the ID, name, description and isOtherItem flag to the inherited overload
            // before setting this class's own fields.
            Load(id, name, description, isOtherItem);
            Symbol                = symbol;
            Aliases               = aliases;

            UnitsType             = unitsType;            
            StandardDataFieldCats = standardDataFieldCats;
        }
    }
}
