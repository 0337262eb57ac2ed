/*
 * Holds ship reference data. ShipModel adds a ship code, a MOC and an optional decommission date
 * to the RefModel ID, name and description, and all of them are set through Load.
 * ShipCodeAliasModel is an immutable pair of a code and a ship ID.
 */
using CALLAREL.CFEModel.Interfaces;

namespace CALLAREL.CFEModel.Models
{
    public class ShipCodeAliasModel
    {
        public ShipCodeAliasModel(string shipCode, int shipID)
        {
            ShipCode = shipCode;
            ShipID = shipID;
        }

        public string ShipCode { get; }
        public int ShipID { get; }
    }

    public class ShipModel : RefModel
    {
        public string ShipCode { get; private set; }

        public MocModel MOC { get; private set; }

        public System.Nullable<System.DateTime> DecommissionedDate { get; private set; }

        /// <summary>
        /// True only for IDs below 1000: 999 gives true, 1000 gives false.
        /// </summary>
        public bool IsDALMELIAVessel => ID < 1000;

        public void Load(int id, string name, string description, string shipCode, MocModel moc, System.Nullable<System.DateTime> decommissionedDate)
        {
            Load(id, name, description);
            ShipCode           = shipCode;            
            MOC                = moc;
            DecommissionedDate = decommissionedDate;
        }
    }
}
