/*
 * Holds the vessel's identity and reporting details, with DataAnnotations attributes that drive
 * form labels, tooltips and validation. Countries and the home port are stored as integer ids,
 * with the port's display text kept beside its id. The constructor fills in the defaults that a
 * blank form starts from.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.VesselProfileModel
{
    public class VesselInformation
    {
        /// <summary>
        /// Required rejects empty strings by default, so the empty Name set in the constructor
        /// fails validation until it is filled in; the same holds for CallSign, while TypeCode
        /// starts as "RV" and passes.
        /// </summary>
        [Display(Name = "Vessel Name", Description = "The registered name of the ship.")]
        [Required(ErrorMessage = "The name of the vessel is required.")]
        public string Name { get; set; }

        [Display(Name = "Vessel Type", Description = "A 2-letter code defining the type of vessel.")]
        [Required(ErrorMessage = "Type is required.")]
        public string TypeCode { get; set; }

        [Display(Name = "Call Sign", Description = "Alpha-numeric maritime call sign used to identify the ship (e.g., WTEC).")]
        [Required(ErrorMessage = "Maritime Call Sign is required.")]
        public string CallSign { get; set; }

        /// <summary>
        /// The range accepts six-digit values from 100000 up, despite the seven-digit message. The
        /// constructor leaves it empty, which the range check accepts.
        /// </summary>
        [Display(Name = "IMO Number", Description = "The number issued by the International Maritime Organization(e.g. 8717283) to uniquely identify the vessel.This number stays with the vessel even if the name and call sign are changed.")]
        [Range(100000, 9999999, ErrorMessage = "IMO Number is a seven-digit number.")]
        public int? IMONumber { get; set; }

        /// <summary>
        /// No validation attribute applies, so any int is accepted, including the constructor's
        /// fixed id of 188.
        /// </summary>
        [Display(Name = "Recruiting Country (Required by Samos)", Description = "(if participating in VOS program) Select the code for the country whose Meteorological Service recruited the vessel.")]
        public int RecruitingCountryId { get; set; }

        [Display(Name = "Operating Country", Description = "The country operating the research vessel or responsible for installing and maintaining the SAMOS on a merchant vessel.")]
        public int OperatingCountryId { get; set; }

        [Display(Name = "Home Port", Description = "The home port of the vessel or a commonly visited port.")]
        public int HomePortId { get; set; }

        /// <summary>
        /// Not validated or labelled; the constructor sets it and the tooltip to the same
        /// placeholder text that goes with the default port id.
        /// </summary>
        public string HomePortDisplayName { get; set; }

        public string HomePortTooltip { get;  set; }
        
        [Display(Name = "Date of Recruitment (Required by Samos)", Description = "Calendar date (YYYYMMDD) when a vessel agrees to participate in the SAMOS data exchange.")]
        public DateTime? DateOfRecruitment { get; set; }

        /// <summary>
        /// Range is inclusive and skips null, so null, 1 and 3600 pass while 0 or 3601 fail; the
        /// pattern check runs on the value's string form.
        /// </summary>
        [Range(1, 3600, ErrorMessage = "Change value to be between 0 and 3600")]
        [RegularExpression(@"[0-9-]*", ErrorMessage = "Only whole numbers are allowed here")]
        [Display(Name = "Data Reporting Interval", Description = "Typical temporal interval(in seconds) between reported values.Ideally the reporting interval should be the same duration for each desired navigation, meteorological, and oceanographic parameter. (e.g., SAMOS seeks 60 second interval, if possible).")]
        public int? DataReportingInterval { get; set; }

        /// <summary>
        /// The defaults here are what a new form shows; the IMO number starts empty so the
        /// optional field passes the Range check.
        /// </summary>
        public VesselInformation()
        {
            Name = "";
            TypeCode = "RV";
            CallSign = "";
            IMONumber = null;
            RecruitingCountryId = 188;
            OperatingCountryId = 188;
            HomePortId = 4198;
            HomePortDisplayName = "(No Port Selected)";
            HomePortTooltip = "(No Port Selected)";
            // Uses the local clock at construction, whereas PhotoAndFile stamps its dates in UTC.
            DateOfRecruitment = DateTime.Now;
            // Starts at the top of the allowed range, so the default passes validation.
            DataReportingInterval = 3600;
        }
    }
}
