/*
 * Holds one calibration record for a physical device: ID, date, optional file and notes. The XML
 * element name comes from the reference model's PhysicalDeviceCalibrations entry, and GetXml and
 * LoadXml share it, with the file nested inside a calibration_file wrapper. Equality and hashing
 * compare the file only by its CallarelFileID, and GetCopy makes a record with a fresh ID.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Xml.Linq;
using CALLAREL.CFEModel.Infrastructure;
using CALLAREL.CustomAttributes.Validation;

namespace CALLAREL.CFEModel.Models
{
    public class PhysicalDeviceCalibrationModel
    {
        #region local variables

        private readonly string _pdPropPhysicalDeviceCalibrationsXmlElementName;

        #endregion


        public PhysicalDeviceCalibrationModel()
        {
            // Resolved per instance, so that GetXml and LoadXml use the same element name. The
            // reference model must hold a PhysicalDeviceCalibrations entry.
            _pdPropPhysicalDeviceCalibrationsXmlElementName = ReferenceModel.Instance.PropertyNameToXmlElementName["PhysicalDeviceCalibrations"].Name;
        }

        #region Properties


        public Guid DeviceCalibrationID { get; set; }

        [CriticalRequired(ErrorMessage = "The Calibration Date is required.")]
        [IncludeInSearch(false, "Device Calibration")]
        public DateTime CalibrationDate { get; set; }

        [IncludeInSearch(false, "Device Calibration")]
        public CallarelFileModel CalibrationFile { get; set; }

        [CriticalStringLength(256, ErrorMessage = "Notes cannot be more than 256 characters.")]
        [IncludeInSearch(false, "Device Calibration")]
        public string Notes { get; set; }

        #endregion


        public XElement GetXml()
        {
            var physDevCalEl = new XElement(_pdPropPhysicalDeviceCalibrationsXmlElementName);

            physDevCalEl.Add(new XAttribute("device_calibration_id", this.DeviceCalibrationID));
            // The date is written as text through XmlHelpers under calibration_date, which is the
            // element LoadXml reads it back from.
            physDevCalEl.Add(new XElement("calibration_date", XmlHelpers.GetXmlDateTimeString(this.CalibrationDate)));
            if (this.CalibrationFile != null)
            {
                var callarelFileEl = this.CalibrationFile.GetXml();
                // The file element is wrapped in calibration_file, and LoadXml looks for callarel_file
                // inside that wrapper.
                physDevCalEl.Add(new XElement("calibration_file", callarelFileEl));
            }
            // Notes are written through AddNullableElement, and LoadXml reads them back with
            // GetNullableString.
            XmlHelpers.AddNullableElement(physDevCalEl, "notes", this.Notes);

            return physDevCalEl;
        }

        public void LoadXml(XElement xml)
        {
            // if this is not target xml, do nothing
            if (xml.Name.LocalName != _pdPropPhysicalDeviceCalibrationsXmlElementName) return;

            // Elements with any other name return early and leave the model unchanged. Otherwise
            // the ID comes from the device_calibration_id attribute.
            this.DeviceCalibrationID = XmlHelpers.GetGuidValueFromAttribute(xml, "device_calibration_id");
            this.CalibrationDate = XmlHelpers.GetDateTimeValue(xml, "calibration_date");
            // A missing calibration_file wrapper means no file. When the wrapper is present, a new
            // file model is created every time.
            if (xml.Element("calibration_file") == null)
            {
                this.CalibrationFile = null;
            }
            else
            {
                // A calibration_file element with no callarel_file child passes null to the file
                // model's LoadXml.
                var callarelFileEl = xml.Element("calibration_file").Element("callarel_file");
                this.CalibrationFile = new CallarelFileModel();
                this.CalibrationFile.LoadXml(callarelFileEl);
            }
            this.Notes = XmlHelpers.GetNullableString(xml, "notes");

        }

        public void LoadXml(string xml)
        {
            // Parses the text and delegates, so malformed XML throws from XElement.Parse before
            // any field is changed.
            LoadXml(XElement.Parse(xml));
        }

        public override bool Equals(object obj)
        {
            if (!(obj is PhysicalDeviceCalibrationModel))
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            if ((this == null) || (obj == null))
                return false;

            var otherFile = (obj as PhysicalDeviceCalibrationModel).CalibrationFile;

            // Files are compared by CallarelFileID only, and two null files count as equal.
            return this.DeviceCalibrationID == (obj as PhysicalDeviceCalibrationModel).DeviceCalibrationID &&
                   this.CalibrationDate == (obj as PhysicalDeviceCalibrationModel).CalibrationDate &&
                   ((this.CalibrationFile == null && otherFile == null) || (this.CalibrationFile != null && otherFile != null && this.CalibrationFile.CallarelFileID == otherFile.CallarelFileID)) &&
                   this.Notes == (obj as PhysicalDeviceCalibrationModel).Notes;
        }

        public override int GetHashCode()
        {
            if (this == null)
                return 0;

            // Hashes the same fields that Equals compares. The file is represented by its
            // CallarelFileID, and a null file or null notes count as 0, so equal records hash
            // alike.
            var DeviceCalibrationIDHash = this.DeviceCalibrationID.GetHashCode();
            var CalibrationDateHash = this.CalibrationDate.GetHashCode();
            var CalibrationFileHash = (this.CalibrationFile == null) ? 0 : this.CalibrationFile.CallarelFileID.GetHashCode();
            var NotesHash = (this.Notes == null) ? 0 : this.Notes.GetHashCode();

            return DeviceCalibrationIDHash ^
                   CalibrationDateHash ^
                   CalibrationFileHash ^
                   NotesHash;
        }

        public PhysicalDeviceCalibrationModel GetCopy()
        {
            PhysicalDeviceCalibrationModel pdCal = new PhysicalDeviceCalibrationModel();

            // The fresh ID means the copy is not Equal to the original. The file value is shared
            // with the original, not duplicated.
            pdCal.DeviceCalibrationID = Guid.NewGuid();
            pdCal.CalibrationDate = this.CalibrationDate;
            pdCal.CalibrationFile = this.CalibrationFile;
            pdCal.Notes = this.Notes;

            return pdCal;
        }
    }
}
