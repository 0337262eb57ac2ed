/*
 * Groups one institution and five contact slots (two technicians and three points of contact) for
 * a vessel profile; the constructor fills every slot with an empty object, so no slot is null and
 * all strings start empty.
 */
namespace CALLAREL.VesselProfileModel
{ 
    public class ContactInfo
    {
        public Institution HomeInstitution { get; set; }
        public PointOfContact Technician1 { get; set; }
        public PointOfContact Technician2 { get; set; }
        public PointOfContact PrimaryPOC { get; set; }
        public PointOfContact AlternatePOC1 { get; set; }
        public PointOfContact AlternatePOC2 { get; set; }

        public ContactInfo()
        {
            HomeInstitution = new Institution();
            Technician1 = new PointOfContact();
            Technician2 = new PointOfContact();
            PrimaryPOC = new PointOfContact();
            AlternatePOC1 = new PointOfContact();
            AlternatePOC2 = new PointOfContact();
        }
    }
}
