/*
 * Holds a device model reference entry that extends the base reference data with a manufacturer, a
 * physical device type, an NVS code and an optional R2R identifier. These values can be set only
 * through Load, which first fills the shared identity fields via the base Load.
 */
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;
using CALLAREL.CFEModel.Infrastructure;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CustomAttributes.Validation;

namespace CALLAREL.CFEModel.Models
{
    public class DeviceModelModel : UERefModel
    {
        [CriticalRequired]
        public UERefModel Manufacturer { get; private set; }

        [CriticalRequired]
        public PhysicalDeviceTypeModel PhysicalDeviceType { get; private set; }

        public string NvsCode { get; private set; }

        /// <summary>
        /// Nullable, so a model without an R2R identifier keeps null.
        /// </summary>
        public int? R2R_ID { get; private set; }

        public void Load(int id, string name, string description, bool isOtherItem, UERefModel manufacturer, 
            PhysicalDeviceTypeModel physicalDeviceType, string nvsCode, int? r2R_ID)
        {
            base.Load(id, name, description, isOtherItem);

            Manufacturer = manufacturer;
            PhysicalDeviceType = physicalDeviceType;
            NvsCode = nvsCode;
            R2R_ID = r2R_ID;
        }
    }
}
