/*
 * Aggregates a full vessel profile: identity, contacts, layout, four single-file slots and a list
 * of mast photos. The constructor builds each part and types each file slot by its matching enum
 * member, so only the side view photo is image-only. It starts the mast photo list empty, so no
 * member of a new instance is null.
 */
using System.Collections.Generic;

namespace CALLAREL.VesselProfileModel
{

    public class VesselModel
    {
        public int ShipID { get; set; }
        public VesselInformation VInfo { get; set; }
        public ContactInfo Contact { get; set; }
        public VesselLayout VLayout { get; set; }
        public PhotoAndFile SideViewPhotoFile { get; set; }

        public PhotoAndFile SideViewSchematicFile { get; set; }
        public PhotoAndFile TopViewSchematicFile { get; set; }
        public PhotoAndFile BowSternViewSchematicFile { get; set; }

        public List<PhotoAndFile> MastInstrumentPhotoSet { get; set; }
        public VesselModel()
        {
            VInfo = new VesselInformation();
            VLayout = new VesselLayout();
            Contact = new ContactInfo();
            SideViewPhotoFile = new PhotoAndFile(VesselFileType.SideViewPhotoFile);
            SideViewSchematicFile = new PhotoAndFile(VesselFileType.SideViewSchematicFile);
            TopViewSchematicFile = new PhotoAndFile(VesselFileType.TopViewSchematicFile);
            BowSternViewSchematicFile = new PhotoAndFile(VesselFileType.BowSternViewSchematicFile);
            MastInstrumentPhotoSet = new List<PhotoAndFile>();
        }
    }
}
