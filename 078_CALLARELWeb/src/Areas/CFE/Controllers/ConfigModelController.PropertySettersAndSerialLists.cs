/*
 * Copies values posted from the configuration editor onto the working models held in
 * `_configRepository`, picks defaults for new items, and serves the reference lists the editor's
 * dropdowns load. Each setter takes an incoming model bound from the request and a working model
 * from the repository, and writes field by field onto the working model. Selections are routed
 * through the `get...ForWireUp` helpers so that the stored value comes from the
 * `ReferenceModel.Instance` tables rather than the posted object. The metadata and port helpers
 * read the current working configuration to produce names, display orders and port numbers not yet
 * taken. The JSON actions project reference tables into `ReferenceItemViewModel` lists.
 */
using Microsoft.AspNet.Identity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.CFEViewModels;
using CALLAREL.CustomAttributes;
using CALLAREL.Validation;
using CALLAREL.WCF;
using Kendo.Mvc.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.ServiceModel;
using CALLAREL.CFEModel.Interfaces;
using System.ServiceModel.Channels;
using CALLAREL.CFEModel;

namespace CALLAREL.Web.Areas.CFE.Controllers
{
    public partial class ConfigModelController : Controller
    {
        /// <summary>
        /// Updates a working physical device from a posted one, resolving type, manufacturer, model
        /// number, location and measurement reference system against the reference tables while
        /// copying the plain values straight across.
        /// </summary>
        private void setPhysicalDeviceProperties(PhysicalDeviceModel incomingModel, PhysicalDeviceModel workingModel)
        {
            if (workingModel.DisplayName != incomingModel.DisplayName)
            {
                workingModel.DisplayName = incomingModel.DisplayName;
            }
            // The reference dictionary is rebuilt on every call, with each value cast to
            // `UERefModel` so that it matches the helper's parameter type; both the posted and the
            // current selection are passed to the helper.
            workingModel.Type.SelectedRefModel = getUERefModelForWireUp(incomingModel.Type.SelectedRefModel, workingModel.Type.SelectedRefModel,
                ReferenceModel.Instance.PhysicalDeviceTypes.ToImmutableDictionary(t => t.Key, t => (UERefModel)t.Value));
            workingModel.Type.UserEnteredValue = incomingModel.Type.UserEnteredValue;

            UERefModel refMod, modelMod;
            // Manufacturer and model number are resolved in one call because a model belongs to a
            // make; the two results come back through the out parameters and are assigned just
            // below.
            getMakeModelRefModelForWireUp(incomingModel.Manufacturer.SelectedRefModel, workingModel.Manufacturer.SelectedRefModel,
                incomingModel.ModelNo.SelectedRefModel, workingModel.ModelNo.SelectedRefModel,
                ReferenceModel.Instance.Manufacturers,
                ReferenceModel.Instance.ModelNos.ToImmutableDictionary(t => t.Key, t => (UERefModel)t.Value),
                out refMod, out modelMod);
            workingModel.Manufacturer.SelectedRefModel = refMod;
            workingModel.Manufacturer.UserEnteredValue = incomingModel.Manufacturer.UserEnteredValue;

            workingModel.ModelNo.SelectedRefModel = modelMod;
            workingModel.ModelNo.UserEnteredValue = incomingModel.ModelNo.UserEnteredValue;

            workingModel.SerialNo = incomingModel.SerialNo;

            workingModel.Location = getRefModelForWireUp(incomingModel.Location,
                    ReferenceModel.Instance.Locations);
            workingModel.DisplayOrder = incomingModel.DisplayOrder;
            workingModel.IsNoCalibration = incomingModel.IsNoCalibration;
            workingModel.MeasRefSystem = getRefModelForWireUp(incomingModel.MeasRefSystem,
                    ReferenceModel.Instance.MeasRefSystems);
            workingModel.XLocation = incomingModel.XLocation;
            workingModel.YLocation = incomingModel.YLocation;
            workingModel.ZLocation = incomingModel.ZLocation;
            workingModel.CDNumber = incomingModel.CDNumber;
            workingModel.IsExternal = incomingModel.IsExternal;
            // A null ID and `Guid.Empty` are both stored as null, so later code has only one way
            // to see that no time source is set.
            workingModel.TimeSourceDeviceID = incomingModel.TimeSourceDeviceID == null || incomingModel.TimeSourceDeviceID == Guid.Empty ? null : incomingModel.TimeSourceDeviceID;
        }

        /// <summary>
        /// Fills a working message definition from a posted one; `incomingModelIsNew` chooses
        /// between filling in defaults for a new definition and re-resolving the characters of an
        /// existing one.
        /// </summary>
        private void setMessageDefinitionProperties(MessageDefinitionModel incomingModel,
            MessageDefinitionModel workingModel, bool incomingModelIsNew)
        {
            if (incomingModelIsNew)
            {
                //In case incomingModel (from POST) doesn't include these props (won't happen with UI as is, return Ascii '44' or ',' and '10' or '\n')
                if (!(incomingModel is FixedMessageDefModel))
                {
                    // Fixed-format definitions keep their current delimiters. For a new definition
                    // of any other type, a null or empty list becomes a single entry from key 44;
                    // a non-empty list is kept as posted, without a reference lookup.
                    workingModel.Delimiters = incomingModel.Delimiters == null || incomingModel.Delimiters.Count() == 0 ? new List<AsciiCharacterModel>() { ReferenceModel.Instance.AsciiCharacters[(short)44] } : incomingModel.Delimiters;
                }
                // A missing termination character, or one with ID 0, becomes the key-10 entry; any
                // other ID is replaced by its reference table entry.
                workingModel.TerminationCharacter = incomingModel.TerminationCharacter == null || incomingModel.TerminationCharacter.ID == 0 ? ReferenceModel.Instance.AsciiCharacters[(short)10] : ReferenceModel.Instance.AsciiCharacters[incomingModel.TerminationCharacter.ID];
            }
            else
            {
                // This branch covers definitions that are neither delimited nor fixed. They are
                // held to exactly one delimiter, the key-44 entry: anything else, such as two
                // entries or a different ID, is replaced by that single entry.
                if( !(incomingModel is DelimitedMessageDefModel) && !(incomingModel is FixedMessageDefModel))
                {
                    if (incomingModel.Delimiters == null || incomingModel.Delimiters.Count() != 1 || incomingModel.Delimiters.First().ID != ReferenceModel.Instance.AsciiCharacters[(short)44].ID)
                    {
                        workingModel.Delimiters = new List<AsciiCharacterModel>() { ReferenceModel.Instance.AsciiCharacters[(short)44] };
                    }
                    else
                    {
                        // The incoming list here is non-null with exactly one matching entry, so
                        // the null test cannot pass. `Select` is deferred, so the ID lookup runs
                        // each time `Delimiters` is enumerated.
                        workingModel.Delimiters = incomingModel.Delimiters == null ? null : incomingModel.Delimiters.Select(d => ReferenceModel.Instance.AsciiCharacters[d.ID]);
                    }
                }
                else
                {
                    // Delimited and fixed definitions keep the posted delimiter IDs, each mapped
                    // to its reference entry; a null list stays null.
                    workingModel.Delimiters = incomingModel.Delimiters == null ? null : incomingModel.Delimiters.Select(d => ReferenceModel.Instance.AsciiCharacters[d.ID]);
                }
                // For an existing definition a null termination character stays null instead of
                // taking the key-10 default used for new ones.
                workingModel.TerminationCharacter = incomingModel.TerminationCharacter == null ? null : ReferenceModel.Instance.AsciiCharacters[incomingModel.TerminationCharacter.ID];
            }
            if (workingModel.DisplayName != incomingModel.DisplayName)
            {
                workingModel.DisplayName = incomingModel.DisplayName;
            }
            workingModel.LogFolderPath = incomingModel.LogFolderPath;
            workingModel.IsEnabled = incomingModel.IsEnabled;
            workingModel.IsLogged = incomingModel.IsLogged;
            workingModel.IsRelayViaUdpBroadcast = incomingModel.IsRelayViaUdpBroadcast;
            workingModel.UdpBroadcastPortNo = incomingModel.UdpBroadcastPortNo;
            workingModel.PolledCommandPrompt = incomingModel.PolledCommandPrompt;
            workingModel.PolledQueueOrder = incomingModel.PolledQueueOrder;
        }

        /// <summary>
        /// Copies a posted data field definition onto the working one, resolving category, units
        /// and each format or convention selection against its reference table, then recomputes the
        /// derived base references.
        /// </summary>
        private void setDataFieldDefinitionProperties(DataFieldDefinitionModel incomingModel,
            DataFieldDefinitionModel workingModel)
        {
            workingModel.Category.SelectedRefModel = getUERefModelForWireUp(incomingModel.Category.SelectedRefModel, workingModel.Category.SelectedRefModel,
                ReferenceModel.Instance.DataFieldCategories.ToImmutableDictionary(t => t.Key, t => (UERefModel)t.Value));
            workingModel.Category.UserEnteredValue = incomingModel.Category.UserEnteredValue;
            workingModel.DisplayName = incomingModel.DisplayName;
            workingModel.NameSuffix = incomingModel.NameSuffix;
            workingModel.Units.SelectedRefModel = getUERefModelForWireUp(incomingModel.Units.SelectedRefModel, workingModel.Units.SelectedRefModel,
                ReferenceModel.Instance.Units.ToImmutableDictionary(t => t.Key, t => (UERefModel)t.Value));
            workingModel.Units.UserEnteredValue = incomingModel.Units.UserEnteredValue;
            workingModel.IsEligibleBaseDataField = incomingModel.IsEligibleBaseDataField;
            workingModel.IsIncludedAsRefDataSourceForCat = incomingModel.IsIncludedAsRefDataSourceForCat;
            workingModel.ReferenceOrderInCat = incomingModel.ReferenceOrderInCat;
            workingModel.NumericPrecision = incomingModel.NumericPrecision;
            workingModel.IsExcludedFromSAMOS = incomingModel.IsExcludedFromSAMOS;
            // The latitude and longitude tables are copied into new dictionaries whose values are
            // cast to `RefModel`, so that they match the helper's parameter type; the tables
            // passed further down are used as they are.
            workingModel.LatitudeFormat = getRefModelForWireUp(incomingModel.LatitudeFormat,
                    ReferenceModel.Instance.LatitudeFormats.ToImmutableDictionary(t => t.Key, t => (RefModel)t.Value));
            workingModel.LongitudeFormat = getRefModelForWireUp(incomingModel.LongitudeFormat,
                    ReferenceModel.Instance.LongitudeFormats.ToImmutableDictionary(t => t.Key, t => (RefModel)t.Value));
            workingModel.DatetimeFormat = getRefModelForWireUp(incomingModel.DatetimeFormat,
                    ReferenceModel.Instance.DatetimeValueFormats);
            workingModel.TimeFormat = getRefModelForWireUp(incomingModel.TimeFormat,
                    ReferenceModel.Instance.TimeValueFormats);
            workingModel.WindDirConvention = getRefModelForWireUp(incomingModel.WindDirConvention,
                    ReferenceModel.Instance.WindDirectionConventions);
            workingModel.PressAdjustedToSeaLevel = getRefModelForWireUp(incomingModel.PressAdjustedToSeaLevel,
                    ReferenceModel.Instance.PressAdjustedToSeaLevels);
            workingModel.RadiometerDirection = getRefModelForWireUp(incomingModel.RadiometerDirection,
                    ReferenceModel.Instance.RadiometerDirections);
            workingModel.AnemometerZeroLineRefDeg = incomingModel.AnemometerZeroLineRefDeg;

            // Computed from the incoming model, so the derived references reflect what was posted,
            // not the previous working state.
            workingModel.DerivedBaseReferences = getBaseDataFieldReferences(incomingModel);
        }

        /// <summary>
        /// Builds naming and ordering data for a new message definition under the given sensor
        /// interface. The ID must be in `ConfigModels` and refer to a `SensorInterfaceModel`, or
        /// the lookup or the cast will fail.
        /// </summary>
        private void getNewMessageDefMetadata(Guid sensorInterfaceID, out string siName, out string pdName,
            out short displayOrder)
        {
            pdName = "";
            var si =
                (SensorInterfaceModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[sensorInterfaceID];

            var configModel = si as IInstallableConfigModel;
            // The device name stays empty when the interface is not installable or has nothing
            // installed at the moment.
            var pd = configModel != null && configModel.CurrentlyInstalledModel != null ? (PhysicalDeviceModel)(si as IInstallableConfigModel).CurrentlyInstalledModel : null;

            siName = si.Name;
            if (pd != null)
            {
                pdName = pd.Name;
            }
            // The new definition goes last: with 3 existing definitions, `displayOrder` is 4.
            displayOrder = (short)(si.MessageDefinitions.Count() + 1);
        }

        /// <summary>
        /// Same pattern for a new data field under a message definition: its name, and a display
        /// order one past the current count, so 5 existing fields give 6.
        /// </summary>
        private void getNewdataFieldDefMetadata(Guid messageDefID, out string mdName, out short displayOrder)
        {
            var md = (MessageDefinitionModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[messageDefID];
            mdName = md.Name;
            displayOrder = (short)(md.DataFieldDefinitions.Count() + 1);

        }

        /// <summary>
        /// Suggests the lowest COM port number from 10 upward that no COM interface in the working
        /// configuration uses.
        /// </summary>
        private int getDefaultComPort()
        {
            int cp = 10;
            var eligible = _configRepository.WorkingDeviceConfiguration.ConfigModels.Values.Where(m => m is ComInterfaceModel).Select(m => (m as ComInterfaceModel).ComPort).Where(p => p > 9).OrderBy(p => p);
            // Counts up from 10 until a free number is found; for example, with ports 10, 11 and
            // 13 taken, the loop stops at 12. Ports below 10 are filtered out above and never
            // block a number.
            while (eligible.Contains(cp))
            {
                cp++;
            }
            return cp;
        }

        /// <summary>
        /// Suggests a TCP port by collecting the port numbers of network and manual interfaces,
        /// then counting up from `st` past any number in that list.
        /// </summary>
        private int getDefaultTcpPort()
        {
            int st = 10000;
            // Network ports are drawn from two sources: network interface ports and manual
            // interface ports. Both share one pool, so a number used by either is
            // never offered. Duplicates from the second source are not added twice.
            var used = _configRepository.WorkingDeviceConfiguration.ConfigModels.Values.Where(m => m is NetworkInterfaceModel).Select(m => (m as NetworkInterfaceModel).PortNo).Where(p => p > st).ToList();
            foreach (int l in _configRepository.WorkingDeviceConfiguration.ConfigModels.Values.Where(m => m is ManualInterfaceModel).Select(m => (m as ManualInterfaceModel).PortNo).Where(p => p > st))
            {
                if (!used.Contains(l))
                {
                    used.Add(l);
                }
            }
            int nextPort = st;
            // `nextPort` starts at `st` and goes up by one for as long as the collected list
            // contains it.
            while(used.OrderBy(p=>p).Contains(nextPort))
            {
                nextPort++;
            }
            return nextPort;
        }

        /// <summary>
        /// The duration is `Int32.MaxValue` seconds, so the response is cached for as long as the
        /// cache keeps it, and later changes to the reference table do not reach clients. The same
        /// applies to each list action below.
        /// </summary>
        [OutputCache(Duration = Int32.MaxValue)]
        public JsonResult GetParities()
        {
            // Entries are sorted by `Priority`, and those with priority 1 are flagged bold.
            // `AllowGet` lets the dropdown fetch the list with a plain GET.
            return Json(ReferenceModel.Instance.Parities.Values.OrderBy(r => r.Priority).Select(r => new ReferenceItemViewModel()
            {
                ID = r.ID,
                Text = r.Name,
                Help = r.Description,
                DisplayBold = r.Priority == 1
            }), JsonRequestBehavior.AllowGet);
        }

        [OutputCache(Duration = Int32.MaxValue)]
        public JsonResult GetFlowControls()
        {
            // Same projection for flow control options: sorted by priority, with priority-1
            // entries in bold.
            return Json(ReferenceModel.Instance.FlowControls.Values.OrderBy(r => r.Priority).Select(r => new ReferenceItemViewModel()
            {
                ID = r.ID,
                Text = r.Name,
                Help = r.Description,
                DisplayBold = r.Priority == 1
            }), JsonRequestBehavior.AllowGet);
        }

        [OutputCache(Duration = Int32.MaxValue)]
        public JsonResult GetBaudRates()
        {
            // Same projection for baud rates. The order comes from `Priority`, not from the
            // numeric rate.
            return Json(ReferenceModel.Instance.BaudRates.Values.OrderBy(r => r.Priority).Select(r => new ReferenceItemViewModel()
            {
                ID = r.ID,
                Text = r.Name,
                Help = r.Description,
                DisplayBold = r.Priority == 1
            }), JsonRequestBehavior.AllowGet);
        }

        [OutputCache(Duration = Int32.MaxValue)]
        public JsonResult GetDataBits()
        {
            // Same projection for data bit options.
            return Json(ReferenceModel.Instance.DataBits.Values.OrderBy(r => r.Priority).Select(r => new ReferenceItemViewModel()
            {
                ID = r.ID,
                Text = r.Name,
                Help = r.Description,
                DisplayBold = r.Priority == 1
            }), JsonRequestBehavior.AllowGet);
        }

        [OutputCache(Duration = Int32.MaxValue)]
        public JsonResult GetStopBits()
        {
            // Same projection for stop bit options.
            return Json(ReferenceModel.Instance.StopBits.Values.OrderBy(r => r.Priority).Select(r => new ReferenceItemViewModel()
            {
                ID = r.ID,
                Text = r.Name,
                Help = r.Description,
                DisplayBold = r.Priority == 1
            }), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns the ASCII reference table for the termination dropdown without help text or bold
        /// flags.
        /// </summary>
        [OutputCache(Duration = Int32.MaxValue)]
        public JsonResult GetTerminationCharacters()
        {
            // The character with code 10 is placed first so that it leads the list; the remaining
            // characters follow in ascending code order.
            var opts = ReferenceModel.Instance.AsciiCharacters.Values.Where(c => c.CharAsciiCode == 10).ToList();
            opts.AddRange(ReferenceModel.Instance.AsciiCharacters.Values.Where(c => c.CharAsciiCode != 10).OrderBy(c => c.CharAsciiCode));
            return Json(opts.Select(r => new ReferenceItemViewModel()
            {
                ID = r.ID,
                Text = r.Name
            }), JsonRequestBehavior.AllowGet);
        }
    }
}
