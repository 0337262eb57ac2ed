/*
 * Holds five optional vessel dimensions in feet, shown under the labels in the Display attributes;
 * none carries a validation rule, and the constructor sets each to 1.0 so none starts null.
 */
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.VesselProfileModel
{
    public class VesselLayout
    {
        [Display(Name = "Length (ft)")]
        public double? Length_Overall { get; set; }

        [Display(Name = "Beam (ft)")]
        public double? Beam { get; set; }

        [Display(Name = "Freeboard (ft)")]
        public double? Freeboard { get; set; }

        [Display(Name = "Draft (ft)")]
        public double? Draft { get;  set; }

        [Display(Name = "Cargo ht (ft)")]
        public double? CargoHt { get; set; }

        public VesselLayout()
        { 
            Length_Overall = 1.0;
            Beam = 1.0;
            Freeboard = 1.0;
            Draft = 1.0;
            CargoHt = 1.0;
        }
    }
}
