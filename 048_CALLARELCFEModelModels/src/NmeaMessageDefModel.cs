using CALLAREL.CFEModel.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CALLAREL.CFEModel.Models
{
    /// <summary>
    /// Message definition model specific to the "sentence" messages that digital NMEA devices typically transmit via the serial port
    /// or as UDP.
    /// </summary>
    public class NmeaMessageDefModel : MessageDefinitionModel
    {
        protected string _propIsExtendedLabelXmlElementName;
        protected string _propLabelExtendersLabelXmlElementName;

        /// <summary>
        /// Constructor
        /// </summary>
        public NmeaMessageDefModel()
        {
            ConfigModelType = ConcreteType.NmeaMessageDefModel;
            // Index 44 in the reference ASCII table is used as the comma delimiter, so the table
            // must be indexed by character code.
            Delimiters = new List<AsciiCharacterModel> { _referenceModel.AsciiCharacters[44] };  // comma is the only valid delimiter for NMEA protocols
            // First throws if the reference data has no user-editable entry for this type's
            // SentenceLabel, so that reference row must exist before any instance is built.
            var sentenceLabelRef = _referenceModel.UserEditableRefProperties.First(p => p.ParentModelTypeName == nameof(NmeaMessageDefModel)
                                                                                     && p.PropertyName == nameof(SentenceLabel));
            SentenceLabel = new UserEditableReferenceModel(sentenceLabelRef);
            setXmlElementNames();
        }
        private void setXmlElementNames()
        {
            _propIsExtendedLabelXmlElementName = _referenceModel.PropertyNameToXmlElementName[nameof(IsExtendedLabel)].Name;
            _propLabelExtendersLabelXmlElementName = _referenceModel.PropertyNameToXmlElementName[nameof(LabelExtenders)].Name;
        }

        public override string Name
        {
            get
            {
                var instDeviceName = string.IsNullOrEmpty(InstPhysDeviceName) ? SensorIntName : InstPhysDeviceName;
                // A user-entered label takes precedence over the selected reference label; with
                // neither, the label part is empty and the name ends with "-".
                var sLabel = string.IsNullOrEmpty(SentenceLabel.UserEnteredValue) ?
                    SentenceLabel.SelectedRefModel == null ? "" : SentenceLabel.SelectedRefModel.Name
                    : SentenceLabel.UserEnteredValue;
                if (IsExtendedLabel)
                {
                    // Extender values are appended in field-position order, e.g. base "GPXXX" with
                    // extenders at positions 3 "B" and 1 "A" gives "GPXXXAB"; this throws if
                    // IsExtendedLabel is true while LabelExtenders is null.
                    var orderedExtenders = LabelExtenders.OrderBy(x => x.FieldPosition).ToList();
                    foreach(var le in orderedExtenders)
                    {
                        sLabel += string.IsNullOrEmpty(le.ExpectedValue) ? string.Empty : le.ExpectedValue;
                    }
                }
                var retVal = $"{instDeviceName}-{sLabel}";
                return retVal;
            }
        }

        /// <summary>
        /// Each NMEA sentence message definition has a specific 5-character label.  This property indicates that.
        /// </summary>
        [CustomAttributes.Validation.CriticalRequired(ErrorMessage = "Sentence Label is required.")]
        [IncludeInSearch(false, "Sentence Label")]
        public UserEditableReferenceModel SentenceLabel { get; set; }

        /// <summary>
        /// In the NMEA sentence standard, certain sentence messages are simply an extension of another sentence message.  The
        /// message protocol itself defines these messages and the label of the sentence message, but sometimes there is a
        /// hidden character or characters contained in a field that indicate that this message should be interpreted as an
        /// extension of a base sentence message.
        /// </summary>
        public bool IsExtendedLabel { get; set; }

        /// <summary>
        /// If this model instance is for an NMEA sentence message that is actually an extension of another sentence message
        /// (because it contains a label extender), the value of this property will indicate that.
        /// </summary>
        [IncludeInSearch(true, "LabelExtenders")]
        public IEnumerable<LabelExtenderModel> LabelExtenders { get; set; }

        public override void Validate(System.Web.Mvc.ModelStateDictionary modelState)
        {
            base.Validate(modelState);

            var requiredFieldName = $"";
            var errMessage = $"";

            validateUserEditableReferenceModel(this, this.SentenceLabel, ref modelState);

            // The 20-character limit applies only to the user-entered value, not to a selected
            // reference label.
            if (this.SentenceLabel.UserEnteredValue != null && this.SentenceLabel.UserEnteredValue.Length > 20)
            {
                requiredFieldName = $"{nameof(SentenceLabel)}.{nameof(SentenceLabel.UserEnteredValue)}";
                errMessage = $"'Other Sentence Label' length cannot be more than 20 characters.";
                AddError(requiredFieldName, errMessage, ref modelState, SentenceLabel.FriendlyName, true);
            }

            // Label extender rules are enforced only when IsEnabledAllOwners is true.
            if (IsEnabledAllOwners)
            {
                if (this.IsExtendedLabel)
                {
                    requiredFieldName = $"{nameof(LabelExtenders)}";
                    if (this.LabelExtenders == null || !this.LabelExtenders.Any())
                    {
                        errMessage = $"Message Definition is indicated as having an extended sentence label.  Label extenders must be added.";
                        this.AddError(requiredFieldName, errMessage, ref modelState, null, false);
                    }
                    else
                    {
                        // Only the first extender with an empty expected value is reported; the
                        // loop stops there so the error appears once.
                        foreach (var x in this.LabelExtenders)
                        {
                            if (string.IsNullOrEmpty(x.ExpectedValue))
                            {
                                errMessage = $"All label extenders must have both a field position and an expected value.";
                                this.AddError(requiredFieldName, errMessage, ref modelState, null, false);
                                break;
                            }
                        }
                    }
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

            // The selected label is replaced with the full reference model matching its stub
            // before its name is written, which also updates this instance's SentenceLabel.
            this.SentenceLabel.SelectedRefModel = XmlHelpers.GetFullRefModelFromStub<UERefModel>(this.SentenceLabel.SelectedRefModel, _referenceModel.SentenceLabels);
            retVal.Add(new XElement(SentenceLabel.SelectedItemXmlElementName, this.SentenceLabel.SelectedRefModel?.Name));
            retVal.AddNullableElement(SentenceLabel.UserEnteredValueXmlElementName, SentenceLabel.UserEnteredValue, true);
            retVal.AddBooleanElement(_propIsExtendedLabelXmlElementName, IsExtendedLabel);
            if (LabelExtenders != null)
            {
                // Extenders are written in field-position order, matching the order used to build
                // Name.
                var orderedLabelExtenders = LabelExtenders.OrderBy(x => x.FieldPosition);
                foreach (var x in orderedLabelExtenders)
                {
                    retVal.Add(new XElement(_propLabelExtendersLabelXmlElementName,
                                            new XAttribute("label_extender_id", x.LabelExtenderID),
                                            new XElement("field_position", x.FieldPosition),
                                            new XElement("expected_value", x.ExpectedValue)));
                }
            }
            return retVal;
        }
        /// <summary>
        /// Load values into the properties of this model instance
        /// </summary>
        /// <param name="xml">A single XElement that represents a single NMEA message definition</param>
        public override void LoadXml(XElement xml)
        {
            base.LoadXml(xml);

            // First throws if the stored label name has no match in the reference sentence labels,
            // so saved XML must agree with current reference data.
            if (!string.IsNullOrEmpty(xml.Element(SentenceLabel.SelectedItemXmlElementName).Value))
            {
                SentenceLabel.SelectedRefModel = _referenceModel.SentenceLabels
                    .First(r => r.Value.Name == xml.Element(SentenceLabel.SelectedItemXmlElementName).Value).Value;
            }

            SentenceLabel.UserEnteredValue = xml.GetNullableString(SentenceLabel.UserEnteredValueXmlElementName);

            IsExtendedLabel = xml.GetBooleanValue(_propIsExtendedLabelXmlElementName);

            LabelExtenders = xml.Elements(_propLabelExtendersLabelXmlElementName)
                                                    .Select(t => new LabelExtenderModel()
                                                    {
                                                        LabelExtenderID = Guid.Parse(t.Attribute("label_extender_id").Value),
                                                        FieldPosition = short.TryParse(t.Element("field_position").Value, out short i) ? i : (short)0,
                                                        ExpectedValue = t.Element("expected_value").Value
                                                    }).ToList();

        }
        /// <summary>
        /// Perform a deep copy of this object.
        /// </summary>
        /// <returns>A copy of this object.</returns>
        public override ConfigModel GetCopy()
        {
            var retVal = new NmeaMessageDefModel();

            this.setConfigModelCopyProperties(this, retVal);
            this.setMessageDefCopyProperties(this, retVal);

            // The copy keeps its own SentenceLabel instance from the constructor; only the selected
            // reference label and the user-entered value are carried over.
            retVal.SentenceLabel.SelectedRefModel = this.SentenceLabel.SelectedRefModel;
            retVal.SentenceLabel.UserEnteredValue = this.SentenceLabel.UserEnteredValue;
            retVal.IsExtendedLabel = this.IsExtendedLabel;

            var deepCopies = new List<LabelExtenderModel>();
            if (this.LabelExtenders != null)
            {
                foreach (var labelExtender in this.LabelExtenders)
                {
                    var deepCopy = labelExtender.GetCopy();
                    deepCopies.Add(deepCopy);
                }
            }
            retVal.LabelExtenders = deepCopies;

            // Each data field definition is copied and linked in both directions: the new message
            // owns the copy at its display order, and the copy records the new message as its
            // owner.
            foreach (var x in this.DataFieldDefinitions)
            {
                var dfDefCopy = x.GetCopy();
                // The cast assumes every data field definition implements IDisplayOrderedObject;
                // otherwise the null result throws here.
                var relM = new RelationshipModel(dfDefCopy, RelationshipType.Owner, (dfDefCopy as CALLAREL.CFEModel.Interfaces.IDisplayOrderedObject).DisplayOrder);
                retVal.Relationships.Add(relM);

                var relB = new RelationshipModel(retVal, RelationshipType.OwnedBy);
                dfDefCopy.Relationships.Add(relB);
            }
            return retVal;
        }
    }
}
