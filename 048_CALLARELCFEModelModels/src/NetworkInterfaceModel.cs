/*
 * Models a network sensor interface identified by protocol, IP address and port, adding
 * installation tracking to SensorInterfaceModel. GetXml and LoadXml extend the base output and
 * parsing with the protocol name, address and port. GetCopy duplicates the owned message
 * definitions and links each copy in both directions. The protocol whose ID equals
 * BroadcastProtocolId changes both the derived Name and how the address is loaded.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;
using System.Net;

using CALLAREL.LORRAZO.DAL;
using CALLAREL.CustomAttributes.Validation;
using CALLAREL.CFEModel.Infrastructure;
using CALLAREL.CFEModel.Interfaces;

namespace CALLAREL.CFEModel.Models
{
    public class NetworkInterfaceModel : SensorInterfaceModel, IInstallableConfigModel
    {
        /// <summary>
        /// This protocol ID drops the address from Name and forces the broadcast address on load.
        /// </summary>
        private const int BroadcastProtocolId = 3;

        #region Xml element names

        protected readonly string _propNetworkProtocolXmlElementName;
        protected readonly string _propIpAddressXmlElementName;
        protected readonly string _propPortNoXmlElementName;
        #endregion

        public NetworkInterfaceModel()
            : base()
        {
            // Tags the instance with its concrete type. The installation history starts as an
            // empty list rather than null.
            ConfigModelType = ConcreteType.NetworkInterfaceModel;

            InstallationHistory = new List<DeviceInstallationModel>(); ;

            _propNetworkProtocolXmlElementName = _referenceModel.PropertyNameToXmlElementName["NetworkProtocol"].Name;
            _propIpAddressXmlElementName = _referenceModel.PropertyNameToXmlElementName["IpAddress"].Name;
            _propPortNoXmlElementName = _referenceModel.PropertyNameToXmlElementName["PortNo"].Name;
        }

        public override string Name
        {
            get
            {
                var protocol = ((NetworkProtocol == null) ? "" : NetworkProtocol.Name);

                var path = (string.IsNullOrEmpty(protocol) ? "" : ((NetworkProtocol.ID == BroadcastProtocolId) ? "" : IpAddress + ":"));

                return protocol + "-" + path + PortNo.ToString();
            }
        }
        [CriticalRequired(ErrorMessage = "The Network Protocol is required.")]
        [IncludeInSearchAttribute(false, "Network Protocol")]
        public virtual RefModel NetworkProtocol { get; set; }

        [CriticalRequired(ErrorMessage = "The IP Address is required.")]
        [IPAddressStringAttribute]
        [IncludeInSearchAttribute(false, "IP Address")]
        public string IpAddress { get; set; }

        [CriticalRequired(ErrorMessage = "The Port No. is required.")]
        [Range(0, 65535, ErrorMessage = "Port Number must be between 0 and 65535.")]
        [IncludeInSearchAttribute(false, "Port No.")]
        public int PortNo { get; set; }

        #region IInstallableConfigModel

        public IEnumerable<DeviceInstallationModel> InstallationHistory { get; set; }

        public IInstallableConfigModel CurrentlyInstalledModel
        {
            get
            {
                // Uses the first CurrentInstallation relationship. If there is none, or the
                // related model is not installable, the result is null and IsInstalled is false.
                var rel = Relationships.FirstOrDefault(r => r.Type == RelationshipType.CurrentInstallation);

                return (rel == null) ? null : rel.RelatedConfigModel as IInstallableConfigModel;
            }
        }

        public bool IsInstalled { get { return CurrentlyInstalledModel != null; } }

        #endregion

        public override XElement GetXml()
        {
            XElement subElement = base.GetXml();

            // The stored protocol may be a stub, so it is replaced by the full reference entry
            // before its Name is written. This also changes this model's own NetworkProtocol
            // property.
            NetworkProtocol = XmlHelpers.GetFullRefModelFromStub(NetworkProtocol, _referenceModel.NetworkProtocols);
            subElement.Add(new XElement(_propNetworkProtocolXmlElementName, NetworkProtocol.Name));

            subElement.Add(new XElement(_propIpAddressXmlElementName, IpAddress));

            subElement.Add(new XElement(_propPortNoXmlElementName, PortNo));
            return subElement;
        }

        public override void LoadXml(XElement xml)
        {

            base.LoadXml(xml);
            // The protocol is matched by name, and First throws if no reference protocol has that
            // name.
            NetworkProtocol = _referenceModel.NetworkProtocols.First(r => r.Value.Name == xml.Element(_propNetworkProtocolXmlElementName).Value).Value;

            if (NetworkProtocol.ID == BroadcastProtocolId)
            {
                // For the broadcast protocol, any stored address is ignored and the limited
                // broadcast address is used.
                IpAddress = "255.255.255.255";
            }
            else
            {
                IpAddress = xml.Element(_propIpAddressXmlElementName).Value;
            }
            PortNo = XmlHelpers.GetInt32Value(xml, _propPortNoXmlElementName);

        }

        public override void Validate(ModelStateDictionary modelState)
        {
            base.Validate(modelState);

            if (!IsEnabledAllOwners)
                return;

            IPAddress address;

            if (!IPAddress.TryParse(IpAddress, out address) || IpAddress == "0.0.0.0")
            {
                string validationMsg = "A valid IP Address must be entered.";
                AddError("IpAddress", validationMsg, ref modelState, "IP Address");
            }

            var lowPortWarn = 10000;
            // PortNo is not nullable, so an unset port of 0 also triggers this warning.
            if (PortNo < lowPortWarn)
            {
                string validationWarning = "Ports lower than 10,000 are non-standard.";
                AddWarning("PortNo", validationWarning, "Port No.");
            }
        }

        public override ConfigModel GetCopy()
        {
            var copy = new NetworkInterfaceModel();

            setConfigModelCopyProperties(this, copy);
            setSensorInterfaceCopyProperties(this, copy);

            // The protocol reference is shared with the original rather than cloned; the address
            // and port are plain values.
            copy.NetworkProtocol = NetworkProtocol;
            copy.IpAddress = IpAddress;
            copy.PortNo = PortNo;

            // Each owned message definition is copied and linked twice. The new interface owns the
            // copy at the message's display order, and the message copy records the new interface
            // as its owner with order 0.
            foreach (var MessageDefinition in MessageDefinitions)
            {
                var messageDefinitionCopy = MessageDefinition.GetCopy();
                var newCopyRel = new RelationshipModel(messageDefinitionCopy, RelationshipType.Owner, ((IDisplayOrderedObject)messageDefinitionCopy).DisplayOrder, "");
                copy.Relationships.Add(newCopyRel);

                var newOwnedBy = new RelationshipModel(copy, RelationshipType.OwnedBy, 0, "");
                messageDefinitionCopy.Relationships.Add(newOwnedBy);
            }

            return copy;
        }
    }
}
