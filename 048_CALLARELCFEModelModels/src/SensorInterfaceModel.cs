using System.Xml.Linq;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Collections.Generic;
using CALLAREL.CustomAttributes.Validation;
using System;
using CALLAREL.CFEModel.Infrastructure;
using CALLAREL.CFEModel.Interfaces;
using System.Web.Mvc;

namespace CALLAREL.CFEModel.Models
{
    /// <summary>
    /// A <see cref="ConfigModel"/> class for a <see cref="SensorInterfaceRootModel"/>.
    /// Note that because of the dependency on Spatial (SqlGeography properties) we cannot make it a standalone object.
    /// Also it's important not to include the <see cref="PhysicalDeviceModel"/> in Diff() or Clone() as it will try
    /// to get it through the relationships and the relation isn't always defined.
    /// </summary>
    public abstract class SensorInterfaceModel : ConfigModel, CALLAREL.CFEModel.Interfaces.IDisplayOrderedObject, CALLAREL.CFEModel.Interfaces.IDisplayNameObject
    {
        #region Constructors and Initializers

        /// <summary>
        /// Constructor
        /// </summary>
        protected SensorInterfaceModel()
        {
            // initialize the XmlElementName fields
            _propDisplayNameXmlElementName      = _referenceModel.PropertyNameToXmlElementName["DisplayName"].Name;
            // These lookups run in the constructor, so every key must exist in the reference model
            // or creating any subclass throws.
            _propIsEnabledXmlElementName        = _referenceModel.PropertyNameToXmlElementName["IsEnabled"].Name;
            _propDisplayOrderXmlElementName     = _referenceModel.PropertyNameToXmlElementName["DisplayOrder"].Name;
        }

        #endregion

        #region Non Ref Props

        /// <summary>
        /// The XML element name that corresponds to the <see cref="DisplayName"/> property. <remarks> To remain db context free, created this readonly property so
        /// to avoid calling the reference model ever time the the XML element name is needed</remarks>
        /// </summary>
        protected readonly string _propDisplayNameXmlElementName;

        /// <summary>
        /// The XML element name that corresponds to the <see cref="IsEnabled"/> property. <remarks> To remain db context free, created this readonly property so
        /// to avoid calling the reference model ever time the the XML element name is needed</remarks>
        /// </summary>
        protected readonly string _propIsEnabledXmlElementName;

        /// <summary>
        /// The XML element name that corresponds to the <see cref="DisplayOrder"/> property. <remarks> To remain db context free, created this readonly property so
        /// to avoid calling the reference model ever time the the XML element name is needed</remarks>
        /// </summary>
        protected readonly string _propDisplayOrderXmlElementName;

        #endregion

        #region Model Properties

        /// <summary>
        /// Ordinary property, not a reference type
        /// </summary>
        [CriticalRequired(ErrorMessage = "The Display Name is required.")]
        [CriticalStringLength(64, ErrorMessage = "Display Name cannot be more than 64 characters.")]
        [IncludeInSearch(false)] // <- a false value indicates the property IS included in search
        public virtual string DisplayName { get; set; }

        public virtual bool IsEnabled { get; set; }

        public override short DisplayOrder { get; set; }

        public virtual IEnumerable<MessageDefinitionModel> MessageDefinitions 
        { 
            get 
            {       
                IEnumerable<MessageDefinitionModel> messageDefScms = Relationships.Where(r => r.Type == RelationshipType.Owner).Select(r => r.RelatedConfigModel as MessageDefinitionModel);
                // The cast yields null for Owner relationships whose related model is not a
                // message definition; those are filtered out here.
                return messageDefScms.Where(m => m != null); // <- we could actually get back some nulls as they are the wrong concrete type
            }
        }

        #endregion

        #region ConfigModel Overrides

        /// <summary>
        /// Override this method and call the base version first, then add the next configuration model's specific validation logic
        /// The user input is inside this.Fields
        /// </summary>        
        public override void Validate(ModelStateDictionary modelState)
        {
            base.Validate(modelState); // <- validage base properties

            // Validation only applies if the sensor interface is enabled
            if (!IsEnabledAllOwners) return;

            // The sensor interface has to have message definitions
            if (MessageDefinitions == null || !MessageDefinitions.Any())
            {
                // The error is recorded but validation carries on, so more errors can be reported
                // in the same pass.
                AddError("MessageDefinitions", "Sensor Interface must have at least one Message Definition.", ref modelState);
            }           

            // if there's more than one message def, they all have to be NMEAs
            // fortunately you cannot have more than one NMEA for the same manufacturer so that check is not required

            // except for C-MIGITS, which can have more than one message def that are NOT NMEA
            // C-MIGITS one day may have more than msg def in NMEA? We'd have to do extra validation logic to account
            //  for that. But no configs currently use that so not going to worry about it now

            validateMessageDefs(modelState);

            // should only check the leaf classes
            // all leaf classes should implement this interface
            if (this as IInstallableConfigModel != null && !(this as IInstallableConfigModel).IsInstalled)
            {
                string message = $"This Sensor Interface has not been installed to a Physical Device.";
                AddWarning("CurrentlyInstalledModel", message);
            }
        }

        /// <summary>
        /// Validates the sensor's message definitions.  This is seperated into a seperate method for testing purposes
        /// </summary>
        /// <param name="modelState"></param>
        private void validateMessageDefs(ModelStateDictionary modelState)
        {
            // Polled interfaces may hold any mix of message definitions; the NMEA and unique-label
            // rules apply only to others.
            if (MessageDefinitions.Count() > 1 && this as PolledComInterfaceModel == null)
            {
                // if there's more than one message def, and it's not a polled sensor then they all have to be NMEAs
                if (MessageDefinitions.Any(md => md.ConfigModelType != ConcreteType.NmeaMessageDefModel))
                {
                    // The cast to NmeaMessageDefModel further down relies on this branch having
                    // ruled out every other type.
                    AddError("MessageDefinitions", $"If a Non-Polled Sensor Interface has more than one Message Definition, they must all be NMEA Messages.", ref modelState);
                }
                else
                {
                    // group all the message defs 
                    var groups = MessageDefinitions.Cast<NmeaMessageDefModel>()
                                                   .GroupBy(x => new { SentenceLabel     = x.SentenceLabel.EffectiveValue,
                                                                       LabelExtenderText = x.IsExtendedLabel ? string.Concat((x.LabelExtenders ?? Enumerable.Empty<LabelExtenderModel>()).OrderBy(v => v.FieldPosition).Select(le => le.ExpectedValue)) : null});

                    // check if a message def label is defined more than once within the sensor... cannot happen
                    if (groups.Any(g => g.Count() > 1))
                    {
                        // One error is reported however many labels are duplicated.
                        AddError("MessageDefinitions", $"All NMEA messages within a Sensor Interface must have unique Sentence Labels.", ref modelState);
                    }
                }
            }
        }

        /// <summary>
        /// Outputs configModel data as xml
        /// </summary>
        /// <returns></returns>
        public override XElement GetXml()
        {
            XElement xml = new XElement("sensor_interface");

            xml.Add(new XAttribute("sensor_interface_id", ID));
            xml.Add(new XElement(_propNameXmlElementName, Name));
            XmlHelpers.AddNullableElement(xml, _propDescriptionXmlElementName, Description, wrapInCDATA: false);
            XmlHelpers.AddNullableElement(xml, _propCommentXmlElementName, Comment, wrapInCDATA: false);
            XmlHelpers.AddNullableElement(xml, _propKeywordsXmlElementName, Keywords, wrapInCDATA: false);
            // Throws if the concrete type has no metadata entry in the reference model.
            xml.Add(new XElement("sensor_interface_type", _referenceModel.ConcreteTypeMetadata[ConfigModelType].DbTypeName));
            xml.Add(new XElement(_propDisplayNameXmlElementName, DisplayName));
            XmlHelpers.AddBooleanElement(xml, _propIsEnabledXmlElementName, IsEnabled);
            xml.Add(new XElement(_propDisplayOrderXmlElementName, DisplayOrder));

            return xml;
        }

        /// <summary>
        /// Loads the sensor interface model class from xml
        /// This needs to be overridden in all derived classes
        /// </summary>
        /// <param name="xml"></param>
        public override void LoadXml(XElement xml)
        {
            // Any other element name leaves the model unchanged, with no error.
            if (xml.Name.LocalName != "sensor_interface")
                return;

            // need to handle the null check, since when the record was inserted
            // the null value was saved as an empty string instead of null.
            // Basically generic string values like the name and desc should never be empty...
            ID              = XmlHelpers.GetGuidValueFromAttribute(xml, "sensor_interface_id");
            Description     = XmlHelpers.GetNullableString(xml, _propDescriptionXmlElementName);
            Comment         = XmlHelpers.GetNullableString(xml, _propCommentXmlElementName);
            Keywords        = XmlHelpers.GetNullableString(xml, _propKeywordsXmlElementName);
            // Throws if the display name element is missing; the nullable string fields are read
            // leniently instead.
            DisplayName     = xml.Element(_propDisplayNameXmlElementName).Value;
            IsEnabled       = XmlHelpers.GetBooleanValue(xml, _propIsEnabledXmlElementName);
            DisplayOrder    = XmlHelpers.GetInt16Value(xml, _propDisplayOrderXmlElementName);
        }

        #endregion
    }
}
