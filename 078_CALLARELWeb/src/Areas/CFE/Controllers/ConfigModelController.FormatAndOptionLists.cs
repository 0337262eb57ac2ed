/*
 * Builds the JSON option lists for the configuration editor's drop-downs and pickers as a part of
 * ConfigModelController. Most actions project a reference collection from ReferenceModel.Instance
 * into ReferenceItemViewModel items. Many of them append a placeholder item with ID -1 and then
 * apply a fixed sort order. These reference lists are output-cached with the maximum duration. The
 * two uninstalled-item actions are not cached: on every request they read the controller's
 * _configRepository working device configuration and project each match through
 * getPickerViewModel. Every result allows GET, because MVC's Json otherwise rejects GET requests.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.CFEViewModels;
using CALLAREL.Web.Models;
using CALLAREL.CFEModel.Models;
using CALLAREL.CFEModel.Interfaces;

namespace CALLAREL.Web.Areas.CFE.Controllers
{
    public partial class ConfigModelController : Controller
    {
        /// <summary>
        /// Get list of delimiters
        /// </summary>
        [OutputCache(Duration = int.MaxValue)]
        public JsonResult GetDelimiters()
        {
            // Delimiters are ordered by ASCII code: comma (44) first, then tab (9), then space
            // (32), then all other characters in ascending code order. Where is used for comma, so
            // a missing comma just leaves the list empty at this point.
            List<AsciiCharacterModel> delimiters = ReferenceModel.Instance.AsciiCharacters.Values.Where(c => c.CharAsciiCode == 44).ToList();

            // First throws if no tab or space entry exists, so the reference data must contain
            // both codes.
            delimiters.Add(ReferenceModel.Instance.AsciiCharacters.Values.First(c => c.CharAsciiCode == 9));
            delimiters.Add(ReferenceModel.Instance.AsciiCharacters.Values.First(c => c.CharAsciiCode == 32));
            // This excludes the three codes already added, so none of them appears twice.
            delimiters.AddRange(ReferenceModel.Instance.AsciiCharacters.Values.Where(c => c.CharAsciiCode != 44 && c.CharAsciiCode != 9 && c.CharAsciiCode != 32).OrderBy(c => c.CharAsciiCode));

            return Json(delimiters.Select(r => new ReferenceItemViewModel { ID = r.ID, Text = r.Name }), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get list of latitude formats
        /// </summary>
        /// <param name="isDerived">if set to <c>true</c> [is derived] - only return formats that we can derive</param>
        [OutputCache(Duration = int.MaxValue, VaryByParam = "*")]
        public JsonResult GetLatitudeFormatsNullable(bool isDerived)
        {
            // When isDerived is true, only the format keyed 1 is kept. Because VaryByParam is "*",
            // the true and false variants are cached separately.
            List<ReferenceItemViewModel> formats = isDerived ? ReferenceModel.Instance.LatitudeFormats.Select(r => new ReferenceItemViewModel { ID = r.Key, Text = r.Value.Name, Help = r.Value.Description, DisplayBold = r.Value.Priority == 1 }).Where(f => f.ID == 1).ToList() : ReferenceModel.Instance.LatitudeFormats.Select(r => new ReferenceItemViewModel { ID = r.Key, Text = r.Value.Name, Help = r.Value.Description, DisplayBold = r.Value.Priority == 1 }).ToList();
            // The placeholder ID -1 lets the client tell "nothing chosen" apart from a real format
            // key.
            formats.Add(new ReferenceItemViewModel { ID = -1, Text = "- Select Format -", Help = "Select the Latitude Format" });
            // Items sort by display text, but "Decimal Degrees" is keyed as "zzzz". This moves it
            // after any name that sorts before "zzzz" instead of among the D's.
            return Json(formats.OrderBy(l => { return l.Text == "Decimal Degrees" ? "zzzz" : l.Text; }), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get list of longitude formats
        /// </summary>
        /// <param name="isDerived">if set to <c>true</c> [is derived] - only return formats that we can derive</param>
        [OutputCache(Duration = int.MaxValue, VaryByParam = "*")]
        public JsonResult GetLongitudeFormatsNullable(bool isDerived)
        {
            // This mirrors the latitude list: isDerived keeps only the key-1 format, and each flag
            // value gets its own cached result.
            List<ReferenceItemViewModel> formats = isDerived ? ReferenceModel.Instance.LongitudeFormats.Select(r => new ReferenceItemViewModel { ID = r.Key, Text = r.Value.Name, Help = r.Value.Description, DisplayBold = r.Value.Priority == 1 }).Where(f => f.ID == 1).ToList() : ReferenceModel.Instance.LongitudeFormats.Select(r => new ReferenceItemViewModel { ID = r.Key, Text = r.Value.Name, Help = r.Value.Description, DisplayBold = r.Value.Priority == 1 }).ToList();
            formats.Add(new ReferenceItemViewModel { ID = -1, Text = "- Select Format -", Help = "Select the Longitude Format" });
            // As with latitude, "Decimal Degrees" is given the sort key "zzzz" so it sorts behind
            // the other names.
            return Json(formats.OrderBy(l => { return l.Text == "Decimal Degrees" ? "zzzz" : l.Text; }), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get list of datetime formats
        /// </summary>
        [OutputCache(Duration = int.MaxValue)]
        public JsonResult GetDatetimeFormatsNullable()
        {
            // Datetime formats carry no bold flag, unlike the coordinate lists.
            List<ReferenceItemViewModel> formats = ReferenceModel.Instance.DatetimeValueFormats.Select(r => new ReferenceItemViewModel { ID = r.Key, Text = r.Value.Name, Help = r.Value.Description }).ToList();
            formats.Add(new ReferenceItemViewModel { ID = -1, Text = "- Select Format -", Help = "Select the Datetime Format" });
            // An entry named "Other" gets the sort key "zzzzzzzOther", which pushes it after the
            // normally named formats. All other entries sort by their own text.
            return Json(formats.OrderBy(f => { return f.Text == "Other" ? "zzzzzzz" + f.Text : f.Text; }), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get list of time formats
        /// </summary>
        [OutputCache(Duration = int.MaxValue)]
        public JsonResult GetTimeFormatsNullable()
        {
            List<ReferenceItemViewModel> formats = ReferenceModel.Instance.TimeValueFormats.Select(r => new ReferenceItemViewModel { ID = r.Key, Text = r.Value.Name, Help = r.Value.Description }).ToList();
            formats.Add(new ReferenceItemViewModel { ID = -1, Text = "- Select Format -", Help = "Select the Time Format" });
            return Json(formats.OrderBy(f => { return f.Text == "Other" ? "zzzzzzz" + f.Text : f.Text; }), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get list of wind dir conventions
        /// </summary>
        [OutputCache(Duration = int.MaxValue)]
        public JsonResult GetWindDirConventionsNullable()
        {
            // This list has no bold flag and no text ordering.
            List<ReferenceItemViewModel> wdc = ReferenceModel.Instance.WindDirectionConventions.Select(r => new ReferenceItemViewModel { ID = r.Key, Text = r.Value.Name, Help = r.Value.Description }).ToList();
            wdc.Add(new ReferenceItemViewModel { ID = -1, Text = "- Select Wind Dir Convention -", Help = "Select the convention used for the wind direction (From/To)" });
            // Sorting by ID puts the -1 placeholder ahead of any nonnegative key, and the
            // remaining entries follow in key order.
            return Json(wdc.OrderBy(r => r.ID), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get list of pressure adjusted to sea level conventions
        /// </summary>
        [OutputCache(Duration = int.MaxValue)]
        public JsonResult GetPressAdjustedToSeaLevelsNullable()
        {
            // The pressure list follows the same pattern as the wind-direction list.
            List<ReferenceItemViewModel> psl = ReferenceModel.Instance.PressAdjustedToSeaLevels.Select(r => new ReferenceItemViewModel { ID = r.Key, Text = r.Value.Name, Help = r.Value.Description }).ToList();
            psl.Add(new ReferenceItemViewModel { ID = -1, Text = "- Select Press Adjust Sea Level -", Help = "Select whether the atmospheric pressure is adjust to mean sea level or not" });
            // Ordering by ID places the -1 placeholder before any nonnegative key.
            return Json(psl.OrderBy(r => r.ID), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get list of Radiometer Directions
        /// </summary>
        [OutputCache(Duration = int.MaxValue)]
        public JsonResult GetRadiometerDirectionsNullable()
        {
            // The radiometer list is built like the other ID-ordered lists.
            List<ReferenceItemViewModel> rd = ReferenceModel.Instance.RadiometerDirections.Select(r => new ReferenceItemViewModel { ID = r.Key, Text = r.Value.Name, Help = r.Value.Description }).ToList();
            rd.Add(new ReferenceItemViewModel { ID = -1, Text = "- Select Radiometer Dir -", Help = "Select the radiometer sensor orientation (Up/Down)" });
            // Ordering by ID puts the -1 placeholder ahead of any nonnegative key.
            return Json(rd.OrderBy(r => r.ID), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Return uninstalled physical devices
        /// </summary>
        public JsonResult GetUninstInstallablePhysicalDevices()
        {
            // A model qualifies only if it is a PhysicalDeviceModel that also implements
            // IInstallableConfigModel with IsInstalled false. Because there is no OutputCache,
            // installing a device changes the next response. The query is lazy, so it is
            // enumerated while the JSON is written.
            IEnumerable<ConfigModelPickerViewModel> pickers = _configRepository.WorkingDeviceConfiguration.ConfigModels.Values.Where(m => m is PhysicalDeviceModel && m is IInstallableConfigModel && !(m as IInstallableConfigModel).IsInstalled).Select(getPickerViewModel).OrderBy(p => p.Name);
            return Json(pickers, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Return uninstalled sensor interfaces
        /// </summary>
        public JsonResult GetUninstInstallableSensorInterfaces()
        {
            // The filter is the same as for physical devices, but it requires
            // SensorInterfaceModel; results are sorted by picker Name.
            IEnumerable<ConfigModelPickerViewModel> pickers = _configRepository.WorkingDeviceConfiguration.ConfigModels.Values.Where(m => m is SensorInterfaceModel && m is IInstallableConfigModel && !(m as IInstallableConfigModel).IsInstalled).Select(getPickerViewModel).OrderBy(p => p.Name);
            return Json(pickers, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get list of calculation function categories
        /// </summary>
        [OutputCache(Duration = int.MaxValue)]
        public JsonResult GetCalcFunctionCategories()
        {
            // No placeholder is added and no sort is applied, so items come out in the
            // collection's own enumeration order.
            return Json(ReferenceModel.Instance.CalculationFunctionCategories.Select(r => new ReferenceItemViewModel { ID = r.Key, Text = r.Value.Name, Help = r.Value.Description }), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get list of locations
        /// </summary>
        [OutputCache(Duration = int.MaxValue)]
        public JsonResult GetLocationsNullable()
        {
            // The "- Select Location -" placeholder is sorted by text together with the real
            // locations, not pinned by ID.
            List<ReferenceItemViewModel> locations = ReferenceModel.Instance.Locations.Select(r => new ReferenceItemViewModel { ID = r.Key, Text = r.Value.Name, Help = r.Value.Description }).ToList();
            locations.Add(new ReferenceItemViewModel { ID = -1, Text = "- Select Location -", Help = "Select the Location" });
            return Json(locations.OrderBy(l => l.Text), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get list of Measurement references
        /// </summary>
        [OutputCache(Duration = int.MaxValue)]
        public JsonResult GetMeasRefSystemsNullable()
        {
            // The measurement-reference placeholder is also sorted by text alongside the real
            // entries.
            List<ReferenceItemViewModel> measRefSystems = ReferenceModel.Instance.MeasRefSystems.Select(r => new ReferenceItemViewModel { ID = r.Key, Text = r.Value.Name, Help = r.Value.Description }).ToList();
            measRefSystems.Add(new ReferenceItemViewModel { ID = -1, Text = "- Select Measurement Reference -", Help = "Select the Measurement Reference used." });
            return Json(measRefSystems.OrderBy(s => s.Text), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get possible logger networking protocols
        /// </summary>
        [OutputCache(Duration = int.MaxValue)]
        public JsonResult GetNetworkProtocols()
        {
            // The protocol list has no placeholder and no ordering, so clients get the
            // collection's enumeration order.
            return Json(ReferenceModel.Instance.NetworkProtocols.Select(r => new ReferenceItemViewModel { ID = r.Key, Text = r.Value.Name, Help = r.Value.Description }), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get list of numeric precisions
        /// </summary>
        [OutputCache(Duration = int.MaxValue)]
        public JsonResult GetNumericPrecisionsNullable()
        {
            // Each precision is a plain number used as both ID and text, so no Help is set on
            // these items.
            List<ReferenceItemViewModel> precisions = ReferenceModel.Instance.NumericPrecisions.Select(r => new ReferenceItemViewModel { ID = r, Text = r.ToString() }).ToList();
            precisions.Add(new ReferenceItemViewModel { ID = -1, Text = "- Select Precision -", Help = "Select the numeric precision" });
            // The sort is on text, not numbers, so the precisions order as strings: for example 10
            // comes before 2, because "1" sorts before "2".
            return Json(precisions.OrderBy(l => l.Text), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get list of sentence labels
        /// </summary>
        [OutputCache(Duration = int.MaxValue)]
        public JsonResult GetSentenceLabelList()
        {
            // UEReferenceItemViewModel adds IsOther, taken from IsOtherItem, so the client can
            // mark the free-entry label. No placeholder is added, and the labels are sorted by
            // name.
            return Json(ReferenceModel.Instance.SentenceLabels.Select(r => new UEReferenceItemViewModel { ID = r.Key, Text = r.Value.Name, Help = r.Value.Description, IsOther = r.Value.IsOtherItem }).OrderBy(r => r.Text), JsonRequestBehavior.AllowGet);
        }
    }
}
