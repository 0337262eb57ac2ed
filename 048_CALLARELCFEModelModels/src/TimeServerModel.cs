/*
 * A physical device for a time server with a protocol, a protocol version and an IP address. The
 * constructor looks up the three XML element names once. GetXml and LoadXml use these names after
 * the base device fields, and the two methods must agree on the element names. Validate adds an IP
 * check to the base rules. GetCopy copies the three properties after the shared device ones.
 */
using System;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using System.Xml.Linq;
using CALLAREL.CFEModel.Infrastructure;
using System.ComponentModel.DataAnnotations;
using System.Xml;
using System.Collections.Immutable;

using XmlElementName = System.Xml.Linq.XName;
using ValidationAttributes = CALLAREL.CustomAttributes.Validation;
using CALLAREL.Validation;

namespace CALLAREL.CFEModel.Models
{
  public class TimeServerModel : PhysicalDeviceModel
  {
    /// <summary>
    /// These hold element names, not values, and are filled once in the constructor from the
    /// reference model's property map.
    /// </summary>
    protected readonly string _propTimeServerProtocolXmlElementName;
    protected readonly string _protocolVersionXmlElementName;
    protected readonly string _ipAddressXmlElementName;

    public TimeServerModel()
    {
      ConfigModelType               = ConcreteType.TimeServerModel;
      _propTimeServerProtocolXmlElementName = _referenceModel.PropertyNameToXmlElementName["TimeServerProtocol"].Name;
      _protocolVersionXmlElementName        = _referenceModel.PropertyNameToXmlElementName["ProtocolVersion"].Name;
      _ipAddressXmlElementName              = _referenceModel.PropertyNameToXmlElementName["IpAddress"].Name;
    }

    [ValidationAttributes.CriticalRequired(ErrorMessage = "Time Server Protocol is required.")]
    [IncludeInSearch(false, "Time Server Protocol")]
    public RefModel TimeServerProtocol { get; set; }

    [ValidationAttributes.CriticalStringLength(30, ErrorMessage = "Protocol Version cannot be more than 30 characters.")]
    [IncludeInSearch(false, "Protocol Version")]
    public string ProtocolVersion { get; set; }

    [ValidationAttributes.IPAddressString()]
    [IncludeInSearch(false, "IP Address")]
    public string IpAddress { get; set; }

    public override ConfigModel GetCopy()
    {
      TimeServerModel copy = new TimeServerModel();
      populatePhysicalDeviceModelCopy(copy);
      // Assigns the same RefModel instance, so the copy and the original share one protocol
      // object.
      copy.TimeServerProtocol = this.TimeServerProtocol;
      copy.ProtocolVersion = this.ProtocolVersion;
      copy.IpAddress = this.IpAddress;
      return copy;
    }

    public override void Validate(ModelStateDictionary modelState)
    {
      base.Validate(modelState);
      // Verify all required fields are present and are valid
      IPAddress result;
      if (IPAddress.TryParse(IpAddress, out result) == false || IpAddress == "0.0.0.0")
      {
        AddError("IpAddress", "A valid IP Address must be added for QAQC to acquire the Time Server data.", ref modelState, "IP Address", false);
      }

    }

    #region XML Serialization
    public override XElement GetXml()
    {
      XElement config = base.GetXml();

      // A stub protocol with an ID but no name is replaced by the full reference entry so Name can
      // be written. This also overwrites the property itself. The protocol must not be null,
      // because .Name is read next.
      TimeServerProtocol = XmlHelpers.GetFullRefModelFromStub(TimeServerProtocol, _referenceModel.TimeServerProtocols);
      config.Add(new XElement(_propTimeServerProtocolXmlElementName, TimeServerProtocol.Name));
      // With false, an empty or null version or IP writes no element, and GetNullableString later
      // reads it back as null.
      XmlHelpers.AddNullableElement(config, _protocolVersionXmlElementName, ProtocolVersion, false);
      XmlHelpers.AddNullableElement(config, _ipAddressXmlElementName, IpAddress, false);
      return config;
    }

    public override void LoadXml(XElement xml)
    {
      // Load common device properties
      base.LoadXml(xml);

      // Load the Xml into the object
      TimeServerProtocol = _referenceModel.TimeServerProtocols.First(r => r.Value.Name == xml.Element(_propTimeServerProtocolXmlElementName).Value).Value;
      ProtocolVersion = XmlHelpers.GetNullableString(xml, _protocolVersionXmlElementName);
      IpAddress       = XmlHelpers.GetNullableString(xml, _ipAddressXmlElementName);
    }
    #endregion
  }
}
