/*
 * Models a named image attached to a device, with an optional file, and converts it to and from a
 * device_image XML element. The constructor resolves the XML element names for its own properties
 * through the shared reference model, and GetXml and LoadXml both use those names, which keeps
 * output and input in step. GetCopy builds a new instance through the base copy helper and then
 * copies the image fields.
 */
using System;
using System.Xml.Linq;
using CALLAREL.CFEModel.Infrastructure;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CustomAttributes.Validation;

namespace CALLAREL.CFEModel.Models
{
	public class DeviceImageModel : ConfigModel, IDisplayOrderedObject, IDisplayNameObject
	{
        #region local variables

        /// <summary>
        /// These element names are looked up once per instance in the constructor. The reference
        /// model's property-name map must hold DisplayName, DisplayOrder and File entries.
        /// </summary>
        protected readonly string _propDisplayNameXmlElementName;
        protected readonly string _propDisplayOrderXmlElementName;
        protected readonly string _propFileXmlElementName;

        #endregion

        public DeviceImageModel()
			: base()
        {
            ConfigModelType = ConcreteType.DeviceImageModel;
            _propDisplayNameXmlElementName = _referenceModel.PropertyNameToXmlElementName["DisplayName"].Name;
            _propDisplayOrderXmlElementName = _referenceModel.PropertyNameToXmlElementName["DisplayOrder"].Name;
            _propFileXmlElementName = _referenceModel.PropertyNameToXmlElementName["File"].Name;
        }

        /// <summary>
        /// Computed, not stored. A null or empty DisplayName gives "Image:  New Image", and
        /// DisplayName "Bow" gives "Image:  Bow".
        /// </summary>
        public override String Name { get => "Image:  " + (string.IsNullOrEmpty(DisplayName) ? "New Image" : DisplayName); }

        [CriticalRequired(ErrorMessage = "The Display Name is required.")]
        [CriticalStringLength(64, ErrorMessage = "Display Name cannot be more than 64 characters.")]
        [IncludeInSearch(false, "Display Name")]
        public String DisplayName { get; set; }

        [CriticalRequired(ErrorMessage = "A file must be selected.")]
        [IncludeInSearch(false, "File")]
        public CallarelFileModel File { get; set; }

        public override Int16 DisplayOrder { get; set; }

        public override XElement GetXml()
        {
            XElement deviceImageEl = new XElement("device_image");

            deviceImageEl.Add(new XAttribute("device_image_id", this.ID));
            // Name is written to the XML, but LoadXml does not read it back because it is derived
            // from DisplayName.
            deviceImageEl.Add(new XElement(_propNameXmlElementName, this.Name));
            XmlHelpers.AddNullableElement(deviceImageEl, _propDescriptionXmlElementName, this.Description);
            XmlHelpers.AddNullableElement(deviceImageEl, _propCommentXmlElementName,     this.Comment);
            XmlHelpers.AddNullableElement(deviceImageEl, _propKeywordsXmlElementName,    this.Keywords);
            deviceImageEl.Add(new XElement(_propDisplayNameXmlElementName, this.DisplayName));
            deviceImageEl.Add(new XElement(_propDisplayOrderXmlElementName, this.DisplayOrder));

            // The file element is left out when no file is set, and LoadXml then sets File to
            // null.
            if(this.File != null)
                deviceImageEl.Add(this.File.GetXml());
            
            return deviceImageEl;
        }

        public override void LoadXml(XElement xml)
        {
            // if this is not target xml, ignore
            if (xml.Name.LocalName != "device_image") return;

            // Elements with any other name return early and leave the model unchanged. The ID
            // comes from the device_image_id attribute that GetXml writes.
            this.ID = XmlHelpers.GetGuidValueFromAttribute(xml, "device_image_id");
            this.Description = XmlHelpers.GetNullableString(xml, _propDescriptionXmlElementName);
            this.Comment     = XmlHelpers.GetNullableString(xml, _propCommentXmlElementName);
            this.Keywords    = XmlHelpers.GetNullableString(xml, _propKeywordsXmlElementName);
            // A missing display name element leaves DisplayName null rather than throwing.
            this.DisplayName = xml.Element(_propDisplayNameXmlElementName)?.Value;
            this.DisplayOrder = XmlHelpers.GetInt16Value(xml, _propDisplayOrderXmlElementName);
            
            if(xml.Element(_propFileXmlElementName) == null)
            {
                this.File = null;
            }
            else
            {
                var callarelFileEl = xml.Element(_propFileXmlElementName);
                // Each load creates a new file model, so no file instance is kept from an earlier
                // load.
                this.File = new CallarelFileModel();
                this.File.LoadXml(callarelFileEl);
            }

        }

        public override ConfigModel GetCopy()
        {
            DeviceImageModel newModel = new DeviceImageModel();

            setConfigModelCopyProperties(this, newModel);
            newModel.DisplayName = this.DisplayName;
            // The file is assigned as it is, not copied through GetCopy, so the copy and the
            // original hold the same file value.
            newModel.File = this.File;
            newModel.DisplayOrder = this.DisplayOrder;

            return newModel;
        }
    }
}
