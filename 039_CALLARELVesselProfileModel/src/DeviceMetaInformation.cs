/*
 * Holds three optional instrument settings for a vessel profile: wind direction convention, the
 * wind sensor's zero-line reference in degrees, and whether pressure is adjusted to sea level.
 */
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.VesselProfileModel
{
    public class DeviceMetaInformation
    {
        /// <summary>
        /// Each setting is nullable, so null records that the value is not given.
        /// </summary>
        [Display(Name = "Wind Direction Convention (To/From)")]
        public bool? IsWindDirConventionToward { get; set; }

        [Display(Name = "Anememeter Zero-Line Reference (degree)")]
        public int? AnememeterZeroLineRefDeg { get; set; }

        [Display(Name = "Pressure Adjusted To Sea Level (Yes/No)")]
        public bool? IsPressAdjustToSeaLevel { get; set; }

        /// <summary>
        /// Copies each argument into its matching property.
        /// </summary>
        public DeviceMetaInformation(
            bool? iswinddirtoward,
            int? zerolinedeg,
            bool? ispressuresealevel)
        {
            this.IsWindDirConventionToward = iswinddirtoward;
            this.IsPressAdjustToSeaLevel = ispressuresealevel;
            this.AnememeterZeroLineRefDeg = zerolinedeg;
        }

        /// <summary>
        /// Leaves all three settings null.
        /// </summary>
        public DeviceMetaInformation() { }

    }
}
