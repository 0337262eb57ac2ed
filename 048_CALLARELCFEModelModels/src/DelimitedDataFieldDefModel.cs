using CALLAREL.CFEModel.Infrastructure;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Linq;

namespace CALLAREL.CFEModel.Models
{
    /// <summary>
    /// A data field definition for which the field offset is determined by position within a message that has a
    /// single-character field delimiter.
    /// </summary>
    public class DelimitedDataFieldDefModel : DataFieldDefinitionModel
    {
        protected string _propDataFieldPositionXmlElementName;
        protected string _propLatLonDirectionFieldPositionXmlElementName;
        protected string _propDelimitedDataFieldCodeTranslationsXmlElementName;

        /// <summary>
        /// Constructor
        /// </summary>
        public DelimitedDataFieldDefModel()
        {
            ConfigModelType = ConcreteType.DelimitedDataFieldDefModel;
            setXmlElementNames();
        }

        private void setXmlElementNames()
        {
            // Element names are read from the reference model's property-name map keyed by nameof,
            // so renaming a property without updating that map throws a KeyNotFoundException here,
            // during construction.
            _propDataFieldPositionXmlElementName = _referenceModel.PropertyNameToXmlElementName[nameof(DataFieldPosition)].Name;
            _propLatLonDirectionFieldPositionXmlElementName = _referenceModel.PropertyNameToXmlElementName[nameof(LatLonDirectionFieldPosition)].Name;
            _propDelimitedDataFieldCodeTranslationsXmlElementName 
                = _referenceModel.PropertyNameToXmlElementName[nameof(DelimitedDataFieldCodeTranslations)].Name;
        }

        // for the data field definition, use the message definition name as a prefix as we could have two message definitions
        // that have data field definitions named the same thing
        public override string Name => $"{MessageDefName}-{(string.IsNullOrEmpty(NameSuffix) ? DisplayName : NameSuffix)}";

        #region properties

        /// <summary>
        /// The position, starting from 1, of this data field within this message, where the counting is based upon the number
        /// of delimiters found within the message for this position.  Data field names are per:
        /// https://stackoverflow.com/questions/8550548/naming-a-property-same-as-its-own-type-in-c
        /// </summary>
        [CustomAttributes.Validation.CriticalRequired(ErrorMessage = "The Data Field Position is required.")]
        [Range(1, 1000, ErrorMessage = "Data Field Position must be between 1 and 1000.")]
        [IncludeInSearch(false, "Data Field Position")]
        public short DataFieldPosition { get; set; }

        /// <summary>
        /// If this value exists and is greater than zero, the field is assumed to contain a Lat/Lon
        /// field followed by a direction field.  The value of this field indicates the position,
        /// starting from 1, of the direction value, where the counting is based upon the number
        /// of delimiters found within the message for this position.  Data field names are per:
        /// https://stackoverflow.com/questions/8550548/naming-a-property-same-as-its-own-type-in-c
        /// </summary>
        [Range(1, 1000, ErrorMessage = "Lat/Lon Direction Field Position must be between 1 and 1000.")]
        [IncludeInSearch(false, "Lat/Lon Direction Field Position")]
        public short? LatLonDirectionFieldPosition { get; set; }

        /// <summary>
        /// If populated, the values represent the translation of data values.  If the field is a Lat/Lon field followed by a
        /// direction field (that is, the LatLonDirectionFieldPosition property is populated), then the codes are translated as 
        /// part of the Lat/Lon field and this property will be ignored.
        /// </summary>
        [IncludeInSearch(true, "DelimitedDataFieldCodeTranslations")]
        public IEnumerable<DelimitedDataFieldCodeTranslationModel> DelimitedDataFieldCodeTranslations { get; set; }

        #endregion
        public override void Validate(System.Web.Mvc.ModelStateDictionary modelState)
        {
            base.Validate(modelState);

            // Both checks run only when at least one translation exists; a null or empty list
            // passes with no error.
            if (DelimitedDataFieldCodeTranslations != null && DelimitedDataFieldCodeTranslations.Count() > 0)
            {
                var requiredFieldName = $"DelimitedDataFieldCodeTranslations";

                // Grouping is on the raw CodeValue, so the comparison is case-sensitive and codes
                // differing only in case count as distinct; null or empty codes also form their
                // own group.
                var dupCodes = from t in DelimitedDataFieldCodeTranslations
                               group t by t.CodeValue into g
                               where g.Count() > 1
                               select g;
                if (dupCodes.Any())
                {
                    // The message lists each duplicated code followed by a comma, e.g. codes "A"
                    // and "B" give "...found for A,B," before the trailing comma is cut off below.
                    var errMessage = "All code translation code values must be unique.  Multiple translations found for ";
                    foreach (var group in dupCodes)
                        errMessage += $"{group.Key},";

                    // Safe to drop the last character because dupCodes.Any() guarantees at least
                    // one "key," was appended.
                    errMessage = errMessage.Substring(0, errMessage.Length - 1);
                    this.AddError(requiredFieldName, errMessage, ref modelState, null, true);
                }

                // Runs independently of the duplicate check, so one entry can add both errors
                // under the same field name.
                if (DelimitedDataFieldCodeTranslations.Any(t => string.IsNullOrEmpty(t.CodeValue) || string.IsNullOrEmpty(t.Translation)))
                {
                    const string errMessage = "All code translations must have both a code value and a translation.";
                    AddError(requiredFieldName, errMessage, ref modelState, null, true);
                }
            }
        }

        /// <summary>
        /// Generate the necessary XML element for this model instance.
        /// </summary>
        /// <returns>The necessary XML element</returns>
        public override XElement GetXml()
        {
            var retVal = base.GetXml();

            retVal.Add(new XElement(_propDataFieldPositionXmlElementName, this.DataFieldPosition));
            retVal.AddNullableElement(_propLatLonDirectionFieldPositionXmlElementName, this.LatLonDirectionFieldPosition);

            if (this.DelimitedDataFieldCodeTranslations != null)
            {
                // Translations are written sorted by CodeValue so the XML output is stable
                // regardless of the in-memory order.
                foreach (var translation in this.DelimitedDataFieldCodeTranslations.OrderBy(t => t.CodeValue))
                {
                    retVal.Add(new XElement(_propDelimitedDataFieldCodeTranslationsXmlElementName,
                                            new XAttribute("code_translation_id", translation.CodeTranslationID),
                                            new XElement("code_value", translation.CodeValue),
                                            new XElement("translation", translation.Translation)));
                }
            }
            return retVal;
        }

        /// <summary>
        /// Load values into the properties of this model instance
        /// </summary>
        /// <param name="xml">A single XElement that represents a single delimited data field definition</param>
        public override void LoadXml(XElement xml)
        {
            base.LoadXml(xml);

            // DataFieldPosition is required, so its element must be present; the nullable Lat/Lon
            // position below may be absent.
            DataFieldPosition = xml.GetInt16Value(_propDataFieldPositionXmlElementName); // required value
            LatLonDirectionFieldPosition = XmlHelpers.GetNullableInt16(xml, _propLatLonDirectionFieldPositionXmlElementName);

            // Each translation element must carry a parseable GUID attribute and both child
            // elements; a missing one throws rather than being skipped. The result is a List, so
            // an XML with no translations yields an empty list, not null.
            DelimitedDataFieldCodeTranslations = xml.Elements(_propDelimitedDataFieldCodeTranslationsXmlElementName)
                                                    .Select(t => new DelimitedDataFieldCodeTranslationModel()
                                                    {
                                                        CodeTranslationID = Guid.Parse(t.Attribute("code_translation_id").Value),
                                                        CodeValue = t.Element("code_value").Value,
                                                        Translation = t.Element("translation").Value
                                                    }).ToList();
        }
        /// <summary>
        /// Perform a deep copy of this object.
        /// </summary>
        /// <returns>A copy of this object.</returns>
        public override ConfigModel GetCopy()
        {
            var retVal = new DelimitedDataFieldDefModel();

            // Shared base properties are copied first, then the data-field ones, then the fields
            // declared here.
            this.setConfigModelCopyProperties(this, retVal);
            this.setDataFieldDefCopyProperties(this, retVal);

            retVal.DataFieldPosition = this.DataFieldPosition;
            retVal.LatLonDirectionFieldPosition = this.LatLonDirectionFieldPosition;

            // Each translation is copied individually so edits to the copy's translations never
            // reach this instance; a null source still yields an empty list.
            var deepCopies = new List<DelimitedDataFieldCodeTranslationModel>();
            if (this.DelimitedDataFieldCodeTranslations != null)
            {
                foreach (var codeTranslation in this.DelimitedDataFieldCodeTranslations)
                {
                    var deepCopy = codeTranslation.GetCopy();
                    deepCopies.Add(deepCopy);
                }
            }
            retVal.DelimitedDataFieldCodeTranslations = deepCopies;

            return retVal;
        }

    }
}
