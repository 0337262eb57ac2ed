/*
 * Holds one physical device's configuration, checks it, and converts it to and from a
 * "physical_device" XML element. The constructor reads the XML element names and the user-editable
 * reference setup for Type, Manufacturer and ModelNo from _referenceModel, and GetXml and LoadXml
 * depend on both. GetXml also replaces reference selections on the model with full entries looked
 * up in _referenceModel. Device images and child devices are not stored fields; they are derived
 * on each read from the Owner entries in Relationships, which populatePhysicalDeviceModelCopy also
 * rebuilds for a copy.
 */
#region Using Directives

using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CustomAttributes.Validation;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web.Mvc;
using System.Xml.Linq;
using CALLAREL.CFEModel.Infrastructure;

#endregion

namespace CALLAREL.CFEModel.Models
{
  public abstract class PhysicalDeviceModel : ConfigModel, IDisplayOrderedObject, IDisplayNameObject
  {
    /// <summary>
    /// These names are filled once in the constructor from
    /// _referenceModel.PropertyNameToXmlElementName, keyed by property name. GetXml and LoadXml
    /// both use them, so a written element is looked up again under the same name.
    /// </summary>
    protected readonly string _propDisplayNameXmlElementName;
    protected readonly string _propSerialNoXmlElementName;
    protected readonly string _propLocationXmlElementName;
    protected readonly string _propDisplayOrderXmlElementName;
    protected readonly string _propIsNoCalibrationXmlElementName;
    protected readonly string _propMeasRefSystemXmlElementName;
    protected readonly string _propXLocationXmlElementName;
    protected readonly string _propYLocationXmlElementName;
    protected readonly string _propZLocationXmlElementName;
    protected readonly string _propCDNumberXmlElementName;
    protected readonly string _propIsExternalXmlElementName;
    protected readonly string _propTimeSourceDeviceIDXmlElementName;

    protected readonly string _pdPropPhysicalDeviceCalibrationsXmlElementName;
    protected readonly string _pdPropPhysicalDeviceTestsXmlElementName;

    /// <summary>
    /// The calibration and test lists start empty rather than null, so LatestDeviceCalibration,
    /// LatestDeviceTest, Validate and the copy loops work on a new instance before any LoadXml.
    /// </summary>
    public PhysicalDeviceModel()
      : base()
    {
      PhysicalDeviceCalibrations = new List<PhysicalDeviceCalibrationModel>();
      PhysicalDeviceTests = new List<PhysicalDeviceTestModel>();
      // First() throws InvalidOperationException unless _referenceModel has an entry whose parent
      // type name is "PhysicalDeviceModel" and whose property name matches. Derived classes get
      // the same entry because the parent name is a fixed string.
      UserEditableRefProperty uerProp = _referenceModel.UserEditableRefProperties.First(
                                          p => p.ParentModelTypeName == "PhysicalDeviceModel" && p.PropertyName == "Type");
      Type = new UserEditableReferenceModel(uerProp);
      uerProp = _referenceModel.UserEditableRefProperties.First(
                  p => p.ParentModelTypeName == "PhysicalDeviceModel" && p.PropertyName == "Manufacturer");
      Manufacturer = new UserEditableReferenceModel(uerProp);
      uerProp = _referenceModel.UserEditableRefProperties.First(
                  p => p.ParentModelTypeName == "PhysicalDeviceModel" && p.PropertyName == "ModelNo");
      ModelNo = new UserEditableReferenceModel(uerProp);

      _propDisplayNameXmlElementName = _referenceModel.PropertyNameToXmlElementName[nameof(DisplayName)].Name;
      _propSerialNoXmlElementName = _referenceModel.PropertyNameToXmlElementName[nameof(SerialNo)].Name;
      _propLocationXmlElementName = _referenceModel.PropertyNameToXmlElementName[nameof(Location)].Name;
      _propDisplayOrderXmlElementName = _referenceModel.PropertyNameToXmlElementName[nameof(DisplayOrder)].Name;
      _propIsNoCalibrationXmlElementName = _referenceModel.PropertyNameToXmlElementName[nameof(IsNoCalibration)].Name;
      _propMeasRefSystemXmlElementName = _referenceModel.PropertyNameToXmlElementName[nameof(MeasRefSystem)].Name;
      _propXLocationXmlElementName = _referenceModel.PropertyNameToXmlElementName[nameof(XLocation)].Name;
      _propYLocationXmlElementName = _referenceModel.PropertyNameToXmlElementName[nameof(YLocation)].Name;
      _propZLocationXmlElementName = _referenceModel.PropertyNameToXmlElementName[nameof(ZLocation)].Name;
      _propCDNumberXmlElementName = _referenceModel.PropertyNameToXmlElementName[nameof(CDNumber)].Name;
      _propIsExternalXmlElementName = _referenceModel.PropertyNameToXmlElementName[nameof(IsExternal)].Name;
      _propTimeSourceDeviceIDXmlElementName = _referenceModel.PropertyNameToXmlElementName[nameof(TimeSourceDeviceID)].Name;
      _pdPropPhysicalDeviceCalibrationsXmlElementName = _referenceModel.PropertyNameToXmlElementName[nameof(PhysicalDeviceCalibrations)].Name;
      _pdPropPhysicalDeviceTestsXmlElementName = _referenceModel.PropertyNameToXmlElementName[nameof(PhysicalDeviceTests)].Name;
    }


    #region Properties

    /// <summary>
    /// With no serial number the name is just DisplayName. Otherwise, typed-in text for Type takes
    /// priority over the selected type's name. Example: empty UserEnteredValue, selected "Pump",
    /// SerialNo "A12" gives "Pump-A12". With no type at all the result is "-A12".
    /// </summary>
    public override string Name
    {
      get
      {
        if (string.IsNullOrEmpty(SerialNo))
          return DisplayName;

        // Get the type
        string type = string.IsNullOrEmpty(Type.UserEnteredValue) ? (Type.SelectedRefModel == null ? "" :
                      Type.SelectedRefModel.Name) : Type.UserEnteredValue;
        return type + "-" + SerialNo;
      }
    }

    /// <summary>
    /// Required and at most 64 characters; the same value is what Name falls back to when SerialNo
    /// is empty.
    /// </summary>
    [CriticalRequired(ErrorMessage = "The Display Name is required.")]
    [CriticalStringLength(64,
    ErrorMessage = "Display Name cannot be more than 64 characters.")]
    [CFEModel.Infrastructure.IncludeInSearch(false, "Display Name")]
    public string DisplayName { get; set; }

    [CriticalRequired]
    [CFEModel.Infrastructure.IncludeInSearch(false, "Type")]
    public UserEditableReferenceModel Type { get; set; }

    [CriticalRequired]
    [CFEModel.Infrastructure.IncludeInSearch(false, "Manufacturer")]
    public UserEditableReferenceModel Manufacturer { get; set; }

    [CriticalRequired(ErrorMessage = "The Model No. is required.")]
    [CFEModel.Infrastructure.IncludeInSearch(false, "ModelNo")]
    public UserEditableReferenceModel ModelNo { get; set; }

    /// <summary>
    /// Optional, at most 128 characters; whether it is empty decides which form Name takes.
    /// </summary>
    [CriticalStringLength(128,
    ErrorMessage = "Serial Number cannot be more than 128 characters.")]
    [CFEModel.Infrastructure.IncludeInSearch(false, "Serial No.")]
    public string SerialNo { get; set; }

    [CFEModel.Infrastructure.IncludeInSearch(false, "Location")]
    public RefModel Location { get; set; }

    public override short DisplayOrder { get; set; }

    public bool IsNoCalibration { get; set; }

    [CFEModel.Infrastructure.IncludeInSearch(false, "Measurement Ref System")]
    public RefModel MeasRefSystem { get; set; }

    [CFEModel.Infrastructure.IncludeInSearch(false, "X Location")]
    public double? XLocation { get; set; }

    [CFEModel.Infrastructure.IncludeInSearch(false, "Y Location")]
    public double? YLocation { get; set; }

    [CFEModel.Infrastructure.IncludeInSearch(false, "Z Location")]
    public double? ZLocation { get; set; }

    [CriticalStringLength(32,
    ErrorMessage = "CD Number cannot be more than 32 characters.")]
    [CFEModel.Infrastructure.IncludeInSearch(false, "CD Number")]
    public string CDNumber { get; set; }

    public bool IsExternal { get; set; }

    /// <summary>
    /// The query is re-run over Relationships on every read. Owner entries whose related model is
    /// not a DeviceImageModel turn into null through "as" and are dropped by the final Where.
    /// </summary>
    public IEnumerable<DeviceImageModel> DeviceImages
    {
      get
      {
        IEnumerable<DeviceImageModel> deviceImageModels = (from r in Relationships
                                                           where r.Type == RelationshipType.Owner
                                                           select (r.RelatedConfigModel as
                                                           DeviceImageModel));
        return deviceImageModels.Where(i => i != null);
      }
    }

    public IEnumerable<PhysicalDeviceCalibrationModel> PhysicalDeviceCalibrations { get; set; }

    [CFEModel.Infrastructure.IncludeInSearch(true, "LatestDeviceCalibration")]
    public PhysicalDeviceCalibrationModel LatestDeviceCalibration
    {
      // Returns the calibration with the latest CalibrationDate, or null when the collection is
      // empty. Because OrderByDescending is stable, the earliest one in list order wins a tie on
      // date. The collection itself must not be null.
      get { return PhysicalDeviceCalibrations.OrderByDescending(c => c.CalibrationDate).FirstOrDefault(); }
    }

    public IEnumerable<PhysicalDeviceTestModel> PhysicalDeviceTests { get; set; }

    [CFEModel.Infrastructure.IncludeInSearch(true, "LatestDeviceTest")]
    public PhysicalDeviceTestModel LatestDeviceTest
    {
      // Same rule for tests using TestDate: null for an empty collection, first in list order on a
      // tie.
      get { return PhysicalDeviceTests.OrderByDescending(t => t.TestDate).FirstOrDefault(); }
    }

    public IEnumerable<PhysicalDeviceModel> ChildPhysicalDevices
    {
      get
      {
        // Reads the same Owner relationships as DeviceImages but keeps only PhysicalDeviceModel
        // instances, so image owners and child devices never mix.
        IEnumerable<PhysicalDeviceModel> physicalDeviceModels = (from r in Relationships
                                                                 where r.Type == RelationshipType.Owner
                                                                 select (r.RelatedConfigModel as
                                                                 PhysicalDeviceModel));
        return physicalDeviceModels.Where(c => c != null);
      }
    }



    public Guid? TimeSourceDeviceID { get; set; }

    #endregion


    #region Public Methods

    /// <summary>
    /// Order: base checks first, then the three user-editable references, then tests, then two
    /// warnings. Only the test check adds an error here; the type and external checks only warn.
    /// </summary>
    public override void Validate(ModelStateDictionary modelState)
    {
      base.Validate(modelState);

      validateUserEditableReferenceModel(this, Type, ref modelState);
      validateUserEditableReferenceModel(this, Manufacturer, ref modelState);
      validateUserEditableReferenceModel(this, ModelNo, ref modelState);

      // The break stops after the first test missing Tester or TestResults, so at most one error
      // is added however many tests are incomplete.
      foreach (PhysicalDeviceTestModel test in PhysicalDeviceTests)
      {
        string propertyName = "PhysicalDeviceTests";
        if (string.IsNullOrEmpty(test.TestResults) || string.IsNullOrEmpty(test.Tester))
        {
          string errorMessage = "All tests must have values for both \"Tested By\" and \"Results.\" " +
                                " Click the \"Add / Edit\" button for tests to correct.";
          AddError(propertyName, errorMessage, ref modelState, null, false);
          break;
        }
      }

      // Warns only when both Type and ModelNo have a selection, the model number is not an "other"
      // item, and the IDs differ. Example: Type ID 3 against a model number whose
      // PhysicalDeviceType.ID is 5 warns, naming both types.
      if (Type != null && ModelNo != null && Type.SelectedRefModel != null && ModelNo.SelectedRefModel != null &&
          !ModelNo.SelectedRefModel.IsOtherItem && Type.SelectedRefModel.ID != (ModelNo.SelectedRefModel as DeviceModelModel).PhysicalDeviceType.ID)
      {
        string warningMessage = "The Device Type (" + Type.SelectedRefModel.Name + ") does not match the " +
          "type for the Model No. (" +
          (ModelNo.SelectedRefModel as DeviceModelModel).PhysicalDeviceType.Name + ").";
        AddWarning("ModelNo.SelectedRefModel.ID", warningMessage, "Model No.");
      }

      // Only subclasses that implement IInstallableConfigModel can trigger this. It flags a device
      // marked external that is installed anyway.
      if (IsExternal && this is IInstallableConfigModel && ((IInstallableConfigModel)this).IsInstalled)
      {
        string warningMessage = "Device is marked as logging its data external to CALLAREL" +
                                ", but is installed to a Sensor Interface, which will log its data in " +
                                "CALLAREL.";
        AddWarning("IsExternal", warningMessage, null);
      }
    }


    /// <summary>
    /// Writes the ID as an attribute, then child elements in a fixed order, then calibrations and
    /// tests. It also has side effects: Type, Manufacturer, ModelNo, and any Location or
    /// MeasRefSystem with a positive ID are replaced on this model by the full entries found
    /// through GetFullRefModelFromStub.
    /// </summary>
    public override XElement GetXml()
    {
      // <physical_device physical_device_id="GUID">
      XElement element = new XElement("physical_device");
      element.Add(new XAttribute("physical_device_id", ID));

      // <name>Name</name>
      element.Add(new XElement(_propNameXmlElementName, Name));

      XmlHelpers.AddNullableElement(element, _propDescriptionXmlElementName, Description, false);
      XmlHelpers.AddNullableElement(element, _propCommentXmlElementName, Comment, false);
      XmlHelpers.AddNullableElement(element, _propKeywordsXmlElementName, Keywords, false);

      // PhysicalDeviceTypes and ModelNos are converted into immutable dictionaries of UERefModel
      // values before the lookup, while Manufacturers, Locations and MeasRefSystems are passed as
      // they are.
      Type.SelectedRefModel = XmlHelpers.GetFullRefModelFromStub(Type.SelectedRefModel, _referenceModel.PhysicalDeviceTypes.ToImmutableDictionary(k =>
        k.Key, v => (UERefModel)v.Value));
      // When nothing is selected the element is still written, with no content; LoadXml treats an
      // empty value as no selection.
      element.Add(new XElement(Type.SelectedItemXmlElementName, Type.SelectedRefModel?.Name));
      XmlHelpers.AddNullableElement(element, Type.UserEnteredValueXmlElementName, Type.UserEnteredValue, true);

      element.Add(new XElement(_propDisplayNameXmlElementName, DisplayName));
      Manufacturer.SelectedRefModel = XmlHelpers.GetFullRefModelFromStub(Manufacturer.SelectedRefModel, _referenceModel.Manufacturers);
      element.Add(new XElement(Manufacturer.SelectedItemXmlElementName, Manufacturer.SelectedRefModel?.Name));
      XmlHelpers.AddNullableElement(element, Manufacturer.UserEnteredValueXmlElementName, Manufacturer.UserEnteredValue, true);
      ModelNo.SelectedRefModel = XmlHelpers.GetFullRefModelFromStub(ModelNo.SelectedRefModel,
        _referenceModel.ModelNos.ToImmutableDictionary(k => k.Key, v => (UERefModel)v.Value));
      element.Add(new XElement(ModelNo.SelectedItemXmlElementName, ModelNo.SelectedRefModel?.Name));
      XmlHelpers.AddNullableElement(element, ModelNo.UserEnteredValueXmlElementName, ModelNo.UserEnteredValue, true);
      XmlHelpers.AddNullableElement(element, _propSerialNoXmlElementName, SerialNo, false);

      // A location with an ID of 0 or below is left out of the XML and is not resolved, so the
      // model's Location stays unchanged.
      if (Location != null && Location.ID > 0)
      {
        Location = XmlHelpers.GetFullRefModelFromStub(Location, _referenceModel.Locations);
        XmlHelpers.AddNullableElement(element, _propLocationXmlElementName, Location, false);
      }

      element.Add(new XElement(_propDisplayOrderXmlElementName, DisplayOrder));
      XmlHelpers.AddBooleanElement(element, _propIsNoCalibrationXmlElementName, IsNoCalibration);

      // Same rule as Location: written and resolved only for a positive ID.
      if (MeasRefSystem != null && MeasRefSystem.ID > 0)
      {
        MeasRefSystem = XmlHelpers.GetFullRefModelFromStub(MeasRefSystem, _referenceModel.MeasRefSystems);
        XmlHelpers.AddNullableElement(element, _propMeasRefSystemXmlElementName, MeasRefSystem, false);
      }

      XmlHelpers.AddNullableElement(element, _propXLocationXmlElementName, XLocation, false);
      XmlHelpers.AddNullableElement(element, _propYLocationXmlElementName, YLocation, false);
      XmlHelpers.AddNullableElement(element, _propZLocationXmlElementName, ZLocation, false);
      XmlHelpers.AddNullableElement(element, _propCDNumberXmlElementName, CDNumber, false);
      XmlHelpers.AddBooleanElement(element, _propIsExternalXmlElementName, IsExternal);
      
      // Both null and Guid.Empty count as no time source, and no element is written for either.
      if (TimeSourceDeviceID.HasValue && TimeSourceDeviceID.GetValueOrDefault() != Guid.Empty)
      {
        XmlHelpers.AddNullableElement(element, _propTimeSourceDeviceIDXmlElementName, TimeSourceDeviceID, false);
      }

      // Calibrations are written in ascending CalibrationDate order, followed by tests in
      // ascending TestDate order. A null collection is skipped here, although the Latest
      // properties would not accept one.
      if (PhysicalDeviceCalibrations != null)
      {
        foreach (PhysicalDeviceCalibrationModel deviceCal in
                 PhysicalDeviceCalibrations.OrderBy(c => c.CalibrationDate))
        {
          element.Add(deviceCal.GetXml());
        }
      }

      if (PhysicalDeviceTests != null)
      {
        foreach (PhysicalDeviceTestModel deviceTest in PhysicalDeviceTests.OrderBy(t => t.TestDate))
        {
          element.Add(deviceTest.GetXml());
        }
      }

      return element;
    }


    /// <summary>
    /// An element with another name is ignored, leaving the model unchanged. Name is never read
    /// back because it is computed from SerialNo, Type and DisplayName.
    /// </summary>
    public override void LoadXml(XElement xml)
    {
      if (xml.Name.LocalName != "physical_device")
        return;

      ID = XmlHelpers.GetGuidValueFromAttribute(xml, "physical_device_id");
      Description = XmlHelpers.GetNullableString(xml, _propDescriptionXmlElementName);
      Comment = XmlHelpers.GetNullableString(xml, _propCommentXmlElementName);
      Keywords = XmlHelpers.GetNullableString(xml, _propKeywordsXmlElementName);
      // Unlike the optional fields read through XmlHelpers, the display name element is read
      // directly, so the XML must contain it.
      DisplayName = xml.Element(_propDisplayNameXmlElementName).Value;

      // The type is matched by name, and First() throws if no PhysicalDeviceTypes entry has that
      // name. An empty value leaves whatever Type.SelectedRefModel already held.
      if (!string.IsNullOrEmpty(xml.Element(Type.SelectedItemXmlElementName).Value))
      {
        Type.SelectedRefModel = _referenceModel.PhysicalDeviceTypes.Where(r => r.Value.Name ==
                                                                  xml.Element(Type.SelectedItemXmlElementName).Value).First().Value;
      }

      Type.UserEnteredValue = XmlHelpers.GetNullableString(xml, Type.UserEnteredValueXmlElementName);

      // Kept in a local so it can also build the fallback model-number name below.
      var manufacturerString = xml.Element(Manufacturer.SelectedItemXmlElementName).Value;
      if (!string.IsNullOrEmpty(manufacturerString))
      {
        // ReSharper disable once SimplifyLinqExpression - simplification would make it harder to read
        Manufacturer.SelectedRefModel = _referenceModel.Manufacturers.Where(r => r.Value.Name ==
                                                                  xml.Element(Manufacturer.SelectedItemXmlElementName).Value).First().Value;
      }

      Manufacturer.UserEnteredValue = XmlHelpers.GetNullableString(xml, Manufacturer.UserEnteredValueXmlElementName);


      // Manufacturer must be resolved before this point: a model number only matches an entry with
      // the same name and the same manufacturer ID. Two null IDs also match, because null == null
      // is true for nullable comparisons.
      if (_referenceModel.ModelNos.Any(r => r.Value.Name == xml.Element(ModelNo.SelectedItemXmlElementName)
        .Value && r.Value.Manufacturer?.ID == Manufacturer.SelectedRefModel?.ID))
      {
        // ReSharper disable once SimplifyLinqExpression - simplification would make it harder to read
        ModelNo.SelectedRefModel = _referenceModel.ModelNos.Where(r => r.Value.Name ==
          xml.Element(ModelNo.SelectedItemXmlElementName).Value && r.Value.Manufacturer?.ID ==
            Manufacturer.SelectedRefModel?.ID).First().Value;
      }
      else if (!string.IsNullOrEmpty(manufacturerString))
      {
        // If there is no exact match but a manufacturer name is present, the generic entry for
        // that manufacturer is tried. Example: manufacturer "M1" gives "Other M1 Model". If that
        // entry is missing too, ModelNo.SelectedRefModel keeps its earlier value.
        var otherModelNo = "Other " + manufacturerString + " Model";

        if (_referenceModel.ModelNos.Any(r => r.Value.Name == otherModelNo))
          // ReSharper disable once SimplifyLinqExpression - simplification would make it harder to read
          ModelNo.SelectedRefModel = _referenceModel.ModelNos.Where(r => r.Value.Name == otherModelNo).First().Value;
      }

      ModelNo.UserEnteredValue = XmlHelpers.GetNullableString(xml, ModelNo.UserEnteredValueXmlElementName);
      SerialNo = XmlHelpers.GetNullableString(xml, _propSerialNoXmlElementName);
      // The Location and MeasRefSystem values read here are the ones that GetXml writes only when
      // their IDs are positive.
      Location = XmlHelpers.GetNullableRefModel(xml, _propLocationXmlElementName, _referenceModel.Locations);
      DisplayOrder = XmlHelpers.GetInt16Value(xml, _propDisplayOrderXmlElementName);
      IsNoCalibration = XmlHelpers.GetBooleanValue(xml, _propIsNoCalibrationXmlElementName);
      MeasRefSystem = XmlHelpers.GetNullableRefModel(xml, _propMeasRefSystemXmlElementName, _referenceModel.MeasRefSystems);
      XLocation = XmlHelpers.GetNullableDouble(xml, _propXLocationXmlElementName);
      YLocation = XmlHelpers.GetNullableDouble(xml, _propYLocationXmlElementName);
      ZLocation = XmlHelpers.GetNullableDouble(xml, _propZLocationXmlElementName);
      CDNumber = XmlHelpers.GetNullableString(xml, _propCDNumberXmlElementName);
      IsExternal = XmlHelpers.GetBooleanValue(xml, _propIsExternalXmlElementName);

      TimeSourceDeviceID = XmlHelpers.GetNullableGuid(xml, _propTimeSourceDeviceIDXmlElementName);

      // The property is assigned inside the loop. With no calibration elements it keeps its
      // earlier value instead of becoming an empty list; otherwise it ends up holding every
      // element read.
      var devCals = new List<PhysicalDeviceCalibrationModel>();
      foreach (XElement calXml in xml.Elements(_pdPropPhysicalDeviceCalibrationsXmlElementName))
      {
        var cal = new PhysicalDeviceCalibrationModel();
        cal.LoadXml(calXml);
        devCals.Add(cal);
        PhysicalDeviceCalibrations = devCals;
      }

      // Same pattern for tests: without test elements PhysicalDeviceTests keeps its earlier value.
      var devTests = new List<PhysicalDeviceTestModel>();
      foreach (XElement testXml in xml.Elements(_pdPropPhysicalDeviceTestsXmlElementName))
      {
        var test = new PhysicalDeviceTestModel();
        test.LoadXml(testXml);
        devTests.Add(test);
        PhysicalDeviceTests = devTests;
      }
    }


    #endregion

    #region Protected Methods

    /// <summary>
    /// Fills a copy that the caller has already created. Scalar and reference properties are
    /// assigned directly. Calibrations, tests, owned images and child devices are each copied
    /// through GetCopy and linked to the copy.
    /// </summary>
    protected void populatePhysicalDeviceModelCopy(PhysicalDeviceModel copy)
    {
      // Runs first, so the base ConfigModel state is in place before the device-specific fields
      // and relationships are added.
      setConfigModelCopyProperties(this, copy);

      copy.DisplayName = DisplayName;
      copy.Type = Type;
      copy.Manufacturer = Manufacturer;
      copy.ModelNo = ModelNo;
      copy.SerialNo = SerialNo;
      copy.Location = Location;
      copy.DisplayOrder = DisplayOrder;
      copy.IsNoCalibration = IsNoCalibration;
      copy.MeasRefSystem = MeasRefSystem;
      copy.XLocation = XLocation;
      copy.YLocation = YLocation;
      copy.ZLocation = ZLocation;
      copy.CDNumber = CDNumber;
      copy.IsExternal = IsExternal;

      // Each copied image is linked in both directions: an Owner entry on the copy that uses the
      // image's display order, and an OwnedBy entry on the image with order 0. The cast requires
      // GetCopy to return an IDisplayOrderedObject.
      foreach (DeviceImageModel diModel in DeviceImages)
      {
        ConfigModel newRelatedModel = diModel.GetCopy();
        RelationshipModel childRelationship = new RelationshipModel(newRelatedModel, RelationshipType.Owner,
          ((IDisplayOrderedObject)newRelatedModel).DisplayOrder, "");
        copy.Relationships.Add(childRelationship);
        RelationshipModel ownerRelationship = new RelationshipModel(copy, RelationshipType.OwnedBy, 0, "");
        newRelatedModel.Relationships.Add(ownerRelationship);
      }

      // New lists are built so the copy's collections hold the results of GetCopy rather than this
      // instance's calibration and test objects.
      var deviceCals = new List<PhysicalDeviceCalibrationModel>();
      foreach (PhysicalDeviceCalibrationModel deviceCal in PhysicalDeviceCalibrations)
      {
        PhysicalDeviceCalibrationModel newDeviceCal = deviceCal.GetCopy();
        deviceCals.Add(newDeviceCal);
      }
      copy.PhysicalDeviceCalibrations = deviceCals;

      var deviceTests = new List<PhysicalDeviceTestModel>();
      foreach (PhysicalDeviceTestModel deviceTest in PhysicalDeviceTests)
      {
        PhysicalDeviceTestModel newDeviceTest = deviceTest.GetCopy();
        deviceTests.Add(newDeviceTest);
      }
      copy.PhysicalDeviceTests = deviceTests;

      // Child devices are copied through their own GetCopy and linked the same way as images. A
      // subclass copy that calls this method therefore also copies its own children.
      foreach (PhysicalDeviceModel c in ChildPhysicalDevices)
      {
        ConfigModel newRelatedModel = c.GetCopy();
        RelationshipModel childRelationship = new RelationshipModel(newRelatedModel, RelationshipType.Owner,
          ((IDisplayOrderedObject)newRelatedModel).DisplayOrder, "");
        copy.Relationships.Add(childRelationship);
        RelationshipModel ownerRelationship = new RelationshipModel(copy, RelationshipType.OwnedBy, 0, "");
        newRelatedModel.Relationships.Add(ownerRelationship);
      }

      // Assigned last. GetXml writes this value only when it is neither null nor Guid.Empty.
      copy.TimeSourceDeviceID = TimeSourceDeviceID;
    }


    #endregion
  }
}
