/*
 * Models a COM port sensor interface. Its serial settings (port, parity, stop bits, baud rate,
 * data bits and flow control) are validated by attributes and converted to and from XML under
 * element names fetched once in the constructor from the reference model. On load, parity, stop
 * bits and flow control are matched to reference entries by name. Installation status comes from
 * the first relationship of the current-installation type. GetCopy builds a new interface through
 * three copy helpers, then adds copies of each message definition linked both ways by owner and
 * owned-by relationships.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Linq;
using CALLAREL.CFEModel.Infrastructure;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CustomAttributes.Validation;
using CALLAREL.Validation;
using System.Collections.Immutable;
#endregion

namespace CALLAREL.CFEModel.Models
{
    public class ComInterfaceModel : SensorInterfaceModel, IComPort, IInstallableConfigModel
    {
        #region Member Vars

        /// <summary>
        /// Filled once in the constructor from the reference model's property-name map. A missing
        /// key throws there, so all six entries must exist before any instance is created.
        /// </summary>
        protected readonly string _propComPortXmlElementName;
        protected readonly string _propParityXmlElementName;
        protected readonly string _propStopBitsXmlElementName;
        protected readonly string _propBaudRateXmlElementName;
        protected readonly string _propDataBitsXmlElementName;
        protected readonly string _propFlowControlXmlElementName;
        #endregion
        #region Class Constructors

        public ComInterfaceModel()
        {
            ConfigModelType = ConcreteType.ComInterfaceModel;

            InstallationHistory = new List<DeviceInstallationModel>();

            // _referenceModel must already be available at this point, since the element names are
            // looked up in the constructor body.
            _propComPortXmlElementName = _referenceModel.PropertyNameToXmlElementName["ComPort"].Name;
            _propParityXmlElementName = _referenceModel.PropertyNameToXmlElementName["Parity"].Name;
            _propStopBitsXmlElementName = _referenceModel.PropertyNameToXmlElementName["StopBits"].Name;
            _propBaudRateXmlElementName = _referenceModel.PropertyNameToXmlElementName["BaudRate"].Name;
            _propDataBitsXmlElementName = _referenceModel.PropertyNameToXmlElementName["DataBits"].Name;
            _propFlowControlXmlElementName = _referenceModel.PropertyNameToXmlElementName["FlowControl"].Name;
        }

        #endregion
        #region Class Properties

        public override string Name
        {
            get
            {
                // Derived from the port number, so for example ComPort 3 gives "COM3". Name cannot
                // be set independently of the port.
                return "COM" + ComPort.ToString();
            }
        }

        /// <summary>
        /// Port numbers are accepted from 0 to 99 inclusive.
        /// </summary>
        [CriticalRequired(ErrorMessage = "The COM Port is required.")]
        [Range(0, 99, ErrorMessage = "COM Port number must be between 0 and 99.")]
        [IncludeInSearch(false, "COM Port")]
        public int ComPort { get; set; }

        [CriticalRequired(ErrorMessage = "Parity is required.")]
        [IncludeInSearch(false, "Parity")]
        public RefModel Parity { get; set; }

        [CriticalRequired(ErrorMessage = "Stop Bits are required.")]
        [IncludeInSearch(false, "Stop Bits")]
        public RefModel StopBits { get; set; }

        [CriticalRequired(ErrorMessage = "Baud Rate is required.")]
        [IncludeInSearch(false, "Baud Rate")]
        public int BaudRate { get; set; }

        [CriticalRequired(ErrorMessage = "Data Bits are required.")]
        [IncludeInSearch(false, "Data Bits")]
        public int DataBits { get; set; }

        [CriticalRequired(ErrorMessage = "Flow Control is required.")]
        [IncludeInSearch(false, "Flow Control")]
        public RefModel FlowControl { get; set; }

        public IEnumerable<DeviceInstallationModel> InstallationHistory { get; set; }

        public IInstallableConfigModel CurrentlyInstalledModel
        {
            get
            {
                // Only the first CurrentInstallation relationship is used. If its related model is
                // not an IInstallableConfigModel, the result is null and IsInstalled is false.
                var installationChanges = Relationships.FirstOrDefault(r => r.Type == RelationshipType.CurrentInstallation);
                if (installationChanges == null) return null;
                return installationChanges.RelatedConfigModel as IInstallableConfigModel;
            }
        }

        public bool IsInstalled
        {
            get { return CurrentlyInstalledModel != null; }
        }
        #endregion
        #region Class Methods

        public override ConfigModel GetCopy()
        {
            var comInterfaceCopy = new ComInterfaceModel();
            setConfigModelCopyProperties(this, comInterfaceCopy);
            setSensorInterfaceCopyProperties(this, comInterfaceCopy);
            setComInterfaceCopyProperties(this, comInterfaceCopy);

            foreach (var messageDefinition in MessageDefinitions)
            {
                var messageDefinitionCopy = messageDefinition.GetCopy();

                // The child's owner link takes the copied definition's display order. The cast
                // throws if the copy does not implement IDisplayOrderedObject.
                var mainRelationshipForChild = new RelationshipModel(messageDefinitionCopy, RelationshipType.Owner,
                    ((IDisplayOrderedObject)messageDefinitionCopy).DisplayOrder, "");
                comInterfaceCopy.Relationships.Add(mainRelationshipForChild);

                // The back link from child to parent always uses order 0 and an empty string.
                var mainRelationshipForParent = new RelationshipModel(comInterfaceCopy, RelationshipType.OwnedBy, 0, "");
                messageDefinitionCopy.Relationships.Add(mainRelationshipForParent);
            }

            return comInterfaceCopy;
        }




        #region XmlSerializable methods

        public override XElement GetXml()
        {
            // The base element comes first, and this class appends its six settings after it in a
            // fixed order.
            XElement xml = base.GetXml();
            xml.Add(new XElement(_propComPortXmlElementName, this.ComPort));

            // Replaces the stored stub with the full reference entry so its Name is available.
            // GetXml therefore also changes the Parity property of this instance.
            Parity = XmlHelpers.GetFullRefModelFromStub(Parity,
                _referenceModel.Parities.ToImmutableDictionary(k => k.Key, v => (RefModel)v.Value));
            // Parity must resolve to a non-null entry here, or reading Name throws.
            xml.Add(new XElement(_propParityXmlElementName, Parity.Name));

            StopBits = XmlHelpers.GetFullRefModelFromStub(StopBits,
                _referenceModel.StopBits.ToImmutableDictionary(k => k.Key, v => (RefModel)v.Value));
            xml.Add(new XElement(_propStopBitsXmlElementName, StopBits.Name));

            xml.Add(new XElement(_propBaudRateXmlElementName, this.BaudRate));
            xml.Add(new XElement(_propDataBitsXmlElementName, this.DataBits));

            FlowControl = XmlHelpers.GetFullRefModelFromStub(FlowControl,
                _referenceModel.FlowControls.ToImmutableDictionary(k => k.Key, v => (RefModel)v.Value));
            xml.Add(new XElement(_propFlowControlXmlElementName, FlowControl.Name));

            return xml;
        }

        public override void LoadXml(XElement xml)
        {
            base.LoadXml(xml);

            this.ComPort = XmlHelpers.GetInt32Value(xml, _propComPortXmlElementName);
            // Matched by name. First throws InvalidOperationException when no entry matches, and a
            // missing element throws inside the lambda.
            this.Parity = _referenceModel.Parities.First(r => r.Value.Name == xml.Element(_propParityXmlElementName).Value).Value;
            this.StopBits = _referenceModel.StopBits.First(r => r.Value.Name == xml.Element(_propStopBitsXmlElementName).Value).Value;
            this.BaudRate = XmlHelpers.GetInt32Value(xml, _propBaudRateXmlElementName);
            this.DataBits = XmlHelpers.GetInt32Value(xml, _propDataBitsXmlElementName);
            if (xml.Element(_propFlowControlXmlElementName) == null)
            {
                // A missing flow-control element falls back to the None entry, so older XML
                // without it still loads. Parity and stop bits have no such fallback.
                this.FlowControl = _referenceModel.FlowControls[(int)CALLAREL.CFEModel.FlowControl.None];
            }
            else
            {
                this.FlowControl = _referenceModel.FlowControls.First(r => r.Value.Name == xml.Element(_propFlowControlXmlElementName).Value).Value;
            }
        }




        #endregion // XmlSerializable methods


        #endregion // Class Methods
    }
    }
