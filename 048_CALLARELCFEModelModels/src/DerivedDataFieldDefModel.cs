using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;
using System.Xml.Linq;
using CALLAREL.CFEModel.Infrastructure;
using System.Linq;
using System.Text.RegularExpressions;
using CALLAREL.CustomAttributes;
using CALLAREL.CustomAttributes.Validation;

namespace CALLAREL.CFEModel.Models
{
    /// <summary>
    /// Data field computed from an equation rather than read from the raw message; IsDerived is
    /// always true.
    /// </summary>
    public class DerivedDataFieldDefModel : DataFieldDefinitionModel
    {
        protected string _propDataFieldPositionXmlElementName;
        protected string _propCalcResultNameXmlElementName;

        string _samosDesignator;
        
        public DerivedDataFieldDefModel() : base()
        {
            ConfigModelType = ConcreteType.DerivedDataFieldDefModel;
            IsIncludedAsRefDataSourceForCat = false;
            // XML element names are looked up once per instance; a missing entry in the reference
            // mapping throws here.
            setXmlElementNames();
        }

        #region Properties

        private void setXmlElementNames()
        {
            _propDataFieldPositionXmlElementName = _referenceModel.PropertyNameToXmlElementName["DataFieldPosition"].Name;
            _propCalcResultNameXmlElementName = _referenceModel.PropertyNameToXmlElementName["CalcResultName"].Name;

        }

        public override string Name
        {
            get { return MessageDefName + "-" + CalcResultName; }
        }

        public override bool IsDerived
        {
            get { return true; }
        }

        [CriticalRequired(ErrorMessage = "The Data Field Position is required.")]
        [Range(1, 1000, ErrorMessage = "Data Field Position must be between 1 and 1000.")]
        [IncludeInSearch(false, "Data Field Position")]
        public Int16 DataFieldPosition{ get; set; }

        [Range(1, 1000, ErrorMessage = "Lat/Lon Direction Field Position must be between 1 and 1000.")]
        [IncludeInSearch(false, "Lat/Lon Direction Field Position")]
        public Int16? LatLonDirectionFieldPosition { get; set; }

        [CriticalRequired(ErrorMessage = "The Calculated Result Name is required.")]
        [CriticalStringLength(64, ErrorMessage = "Calculated Result Name cannot be more than 64 characters.")]
        [IncludeInSearch(false, "Calculated Result Name")]
        public string CalcResultName { get; set; }

        /// <summary>
        /// Obtains the SAMOS designator from the display name: the part
        /// between the last two hyphens.
        /// </summary>
        [IsSamosBreaking]
        public string SamosDesignator
        {
            get
            {
                // The designator is parsed lazily from DisplayName only while no value is cached;
                // once set, it is never recomputed.
                if (!String.IsNullOrWhiteSpace(DisplayName) &&
                    String.IsNullOrWhiteSpace(_samosDesignator))
                {
                    try
                    {
                        // The more reliable part of a SamosDesignator string is the
                        // part before the final "-".
                        var lastHyphenIndex = DisplayName.LastIndexOf("-");
                        // With no hyphen, LastIndexOf returns -1 and Remove throws, which the
                        // catch swallows, leaving the designator null.
                        var displayNameLessSamosDsgntrIndex = DisplayName.Remove(lastHyphenIndex);

                        // Designator is what's left after the second to last
                        // hyphen.
                        var secondLastHyphenIndex = displayNameLessSamosDsgntrIndex.LastIndexOf("-");
                        // For "A-B-K3-1" this strips "-1" to get "A-B-K3", then takes "K3".
                        _samosDesignator = displayNameLessSamosDsgntrIndex.Substring(secondLastHyphenIndex + 1);
                    }
                    catch (Exception)
                    { 
                        /* The samos designator may not be in the display name */
                    }
                }

                return _samosDesignator;
            }
            set
            {
                _samosDesignator = value;
            }
        }

        /// <summary>
        /// The samos designator base, which is the part of the string before
        /// the incremental index is added, such as: -SamosK.
        /// This is needed because the description line is not available at 
        /// data field validation time, but the cat instance is.
        /// </summary>
        public string SamosDesginatorBase
        {
            get
            {
                // Null when no category is selected or it is not a DataFieldCatModel.
                return (Category.SelectedRefModel as Models.DataFieldCatModel)?.SamosDesignator;
            }
        }

        /// <summary>
        /// Gets the int at the end of the samos designator, possibly -1.
        /// </summary>
        public int SamosDesignatorIndex
        {
            get
            {
                // Start out with -1 on the assumption that no existing samos
                // designator is present.
                int acc = -1;

                if (!string.IsNullOrWhiteSpace(this.SamosDesignator))
                {
                    // Takes the trailing digits, so "K12" yields 12; a designator without trailing
                    // digits yields -1.
                    string suffixStr = Regex.Match(this.SamosDesignator, @"\d+$").Value?.Trim();
                    if (!string.IsNullOrWhiteSpace(suffixStr) &&
                        int.TryParse(suffixStr, out int suffix))
                    {
                        if (suffix > acc)
                            acc = suffix;
                    }
                }

                return acc;
            }
        }
        #endregion

        #region Methods

        public override void Validate(ModelStateDictionary modelState)
        {
            // Throws if there is no OwnedBy relationship, and the null check is skipped if the
            // owner is not a DerivedMessageDefModel.
            var apparatusDef = 
                Relationships.First(r => r.Type == RelationshipType.OwnedBy).RelatedConfigModel as DerivedMessageDefModel;

            // No errors relevant to querying are checked for SAMOS DFs
            // The relational header dialog does not have a place
            // to set most of the properties, bypass validation entirely
            if (apparatusDef.IsSamos)
            {
                // Errors are cleared rather than left over from an earlier validation pass.
                ValidationErrors = new List<ConfigValidationError>();
                return;
            }

            base.Validate(modelState);
        }

        public override XElement GetXml()
        {
            var xml = base.GetXml();

            // LatLonDirectionFieldPosition and SamosDesignator are not written, so an XML round
            // trip loses them.
            xml.Add(new XElement(_propDataFieldPositionXmlElementName, DataFieldPosition));
            xml.Add(new XElement(_propCalcResultNameXmlElementName, CalcResultName));

            return xml;
        }                   

        public override void LoadXml(XElement xml)
        {
            base.LoadXml(xml);

            DataFieldPosition = XmlHelpers.GetInt16Value(xml, _propDataFieldPositionXmlElementName);
            // Throws if the element is absent.
            CalcResultName = xml.Element(_propCalcResultNameXmlElementName).Value;
        }

        public override ConfigModel GetCopy()
        {
            var copy = new DerivedDataFieldDefModel();

            setConfigModelCopyProperties(this, copy);
            setDataFieldDefCopyProperties(this, copy);

            copy.DataFieldPosition = DataFieldPosition;
            copy.LatLonDirectionFieldPosition = LatLonDirectionFieldPosition;
            copy.CalcResultName = CalcResultName;
            copy.SamosDesignator = SamosDesignator;

            return copy;
        }

        #endregion
    }
}
