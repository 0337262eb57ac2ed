/*
 * Builds the JSON lists that feed the configuration editor's pickers: data field categories,
 * units, device types, manufacturers, model numbers, interface and message types, and time
 * sources. Fixed lists are projected straight from the ReferenceModel.Instance dictionaries and
 * carry OutputCache. Dependent lists look up one model in the working device configuration by the
 * Guid passed in, then use its current selections to mark related items with DisplayBold and sort
 * those first. Most sorts push "Other" (and, for units, "None") to the end by prefixing "zzzzzzz"
 * to the sort key.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;

using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;

using NLog;

using CALLAREL.ElroDor.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.CFEViewModels;

namespace CALLAREL.Web.Areas.CFE.Controllers
{
	public partial class ConfigModelController : Controller
	{
		#region Category
		[OutputCache(Duration = int.MaxValue)]
		public JsonResult GetCategoryList(bool includeUnspecified = false)
		{
			// When includeUnspecified is true, the comparison is against a run of z's, so no
			// category is dropped unless one has that exact name; when false, the category named
			// "Unspecified" is left out.
			var byCategoryName =
				from c in ReferenceModel.Instance.DataFieldCategories
				where c.Value.Name != (includeUnspecified ? "zzzzzzzzzzzzzzzzzzzzzzz" : "Unspecified")
				select new UECategoryItemViewModel { ID = c.Key, Text = c.Value.Name, Help = c.Value.Description ?? c.Value.Name, IsOther = c.Value.IsOtherItem,
						StandardUnits = c.Value.StandardUnits.Select(u => new ReferenceItemViewModel { ID = u.ID, Text = u.Name, Help = u.Description })
					};

			// The second OrderBy replaces the first as the sort order, so the result is
			// alphabetical with any name starting "Other" moved to the end, e.g. "Other Gas" sorts
			// as "zzzzzzzOther Gas".
			var Categories = byCategoryName
				.OrderBy(c => c.Text)
				.ToList()
				.OrderBy(c => c.Text.StartsWith("Other") ? "zzzzzzz" + c.Text : c.Text)
				;

			return Json(Categories, JsonRequestBehavior.AllowGet);
		}
		#endregion

		#region Units
		public JsonResult GetUnitsList(Guid dataFieldDefID)
		{
			// The lookup and both casts assume the ID names a DataFieldDefinitionModel in the
			// working configuration.
			DataFieldDefinitionModel dataField = (DataFieldDefinitionModel)((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).ConfigModels[dataFieldDefID];

			List<UEReferenceItemViewModel> itemsList = new List<UEReferenceItemViewModel>();

			// The null-conditional also covers a missing Category, so both a null category and an
			// unselected one return every unit, unbolded.
			if (dataField.Category?.SelectedRefModel == null)
			{
				// add all, in alphabetical order

				var byName =
					from u in ReferenceModel.Instance.Units
					select new UEReferenceItemViewModel { ID = u.Key, Text = u.Value.Name, Help = u.Value.Description ?? u.Value.Name, IsOther = u.Value.IsOtherItem, DisplayBold = false };
				
				// "None" keys as "zzzzzzzNone" and "Other" as "zzzzzzzOther", so both sort last,
				// with None before Other.
				var Items = byName
					.ToList()
					.OrderBy(u => (u.Text == "None" || u.Text == "Other" ? "zzzzzzz" : "") + u.Text );

				return Json(Items, JsonRequestBehavior.AllowGet);
			}

			// Every unit is still returned; the chosen category only decides which ones are bold.
			DataFieldCatModel category = ReferenceModel.Instance.DataFieldCategories[dataField.Category.SelectedRefModel.ID];

			foreach (KeyValuePair<int, UnitsModel> item in ReferenceModel.Instance.Units)
			{
				// Rescans the category's StandardUnits for each unit, so the cost grows with units
				// times standard units.
				bool isStandard = category.StandardUnits.Select(u => u.ID).Contains(item.Key);
				UEReferenceItemViewModel itemModel = new UEReferenceItemViewModel { ID = item.Key, Text = item.Value.Name, Help = item.Value.Description ?? item.Value.Name, IsOther = item.Value.IsOtherItem, 
						DisplayBold = isStandard
					};
				itemsList.Add(itemModel);
			}

			// Descending on a bool puts true first, so the category's standard units lead, each
			// group alphabetical with None and Other at its end.
			return Json(itemsList.OrderByDescending(u => u.DisplayBold).ThenBy(u => (u.Text == "None" || u.Text == "Other" ? "zzzzzzz" : "") + u.Text), JsonRequestBehavior.AllowGet);
		}
		#endregion

		#region Device Type
		[OutputCache(Duration = int.MaxValue)]
		public JsonResult GetTypeList()
		{
			var byText =
				from r in ReferenceModel.Instance.PhysicalDeviceTypes
				select new UEReferenceItemViewModel { ID = r.Key, Text = r.Value.Name, 
						Help = r.Value.Description ?? r.Value.Name, IsOther = r.Value.IsOtherItem
					};

			var Types = byText
				.ToList()
				.OrderBy(r => r.Text == "Other" ? "zzzzzzz" + r.Text : r.Text);

			return Json(Types, JsonRequestBehavior.AllowGet);
		}
		#endregion

		#region Manufacturer
		/// <summary>
		/// Lists every manufacturer; the device's selected type only decides which ones are bold.
		/// </summary>
		public JsonResult GetManufacturerList(Guid physicalDeviceID)
		{
			PhysicalDeviceModel physicalDevice = (PhysicalDeviceModel)(((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).ConfigModels[physicalDeviceID]);
			List<UEReferenceItemViewModel> itemsList = new List<UEReferenceItemViewModel>();

			// With no type selected there is nothing to match against, so all manufacturers come
			// back unbolded.
			if (physicalDevice.Type?.SelectedRefModel == null)
			{ 
				// don't filter 
				// add all, in alphabetical order
				foreach (KeyValuePair<int, UERefModel> item in ReferenceModel.Instance.Manufacturers)
				{
					UEReferenceItemViewModel itemModel = new UEReferenceItemViewModel { ID = item.Key, Text = item.Value.Name, Help = item.Value.Description ?? item.Value.Name, IsOther = item.Value.IsOtherItem, DisplayBold = false };
					itemsList.Add(itemModel);
				}

				// Only a name exactly equal to "Other" is moved to the end here.
				var dummy = itemsList.ToList().OrderBy(m => m.Text == "Other" ? "zzzzzzz" + m.Text : m.Text);

				return Json(dummy, JsonRequestBehavior.AllowGet);
			}

			// filter to model nos for type
			foreach (UERefModel mfg in ReferenceModel.Instance.Manufacturers.Values)
			{
				// is there at least one model no for this manufacturer and type
				bool isValid = ReferenceModel.Instance.ModelNos.Values
					.Where(m => m.Manufacturer.ID == mfg.ID)
					.Any(m => m.PhysicalDeviceType.ID == physicalDevice.Type.SelectedRefModel.ID 
					)
					;

				// isValid marks a manufacturer as bold when at least one model number pairs it
				// with the selected type; manufacturers without such a model are still listed.
				UEReferenceItemViewModel itemModel = new UEReferenceItemViewModel { ID = mfg.ID, Text = mfg.Name, Help = mfg.Description ?? mfg.Name, IsOther = mfg.IsOtherItem, 
						DisplayBold = isValid
					};

				itemsList.Add(itemModel);
			}

			// Bold manufacturers first, then alphabetical with "Other" last within each group.
			return Json(itemsList.OrderByDescending(m => m.DisplayBold).ThenBy(m => m.Text == "Other" ? "zzzzzzz" + m.Text : m.Text), JsonRequestBehavior.AllowGet);
		}
		#endregion

		#region Model No
		public JsonResult GetModelNoList(Guid physicalDeviceID)
		{
			PhysicalDeviceModel physicalDevice = (PhysicalDeviceModel)(((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).ConfigModels[physicalDeviceID]);
			List<UEModelNoItemViewModel> itemsList = new List<UEModelNoItemViewModel>();

			// Manufacturer is dereferenced without a null check, so it must exist; an unselected
			// manufacturer yields an empty list rather than all model numbers.
			if (physicalDevice.Manufacturer.SelectedRefModel == null)
			{
				return Json(itemsList, JsonRequestBehavior.AllowGet);
			}

			// A missing type selection does not filter anything out; it only leaves every model
			// unbolded.
			bool hasDeviceType = physicalDevice.Type?.SelectedRefModel != null;

			// filter to model nos for type
			foreach (DeviceModelModel modelNo in ReferenceModel.Instance.ModelNos.Values)
			{
				// this manufacturer
				if (modelNo.Manufacturer.ID != physicalDevice.Manufacturer.SelectedRefModel.ID) continue;

				// type matches? (note that only indicates bold, not filter)
				bool typeMatches = hasDeviceType && modelNo.PhysicalDeviceType.ID == physicalDevice.Type.SelectedRefModel.ID;

				// Each item also carries the model's manufacturer and device type IDs and the type
				// name.
				UEModelNoItemViewModel itemModel = new UEModelNoItemViewModel { ID = modelNo.ID, Text = modelNo.Name, Help = modelNo.Description ?? modelNo.Name, IsOther = modelNo.IsOtherItem,
						ManufacturerID = modelNo.Manufacturer.ID, DeviceTypeID = modelNo.PhysicalDeviceType.ID, DeviceTypeName = modelNo.PhysicalDeviceType.Name,
						DisplayBold = hasDeviceType && typeMatches
					};
				itemsList.Add(itemModel);
			}

			// Same bold-first ordering as the other lists, but here any name that starts with
			// "Other" goes last.
			return Json(itemsList.OrderByDescending(m => m.DisplayBold).ThenBy(m => m.Text.StartsWith("Other") ? "zzzzzzz" + m.Text : m.Text), JsonRequestBehavior.AllowGet);
		}
		#endregion

		#region Interface Stuff
		[OutputCache(Duration = int.MaxValue)]
		public JsonResult GetSensorInterfaceTypeList()
		{
			// ID is the ConcreteType enum value's name, not a number; the list keeps the
			// dictionary's enumeration order.
			var unsorted =
				from r in ReferenceModel.Instance.ConcreteTypeMetadata
				where (r.Value.RootType == RootModelType.SensorInterface)
				select new { ID = r.Key.ToString(), Name = r.Value.FriendlyTypeName, Help = r.Value.Help };

			var List = unsorted.ToList();
			return Json(List, JsonRequestBehavior.AllowGet);
		}

		[OutputCache(Duration = int.MaxValue)]
		public JsonResult GetInstSensorInterfaceTypeList()
		{
			// Same as the full sensor interface list, minus SimulatedSource.
			var unsorted =
				from r in ReferenceModel.Instance.ConcreteTypeMetadata
				where (r.Value.RootType == RootModelType.SensorInterface && r.Key != ConcreteType.SimulatedSource)
				select new { ID = r.Key.ToString(), Name = r.Value.FriendlyTypeName, Help = r.Value.Help };

			var List = unsorted.ToList();
			return Json(List, JsonRequestBehavior.AllowGet);
		}

		[OutputCache(Duration = int.MaxValue)]
		public JsonResult GetMessageDefinitionTypeList()
		{
			// Message definition types, with CommandDefinition left out.
			var unsorted =
				from r in ReferenceModel.Instance.ConcreteTypeMetadata
				where (r.Value.RootType == RootModelType.MessageDefinition && r.Key != ConcreteType.CommandDefinition)
				select new { ID = r.Key.ToString(), Name = r.Value.FriendlyTypeName, Help = r.Value.Help };

			var List = unsorted.ToList();
			return Json(List, JsonRequestBehavior.AllowGet);
		}
		#endregion

		#region Task Stuff
		[OutputCache(Duration = int.MaxValue)]
		public JsonResult GetPhysicalDeviceTypeForAddList()
		{
			var unsorted =
				from r in ReferenceModel.Instance.PhysicalDeviceTypes
				select new {
						// AssociatedType is sent as its string form next to the usual ID, text,
						// help and Other flag.
						ID = r.Key, Text = r.Value.Name, Help = r.Value.Description ?? r.Value.Name,
						IsOther = r.Value.IsOtherItem, AssociatedType = r.Value.AssociatedType.ToString()
					};

			var list = unsorted.ToList().OrderBy(r => r.Text == "Other" ? "zzzzzzz" + r.Text : r.Text);
			return Json(list, JsonRequestBehavior.AllowGet);
		}
		#endregion

		#region Survey
		public JsonResult GetTimeSourceDevicesNullable()
		{
			// Keeps physical devices whose selected type is the GNSS or Time entry in
			// PhysicalDeviceTypes; this depends on the working configuration, so the action is not
			// output-cached.
			var Items = ((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).ConfigModels.Values
					.Where(m => m is PhysicalDeviceModel && ((m as PhysicalDeviceModel).Type?.SelectedRefModel == ReferenceModel.Instance.PhysicalDeviceTypes[(int)PhysicalDeviceTypeEnum.GNSS] || (m as PhysicalDeviceModel).Type?.SelectedRefModel == ReferenceModel.Instance.PhysicalDeviceTypes[(int)PhysicalDeviceTypeEnum.Time]))
					.Cast<PhysicalDeviceModel>()
					.Select(d => new ConfigModelPickerViewModel { ID = d.ID, Name = getViewName(d), Help = d.Description })
					.ToList()
					;

			// add the special items
			Items.Add(new ConfigModelPickerViewModel { ID = Guid.Empty, Name = "- Select Time Source -", Help = "Select Time Source from the below list of GNSS and Time Server devices." });
			// Guid.Empty stands for "nothing chosen" and LocalSystemClockTimeSourceID for the
			// server clock; both are added after filtering and are sorted by Name together with
			// the devices.
			Items.Add(new ConfigModelPickerViewModel { ID = ReferenceModel.LocalSystemClockTimeSourceID, Name = "Local System Clock", Help = "Time source is the local system clock on the server." });

			return Json(Items.OrderBy(i => i.Name), JsonRequestBehavior.AllowGet);
		}

		[OutputCache(Duration = int.MaxValue)]
		public JsonResult GetTimeServerProtocols()
		{
			// Kept in dictionary order, and Help is the raw Description with no fallback to the
			// name.
			var unsorted = ReferenceModel.Instance.TimeServerProtocols
				.Select(r => new ReferenceItemViewModel { ID = r.Key, Text = r.Value.Name, Help = r.Value.Description });

			return Json(unsorted, JsonRequestBehavior.AllowGet);
		}
		#endregion
	}
}
