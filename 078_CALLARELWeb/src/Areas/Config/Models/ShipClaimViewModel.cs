/*
 * One ship row, with flags for holding a claim and for being the current ship.
 */
namespace CALLAREL.Web.Areas.Config.Models
{
    public class ShipClaimViewModel
    {
        public int ShipID { get; set; }

        public string ShipName { get; set; }

        public bool HasClaim { get; set; }

        public bool IsCurrentShip { get; set; }
    }
}
