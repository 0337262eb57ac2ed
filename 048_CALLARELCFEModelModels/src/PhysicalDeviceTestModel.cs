/*
 * Holds one physical device test record (ID, date, results and tester) and carries validation
 * attributes on its data properties. It converts to and from an XML element whose name is looked
 * up once per instance in ReferenceModel. Equality and hashing compare all four properties.
 * GetCopy duplicates the data under a new ID.
 */
using System;
using System.Xml.Linq;
using CALLAREL.CFEModel.Infrastructure;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CustomAttributes.Validation;

namespace CALLAREL.CFEModel.Models
{
    public class PhysicalDeviceTestModel : IXmlObject
    {
        #region Fields

        /// <summary>
        /// GetXml and LoadXml both use this one name, so an element written by GetXml passes the
        /// name check in LoadXml.
        /// </summary>
        private readonly string _pdPropPhysicalDeviceTestsXmlElementName;

        #endregion Fields

        #region Constructors

        public PhysicalDeviceTestModel()
        {
            // The key is the name of PhysicalDeviceModel.PhysicalDeviceTests, so each test element
            // takes the XML name mapped to that collection property. The lookup runs on every
            // construction, including the one inside GetCopy.
            _pdPropPhysicalDeviceTestsXmlElementName = ReferenceModel.Instance.PropertyNameToXmlElementName[nameof(PhysicalDeviceModel.PhysicalDeviceTests)].Name;
        }

        #endregion Constructors

        #region Properties

        public Guid PhysicalDeviceTestID { get; set; }

        [CriticalRequired(ErrorMessage = "The Test Date is required.")]
        [IncludeInSearch(false, "Device Test")]
        public DateTime TestDate { get; set; }

        [CriticalStringLength(4000, ErrorMessage = "Test Results cannot be more than 4000 characters.")]
        [CriticalRequired(ErrorMessage = "The Test Results are required.")]
        [IncludeInSearch(false, "Device Test")]
        public string TestResults { get; set; }

        [CriticalRequired]
        [CriticalStringLength(64, ErrorMessage = "Tester cannot be more than 64 characters.")]
        [IncludeInSearch(false, "Device Test")]
        public string Tester { get; set; }

        #endregion Properties

        #region IXmlObject Implementation

        public XElement GetXml()
        {
            var result = new XElement(_pdPropPhysicalDeviceTestsXmlElementName);
            result.Add(new XAttribute("physical_device_test_id", PhysicalDeviceTestID));
            // The date is written through XmlHelpers so that GetDateTimeValue in LoadXml can read
            // the same format back.
            result.Add(new XElement("test_date", XmlHelpers.GetXmlDateTimeString(TestDate)));
            result.Add(new XElement("test_results", TestResults));
            result.Add(new XElement("tester", Tester));
            return result;
        }

        public void LoadXml(XElement xml)
        {
            // An element with any other name is ignored without an error, and every property keeps
            // its previous value.
            if (xml.Name.LocalName != _pdPropPhysicalDeviceTestsXmlElementName)
                return;

            PhysicalDeviceTestID = XmlHelpers.GetGuidValueFromAttribute(xml, "physical_device_test_id");
            TestDate = XmlHelpers.GetDateTimeValue(xml, "test_date");
            TestResults = xml.Element("test_results").Value;
            Tester = xml.Element("tester").Value;
        }

        public void LoadXml(string xml)
        {
            LoadXml(XElement.Parse(xml));
        }

        #endregion IXmlObject Implementation

        #region Overrides

        public override bool Equals(object obj)
        {
            if (!(obj is PhysicalDeviceTestModel))
                return false;

            if (this == obj)
                return true;

            if (this == null || obj == null)
                return false;

            // All four values must match, including the ID, so two tests with identical date,
            // results and tester but different IDs are unequal.
            return PhysicalDeviceTestID == (obj as PhysicalDeviceTestModel).PhysicalDeviceTestID &&
                TestDate == (obj as PhysicalDeviceTestModel).TestDate &&
                TestResults == (obj as PhysicalDeviceTestModel).TestResults &&
                Tester == (obj as PhysicalDeviceTestModel).Tester;
        }

        public override int GetHashCode()
        {
            if (this == null)
                return 0;

            var hPhysicalDeviceTestID = PhysicalDeviceTestID.GetHashCode();
            var hTestDate = TestDate.GetHashCode();
            var hTestResults = TestResults == null ? 0 : TestResults.GetHashCode();
            var hTester = Tester == null ? 0 : Tester.GetHashCode();

            // The field hashes are combined with XOR, and null strings count as 0, so instances
            // that Equals treats as equal always get equal hashes.
            return hPhysicalDeviceTestID ^ hTestDate ^ hTestResults ^ hTester;
        }

        #endregion Overrides

        #region Public Methods

        public PhysicalDeviceTestModel GetCopy()
        {
            var result = new PhysicalDeviceTestModel();
            // Because the copy gets a fresh ID, it never Equals its source, even though its date,
            // results and tester are the same.
            result.PhysicalDeviceTestID = Guid.NewGuid();
            result.TestDate = TestDate;
            result.TestResults = TestResults;
            result.Tester = Tester;

            return result;
        }

        #endregion Public Methods
    }
}
