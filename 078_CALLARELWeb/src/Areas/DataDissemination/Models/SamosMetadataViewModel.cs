/*
 * Holds only a nested enum that names the two metadata kinds, Ship and Instrument.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CALLAREL.Web.Areas.DataDissemination.Models
{
    public class SamosMetadataViewModel
    {
        public enum MetadataTypes
        {
            Ship,
            Instrument
        }
    }
}
