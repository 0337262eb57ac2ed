/*
 * Adds a port number to the sensor-interface base, and the display name is built from it. GetXml
 * and LoadXml handle the base fields first, then one PortNo element whose name is looked up once
 * in the constructor. Validate runs the base checks, then warns about low ports. GetCopy
 * duplicates the owned message definitions and links each duplicate to the copy in both
 * directions.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;
using System.Xml.Linq;
using XmlElementName = System.Xml.Linq.XName;
using CALLAREL.CFEModel.Infrastructure;
using CALLAREL.CFEModel.Interfaces;
using ValidationAttributes = CALLAREL.CustomAttributes.Validation;

namespace CALLAREL.CFEModel.Models
{
  public class ManualInterfaceModel : SensorInterfaceModel
  {

    /// <summary>
    /// Resolved once from the reference model's property map in the constructor, then reused for
    /// both writing and reading PortNo.
    /// </summary>
    protected readonly string _propPortNoXmlElementName;

    public ManualInterfaceModel()
      : base()
    {
      ConfigModelType = ConcreteType.ManualInterfaceModel;
      _propPortNoXmlElementName = _referenceModel.PropertyNameToXmlElementName["PortNo"].Name;
    }

    public override string Name
    {
      get
      {
        // For PortNo 10110 this gives "Manual:10110".
        return "Manual:" + this.PortNo.ToString();
      }
    }

    [ValidationAttributes.CriticalRequired(ErrorMessage = "The Port No. is required.")]
    [Range(0, 65535, ErrorMessage = "Port Number must be between 0 and 65535.")]
    [IncludeInSearch(false, "Port No.")]
    public int PortNo { get; set; }

    #region XML Serialization
    public override XElement GetXml()
    {
      var xml = base.GetXml();

      // XML element for PortNo
      xml.Add(new XElement(_propPortNoXmlElementName, PortNo));
      return xml;
    }

    /// <summary>
    /// A missing PortNo element loads as 0, because GetInt32Value returns 0 when the child is
    /// absent.
    /// </summary>
    public override void LoadXml(XElement xml)
    {
      // Load common Sensor Interface properties
      base.LoadXml(xml);

      // Load Manual Interface-specific properties
      PortNo = Models.XmlHelpers.GetInt32Value(xml, _propPortNoXmlElementName);
    }
    #endregion XML Serialization

    public override void Validate(ModelStateDictionary modelState)
    {
      base.Validate(modelState);

      if (!this.IsEnabledAllOwners) { return; }
      // Range accepts 0 to 65535, so a port such as 5000 is valid but still gets this warning.
      if (this.PortNo < 10000)
      {
        string warningMessage = "Ports lower than 10,000 are non-standard.";
        AddWarning("PortNo", warningMessage, "Port No.");
      }
    }

    public override ConfigModel GetCopy()
    {
      ManualInterfaceModel copy = new ManualInterfaceModel();
      setConfigModelCopyProperties(this, copy);
      setSensorInterfaceCopyProperties(this, copy);
      copy.PortNo = this.PortNo;
      foreach (var md in this.MessageDefinitions)
      {
        var mdCopy = md.GetCopy();
        // The copy gets an Owner link that keeps the duplicate's DisplayOrder, and the duplicate
        // gets an OwnedBy link back with order 0.
        copy.Relationships.Add(new RelationshipModel(mdCopy, RelationshipType.Owner, ((IDisplayOrderedObject)mdCopy).DisplayOrder, ""));
        mdCopy.Relationships.Add(new RelationshipModel(copy, RelationshipType.OwnedBy, 0, ""));
      }
      return copy;
    }
  }
}
