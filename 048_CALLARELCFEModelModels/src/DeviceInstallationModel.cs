using System;
using CALLAREL.CustomAttributes.Validation;
using CALLAREL.CFEModel.Interfaces;
using System.Xml.Linq;

namespace CALLAREL.CFEModel.Models
{
    /// <summary>
    /// Records one installation of a physical device on a sensor interface; new instances start
    /// Unchanged.
    /// </summary>
    public class DeviceInstallationModel : IXmlObject, Interfaces.IModelWithState
    {
        public DeviceInstallationModel()
        {
            State = CallarelModelState.Unchanged;
        }

        /// <summary>
        /// The is the database ID of the DeviceInstallation.
        /// </summary>
        public Guid DeviceInstallationID
        {
            get; set;
        }

        /// <summary>
        /// This is the installed sensor link interface.  This may not be null and must be an SensorInterface that
        /// can be installed.  If the input is not Installable, an exception will be thrown.
        /// </summary>
        [CriticalRequired]
        public SensorInterfaceModel SensorInterface
        {
            get { return _sensorInterfaceModel; }
            set
            {
                // A null value fails the type test too, and value.ID then throws
                // NullReferenceException rather than ArgumentException.
                if(!(value is IInstallableConfigModel))
                {
                    throw new ArgumentException(string.Format(
                        "SensorInterfaceModel {0} is not installable!", value.ID));
                }

                _sensorInterfaceModel = value;
            }
        }
        private SensorInterfaceModel _sensorInterfaceModel;

        /// <summary>
        /// This is the Installed Physical Device.  This may not be null and must be an PhysicalDevice that
        /// can be installed.  If the input is not Installable, an exception will be thrown.
        /// </summary>
        [CriticalRequired]
        public PhysicalDeviceModel PhysicalDevice
        {
            get { return _physicalDeviceModel; }
            set
            {
                // As with SensorInterface, null reaches value.ID and throws
                // NullReferenceException.
                if (!(value is IInstallableConfigModel))
                {
                    throw new ArgumentException(string.Format(
                        "PhysicalDeviceModel {0} is not installable!", value.ID));
                }

                _physicalDeviceModel = value;
            }
        }
        private PhysicalDeviceModel _physicalDeviceModel;

        /// <summary>
        /// This is the date and time that the physical device was installed.  This can not be null.
        /// Unlike standard ConfigModels which can remain cached for a long period of time, he device installations must
        /// be reloaded every time because the BLL calls can change the installation states independently.
        /// </summary>
        [CriticalRequired(ErrorMessage = "The Installation Date is required.")]
        public DateTime InstallationDate
        {
            get;
            set;
        }

        /// <summary>
        /// This is the date and time that the Physical Device was removed from the installation.  If this is
        /// null then it is currently installed.
        /// Unlike standard ConfigModels which can remain cached for a long period of time, device installations must
        /// be reloaded every time because the BLL calls can change the installation states independently.
        /// </summary>
        public DateTime? RemovalDate
        {
            get;
            set;
        }

        /// <summary>
        /// This is the name of the installer of the physical device at the time of the installation.
        /// </summary>
        [CriticalStringLength(64, ErrorMessage = "Installer cannot be more than 64 characters.")]
        public string Installer
        {
            get;
            set;
        }

        /// <summary>
        /// This is a short bit of text that describes why the device installation was modified or what
        /// else occurred around that time.  This may be null.
        /// </summary>
        [CriticalStringLength(2000, ErrorMessage = "Comment cannot be more than 2000 characters.")]
        public string Comment
        {
            get;
            set;
        }

        /// <summary>
        /// This method gets an X-Link XML element representation of this Model.  This is used to generate 
        /// the outgoing messages to send to SSM.
        /// </summary>
        /// <returns>Returns an X-Link DataMessage.</returns>
        public XElement GetXml()
        {
            var xml = new XElement("device_installation");

            xml.Add(new XAttribute("device_installation_id", DeviceInstallationID));
            // Only the device ID is written; the sensor interface is not part of this element.
            xml.Add(new XElement("physical_device_id", PhysicalDevice.ID));
            xml.Add(new XElement("installation_date", XmlHelpers.GetXmlDateTimeString(InstallationDate)));
            // Null optional values are handled by the helper instead of being written as empty
            // elements.
            XmlHelpers.AddNullableElement(xml, "removal_date", RemovalDate, false);
            XmlHelpers.AddNullableElement(xml, "installer", Installer, false);
            XmlHelpers.AddNullableElement(xml, "comment", Comment, false);

            return xml;
        }

        /// <summary>
        /// This method is not currently used by this object, but it has the ability to load a 
        /// device installation object from xlink xml.
        /// </summary>
        public void LoadXml(XElement xml)
        {
            //If this is not aa device installation object, just skip it
            if (xml.Name.LocalName != "device_installation") return;

            DeviceInstallationID = XmlHelpers.GetGuidValueFromAttribute(xml, "device_installation_id");

            // The physical device and sensor interface are not restored from XML and must be set
            // separately.
            InstallationDate = XmlHelpers.GetDateTimeValue(xml, "installation_date");
            RemovalDate = XmlHelpers.GetNullableDateTime(xml, "removal_date");
            Installer = XmlHelpers.GetNullableString(xml, "installer");
            Comment = XmlHelpers.GetNullableString(xml, "comment");
        }

        public void LoadXml(string xml)
        {
            // Throws on malformed XML.
            LoadXml(XElement.Parse(xml));
        }

        /// <summary>
        /// This is the local state of the objects.  Modified objects need to be updated.  Deleted objects should be removed.
        /// </summary>
        public CallarelModelState State { get; set; }
    }
}
