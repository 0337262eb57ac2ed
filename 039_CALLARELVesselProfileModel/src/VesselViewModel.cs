/*
 * Mirrors VesselModel for views under the names InfoVM, ContactVM and LayoutVM, plus an
 * isDalmeliaVessel flag that starts true. The mast photo set is exposed as IEnumerable, so callers
 * can assign any sequence, but that type offers no Add. The constructor fills every member the
 * same way VesselModel does, so a new instance holds no nulls.
 */
using System.Collections.Generic;

namespace CALLAREL.VesselProfileModel
{
    public class VesselViewModel
    {
        public int ShipID { get; set; }
        public bool isDalmeliaVessel { get; set; }
        public VesselInformation InfoVM { get; set; }
        public ContactInfo ContactVM { get; set; }
        public VesselLayout LayoutVM { get; set; }
        public PhotoAndFile SideViewPhotoFile { get; set; }
        public PhotoAndFile SideViewSchematicFile { get; set; }
        public PhotoAndFile TopViewSchematicFile { get; set; }
        public PhotoAndFile BowSternViewSchematicFile { get; set; }

        public IEnumerable<PhotoAndFile> MastInstrumentPhotoSet { get; set;  }
        public VesselViewModel()
        {
            isDalmeliaVessel = true;
                InfoVM = new VesselInformation();
                ContactVM = new ContactInfo();
                LayoutVM = new VesselLayout();
                SideViewPhotoFile = new PhotoAndFile(VesselFileType.SideViewPhotoFile);
                SideViewSchematicFile = new PhotoAndFile(VesselFileType.SideViewSchematicFile);
                TopViewSchematicFile = new PhotoAndFile(VesselFileType.TopViewSchematicFile);
                BowSternViewSchematicFile = new PhotoAndFile(VesselFileType.BowSternViewSchematicFile);
                MastInstrumentPhotoSet = new List<PhotoAndFile>();
        }
    }
}
