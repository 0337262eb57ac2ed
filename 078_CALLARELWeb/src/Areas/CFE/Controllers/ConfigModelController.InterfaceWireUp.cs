/*
 * Serves JSON endpoints for a branch's validation state and for data-field category lookups, and
 * maps models posted by the client onto models in the working device configuration.
 * GetBranchNodeState walks a branch depth-first from its owner through Owner and
 * CalculationDependency relationships, validating each node and collecting one status per visit.
 * The data-field endpoints read the current configuration and reference data, and the name-based
 * category action resolves a name to an ID and delegates to the ID overload. The wire-up
 * dispatcher picks an overload by the incoming model's runtime type. Each overload either creates
 * a model with a fresh GUID when the incoming ID is empty, or fetches the existing one by ID, then
 * copies values through shared setters. The ref-model helpers swap client-sent reference picks for
 * the matching entries from reference lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Web.Mvc;
using CALLAREL.CFEModel.Models;
using CALLAREL.Validation;
using System.Linq;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.Web.Filters;
using CALLAREL.CustomAttributes;
using System.Drawing.Drawing2D;
using NLog;
using System.Web;

namespace CALLAREL.Web.Areas.CFE.Controllers
{
    public partial class ConfigModelController : Controller
    {
        /// <summary>
        /// Returns the error and warning state for the ConfigModel with ID BranchOwnerID and all
        /// ConfigModels related to it as parents or inputs.
        /// </summary>
        /// <param name="branchOwnerID">The GUID that is the ID for the ConfigModel that is the root for this branch.</param>
        public JsonResult GetBranchNodeState(Guid branchOwnerID)
        {
            // Any exception, whether from the ID lookup or from validating a node, is logged and
            // returned as an object with Success false instead of a status list.
            try
            {
                // The branch is read from WorkingDeviceConfiguration, not from the current
                // configuration that the data-field endpoints below read.
                ConfigModel ownerModel = (_configRepository.WorkingDeviceConfiguration).ConfigModels[branchOwnerID];
                List<BranchNodeStatus> branchNodeState = new List<BranchNodeStatus>();
                // Fills the list in depth-first preorder: the owner's status comes first, then the
                // whole branch of each related model, one after another.
                setBranchNodeState(ownerModel, ref branchNodeState);

                return Json(new
                {
                    branchNodeState = branchNodeState
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error retrieving the error state for branch under ConfigModel {0}.", branchOwnerID);
                return Json(new
                {
                    Error = "An error was encountered:  " + e.Message,
                    Success = false
                }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Recursion has no visited set, so a model reachable along two relationship paths is
        /// validated and listed once per path.
        /// </summary>
        private void setBranchNodeState(ConfigModel ownerModel, ref List<BranchNodeStatus> branchNodeState)
        {
            setNodeState(ownerModel, ref branchNodeState);

            // Only Owner and CalculationDependency relationships are followed; models linked by
            // any other relationship type are left out of the branch.
            foreach (RelationshipModel rel in ownerModel.Relationships.Where(r => r.Type == RelationshipType.Owner ||
                                                                                  r.Type == RelationshipType.CalculationDependency))
            {
                ConfigModel rcm = rel.RelatedConfigModel;
                setBranchNodeState(rcm, ref branchNodeState);
            }
        }
        private void setNodeState(ConfigModel model, ref List<BranchNodeStatus> branchNodeState)
        {
            // ModelState is emptied for each node, so whatever it held from request binding or
            // from the previous node in the walk is gone before this node is validated.
            ModelState.Clear();
            fullyValidateModel(model);

            // Any validation error whose level is not Warning counts as an error, so a node can
            // report both HasErrors and HasWarnings at once.
            bool hasErrors = model.ValidationErrors.Where(e => e.Level != ErrorLevel.Warning).ToList().Count > 0;
            bool hasWarnings = model.ValidationErrors.Where(e => e.Level == ErrorLevel.Warning).ToList().Count > 0;

            // The ID is sent as a string, and IsEnabled reflects IsEnabledAllOwners rather than
            // the node's own flag alone.
            branchNodeState.Add(new BranchNodeStatus() {ID = model.ID.ToString(), HasErrors = hasErrors, HasWarnings = hasWarnings, IsEnabled = model.IsEnabledAllOwners});
        }
        #region GetDataFields/Is...NAVSEC


        [HttpGet]
        public JsonResult GetDataFieldsForCategory(string categoryName)
        {
            try
            {
                // The name match is exact and case-sensitive; if several categories share the
                // name, the first one in enumeration order supplies the ID.
                int dfCategoryID = _configRepository.Reference.DataFieldCategories.Where
                (
                    curDFC => curDFC.Value.Name == categoryName
                )
                .FirstOrDefault()
                .Key;

                // The ID overload is marked NonAction, so it can only be reached through this call
                // and is never routed directly.
                return GetDataFieldsForCategory(dfCategoryID);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error determining data fields for a category: {0}", categoryName);
            }

            // The failure shape is a one-element array, which matches the array the ID overload
            // returns, so clients read both actions the same way.
            return Json(new[] { new { success = false } }, JsonRequestBehavior.AllowGet);
        }
        /// <summary>
        /// Returns a List of all DataFieldDefinitionModels that use the selected RefModel as their category
        /// </summary>
        /// <param name="categoryID">The RefModel ID for the Category in the DataFieldDefinition</param>
        /// <remarks>Called by the action above; MVC cannot choose between two actions of one name.</remarks>
        [NonAction]
        public JsonResult GetDataFieldsForCategory(int categoryID)
        {
            try
            {
                // The query is lazy; it only runs at ToList below, which is still inside the try,
                // so a null Category or SelectedRefModel on any data field is caught and logged.
                var dataFieldData = _configRepository.CurrentDeviceConfiguration.ConfigModels.Values.Where
                (
                    curModel => (curModel as DataFieldDefinitionModel) != null &&
                        (curModel as DataFieldDefinitionModel).Category.SelectedRefModel.ID == categoryID
                )
                .Select
                (
                    curModel => new { ID = curModel.ID, name = curModel.Name, displayName = (curModel as DataFieldDefinitionModel).DisplayName }
                );

                // Each entry carries ID, name and displayName; a category with no data fields
                // yields success true with an empty list.
                return Json(new[] { new { success = true, dataFields = dataFieldData.ToList() } }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error determining data fields for a category ID: {0}", categoryID);
            }

            return Json(new[] { new { success = false } }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Checks the configuration models first and falls back to DataHubCategorySources only when
        /// the ID is not there. An ID that is found but is not a DataFieldDefinitionModel, or is
        /// found in neither place, ends in success false.
        /// </summary>
        [HttpGet]
        public JsonResult IsDataFieldNAVSEC(Guid dfID)
        {
            try
            {
                ConfigModel cModel;
                if (_configRepository.CurrentDeviceConfiguration.ConfigModels.TryGetValue(dfID, out cModel))
                {
                    DataFieldDefinitionModel dfModel = cModel as DataFieldDefinitionModel;
                    if (dfModel != null)
                    {
                        // These lists hold the keys of every category named exactly "Latitude" or
                        // "Longitude"; this branch matches names case-sensitively, while the
                        // data-hub branch below ignores case.
                        IEnumerable<int> latitudeConfigModelRefModelIDs = _configRepository.Reference.DataFieldCategories.Where(curDFC => curDFC.Value.Name == "Latitude").Select(curDFC => curDFC.Key).AsEnumerable();
                        IEnumerable<int> longitudeConfigModelRefModelIDs = _configRepository.Reference.DataFieldCategories.Where(curDFC => curDFC.Value.Name == "Longitude").Select(curDFC => curDFC.Key).AsEnumerable();

                        // Example: if "Latitude" has key 5, "Longitude" has key 6 and the field's
                        // category ID is 6, the union {5, 6} contains it and the lat/lon response
                        // is returned.
                        if (latitudeConfigModelRefModelIDs.Union(longitudeConfigModelRefModelIDs).Any(latlonCatID => latlonCatID == dfModel.Category.SelectedRefModel.ID))
                        {
                            // Only the lat/lon case sends the category name, the model name and
                            // the display name; the non-lat/lon reply carries just the flag.
                            return Json(new { success = true, isLatLon = true, configModelRefModelName = dfModel.Category.SelectedRefModel.Name, configModelName = dfModel.Name, configModelDisplayName = dfModel.DisplayName }, JsonRequestBehavior.AllowGet);
                        }
                        else
                        {
                            return Json(new { success = true, isLatLon = false }, JsonRequestBehavior.AllowGet);
                        }
                    }
                }
                else
                {
                    DataFieldCatModel dfModel;
                    if (ReferenceModel.Instance.DataHubCategorySources.TryGetValue(dfID, out dfModel))
                    {
                        // Data-hub sources have no category reference here, so the decision rests
                        // only on their own name, compared case-insensitively.
                        bool isLatLon = string.Equals(dfModel.Name, "latitude", StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(dfModel.Name, "longitude", StringComparison.OrdinalIgnoreCase);
                        return Json(new {success = true, isLatLon = isLatLon}, JsonRequestBehavior.AllowGet);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error determining if ConfigModel with ID '{0}' is a Latitude or Longitude datafield.", dfID);
            }

            return Json(new { success = false }, JsonRequestBehavior.AllowGet);
        }

        #endregion



        /// <summary>
        /// Two models count as matching when their XML is identical once the direct "name" child
        /// has been removed from each, so models that differ only in name still match.
        /// </summary>
        private bool configModelXmlMatches(ConfigModel model1, ConfigModel model2)
        {
            string xml1, xml2;
            try
            {
                System.Xml.Linq.XElement xElem1 = model1.GetXml();
                // SetElementValue with a null value removes the child element; it only acts on a
                // direct child called "name", and nested name elements stay in the comparison.
                xElem1.SetElementValue("name", null);

                System.Xml.Linq.XElement xElem2 = model2.GetXml();
                xElem2.SetElementValue("name", null);

                xml1 = xElem1.ToString();
                xml2 = xElem2.ToString();
            }
            catch (Exception e)
            {
                // Any failure while building either XML, such as a null model, is logged at Info
                // level and treated as a mismatch rather than thrown.
                _logger.Info(e, "Error encountered comparing ConfigModel XML.  Returning false from configModelXmlMatches");
                return false;
            }
            return xml1 == xml2;
        }

        #region Incoming Model Wire Ups

        /// <summary>
        /// Returns the reference list's own entry for the incoming ID, so the client's copy is
        /// never kept. A null pick, ID -1, or an ID missing from the list all give null; for
        /// example, an incoming ID 3 returns referenceList[3] when that key exists.
        /// </summary>
        private RefModel getRefModelForWireUp(RefModel incomingRefModel, ImmutableDictionary<int, RefModel> referenceList)
        {
            if (incomingRefModel != null && incomingRefModel.ID != -1 && referenceList.ContainsKey(incomingRefModel.ID))
            {
                return referenceList[incomingRefModel.ID];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// When the incoming pick is null or has ID 0, the working value is used instead. A null
        /// pick is replaced by the working object, and a pick with ID 0 gets the working ID written
        /// into it, which changes the caller's incoming object. Example: incoming ID 0 with working
        /// ID 7 becomes 7 and returns referenceList[7] if present.
        /// </summary>
        private UERefModel getUERefModelForWireUp(UERefModel incomingUERefModel, UERefModel workingUERefModel, ImmutableDictionary<int, UERefModel> referenceList)
        {
            if (incomingUERefModel == null || incomingUERefModel.ID == 0)
            {
                if (workingUERefModel != null)
                {
                    if (incomingUERefModel == null)
                        incomingUERefModel = workingUERefModel;
                    else
                        incomingUERefModel.ID = workingUERefModel.ID;
                }
            }

            if (incomingUERefModel != null && incomingUERefModel.ID != -1 && referenceList.ContainsKey(incomingUERefModel.ID))
            {
                return referenceList[incomingUERefModel.ID];
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Resolves the manufacturer and model picks together, using the same fallback and lookup
        /// rules as getUERefModelForWireUp for each.
        /// </summary>
        private void getMakeModelRefModelForWireUp(UERefModel incomingManufacturerRefModel, UERefModel workingManufacturerRefModel, UERefModel incomingModelRefModel, UERefModel workingModelRefModel, ImmutableDictionary<int, UERefModel> manufacturerReferenceList, ImmutableDictionary<int, UERefModel> modelReferenceList, out UERefModel manufacturerRefModel, out UERefModel modelRefModel)
        {
            if (incomingManufacturerRefModel == null || incomingManufacturerRefModel.ID == 0)
            {
                if (workingManufacturerRefModel != null)
                {
                    if (incomingManufacturerRefModel == null)
                        incomingManufacturerRefModel = workingManufacturerRefModel;
                    else
                        incomingManufacturerRefModel.ID = workingManufacturerRefModel.ID;
                }
            }

            // The model falls back to the working value only when a manufacturer exists after its
            // own fallback and its ID is not 1. Example: manufacturer ID 1 with model ID 0 leaves
            // the model at 0, so it resolves to modelReferenceList[0] if that key exists, else
            // null.
            if (incomingModelRefModel == null || incomingModelRefModel.ID == 0)
            {
                if (workingModelRefModel != null && incomingManufacturerRefModel != null && incomingManufacturerRefModel.ID != 1)
                {
                    if (incomingModelRefModel == null)
                        incomingModelRefModel = workingModelRefModel;
                    else
                        incomingModelRefModel.ID = workingModelRefModel.ID;
                }
            }

            // The two results are looked up independently; one can be null while the other is
            // found.
            manufacturerRefModel = incomingManufacturerRefModel != null && incomingManufacturerRefModel.ID != -1 && manufacturerReferenceList.ContainsKey(incomingManufacturerRefModel.ID) ?
                manufacturerReferenceList[incomingManufacturerRefModel.ID] : null;

            modelRefModel = incomingModelRefModel != null && incomingModelRefModel.ID != -1 && modelReferenceList.ContainsKey(incomingModelRefModel.ID) ?
                modelReferenceList[incomingModelRefModel.ID] : null;
        }

        /// <summary>
        /// The first matching type test picks the overload, so the order of tests decides the
        /// target when a model passes more than one. Interface overloads take no ownerID, while
        /// message, data-field and device overloads receive it. An unmatched type leaves
        /// workingConfigModel null.
        /// </summary>
        private void wireUpIncomingModel(ConfigModel incomingModel, Guid? ownerID, out ConfigModel workingConfigModel)
        {
            workingConfigModel = null;
            if (incomingModel is PolledComInterfaceModel)
            {
                wireUpIncomingModel(incomingModel as PolledComInterfaceModel, out workingConfigModel);
            }
            else if (incomingModel is ComInterfaceModel)
            {
                wireUpIncomingModel(incomingModel as ComInterfaceModel, out workingConfigModel);
            }
            else if (incomingModel is NetworkInterfaceModel)
            {
                wireUpIncomingModel(incomingModel as NetworkInterfaceModel, out workingConfigModel);
            }
            else if (incomingModel is ManualInterfaceModel)
            {
                wireUpIncomingModel(incomingModel as ManualInterfaceModel, out workingConfigModel);
            }
            else if (incomingModel is SamosDerivedInterfaceModel)
            {
                wireUpIncomingModel(incomingModel as SamosDerivedInterfaceModel, out workingConfigModel);
            }
            else if (incomingModel is DerivedInterfaceModel)
            {
                wireUpIncomingModel(incomingModel as DerivedInterfaceModel, out workingConfigModel);
            }
            else if (incomingModel is DerivedMessageDefModel)
            {
                wireUpIncomingModel(incomingModel as DerivedMessageDefModel, ownerID, out workingConfigModel);
            }
            else if (incomingModel is NmeaMessageDefModel)
            {
                wireUpIncomingModel(incomingModel as NmeaMessageDefModel, ownerID, out workingConfigModel);
            }
            else if (incomingModel is DelimitedMessageDefModel)
            {
                wireUpIncomingModel(incomingModel as DelimitedMessageDefModel, ownerID, out workingConfigModel);
            }
            else if (incomingModel is FixedMessageDefModel)
            {
                wireUpIncomingModel(incomingModel as FixedMessageDefModel, ownerID, out workingConfigModel);
            }
            else if (incomingModel is DelimitedDataFieldDefModel)
            {
                wireUpIncomingModel(incomingModel as DelimitedDataFieldDefModel, ownerID, out workingConfigModel);
            }
            else if (incomingModel is FixedDataFieldDefModel)
            {
                wireUpIncomingModel(incomingModel as FixedDataFieldDefModel, ownerID, out workingConfigModel);
            }
            else if (incomingModel is DerivedDataFieldDefModel)
            {
                wireUpIncomingModel(incomingModel as DerivedDataFieldDefModel, ownerID, out workingConfigModel);
            }
            else if (incomingModel is StandardPhysicalDeviceModel)
            {
                wireUpIncomingModel(incomingModel as StandardPhysicalDeviceModel, ownerID, out workingConfigModel);
            }
            else if (incomingModel is TimeServerModel)
            {
                wireUpIncomingModel(incomingModel as TimeServerModel, ownerID, out workingConfigModel);
            }
            else if (incomingModel is DeviceImageModel)
            {
                wireUpIncomingModel(incomingModel as DeviceImageModel, ownerID, out workingConfigModel);
            }
        }

        /// <summary>
        /// An empty GUID marks a new port. Otherwise the existing model is fetched from
        /// WorkingDeviceConfiguration by ID and cast, and the cast throws if the stored model is of
        /// another type.
        /// </summary>
        private void wireUpIncomingModel(ComInterfaceModel incomingModel, out ConfigModel workingConfigModel)
        {
            bool newSerialPort = false;
            ComInterfaceModel workingSerialPort;

            if (incomingModel.ID == Guid.Empty)
            {
                newSerialPort = true;
                workingSerialPort = new ComInterfaceModel();
                workingSerialPort.ID = Guid.NewGuid();
            }
            else
            {
                workingSerialPort = (ComInterfaceModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[incomingModel.ID];
            }

            // The three setters run in order from general to specific, and newSerialPort tells the
            // COM setter whether the target model was just created.
            setConfigModelProperties(incomingModel, workingSerialPort);
            setSensorInterfaceProperties(incomingModel, workingSerialPort);
            setComInterfaceProperties(incomingModel, workingSerialPort, newSerialPort);

            workingConfigModel = workingSerialPort;
        }

        private void wireUpIncomingModel(PolledComInterfaceModel incomingModel, out ConfigModel workingConfigModel)
        {
            bool newPortPoller = false;
            PolledComInterfaceModel workingPortPoller;

            if (incomingModel.ID == Guid.Empty)
            {
                newPortPoller = true;
                workingPortPoller = new PolledComInterfaceModel();
                workingPortPoller.ID = Guid.NewGuid();

                // For a new poller only, a rate of 0 becomes 1, and the bound PollingRate error is
                // dropped so the default is accepted. An existing poller copies the incoming rate
                // as it is, including 0.
                if (incomingModel.PollingRate == 0)
                {
                    workingPortPoller.PollingRate = 1;
                    ModelState["PollingRate"].Errors.Clear();
                }
                else
                    workingPortPoller.PollingRate = incomingModel.PollingRate;
            }
            else
            {
                workingPortPoller = (PolledComInterfaceModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[incomingModel.ID];
                workingPortPoller.PollingRate = incomingModel.PollingRate;
            }
            setConfigModelProperties(incomingModel, workingPortPoller);
            setSensorInterfaceProperties(incomingModel, workingPortPoller);
            setComInterfaceProperties(incomingModel, workingPortPoller, newPortPoller);

            workingConfigModel = workingPortPoller;
        }

        private void wireUpIncomingModel(NetworkInterfaceModel incomingModel, out ConfigModel workingConfigModel)
        {
            NetworkInterfaceModel workingNetworkInterface;

            if (incomingModel.ID == Guid.Empty)
            {
                workingNetworkInterface = new NetworkInterfaceModel();
                workingNetworkInterface.ID = Guid.NewGuid();

                // A missing protocol or protocol ID 0 on a new interface defaults to
                // NetworkProtocols[1]. The default is copied back to the incoming model so the
                // reassignment after the setters keeps it, and the bound NetworkProtocol error is
                // cleared.
                if (incomingModel.NetworkProtocol == null || incomingModel.NetworkProtocol.ID == 0)
                {
                    workingNetworkInterface.NetworkProtocol = ReferenceModel.Instance.NetworkProtocols[1];
                    incomingModel.NetworkProtocol = workingNetworkInterface.NetworkProtocol;
                    ModelState["NetworkProtocol"].Errors.Clear();
                }
                else
                    workingNetworkInterface.NetworkProtocol = ReferenceModel.Instance.NetworkProtocols[incomingModel.NetworkProtocol.ID];

                if (string.IsNullOrEmpty(incomingModel.IpAddress))
                {
                    incomingModel.IpAddress = "0.0.0.0";
                    ModelState["IpAddress"].Errors.Clear();
                }
            }
            else
            {
                workingNetworkInterface = (NetworkInterfaceModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[incomingModel.ID];
            }
            setConfigModelProperties(incomingModel, workingNetworkInterface);
            setSensorInterfaceProperties(incomingModel, workingNetworkInterface);

            // This applies to new and existing interfaces: port 0 takes getDefaultTcpPort(), and
            // any other value is kept as sent.
            workingNetworkInterface.PortNo = incomingModel.PortNo == 0 ? getDefaultTcpPort() : incomingModel.PortNo;
            // This runs for both new and existing interfaces; a new interface's default protocol
            // was copied to the incoming model above, so the lookup keeps it. A null incoming
            // protocol leaves the working interface with no protocol.
            workingNetworkInterface.NetworkProtocol = incomingModel.NetworkProtocol == null ? null : ReferenceModel.Instance.NetworkProtocols[incomingModel.NetworkProtocol.ID];
            // Existing interfaces get no address default, so an empty incoming address is copied
            // as it is.
            workingNetworkInterface.IpAddress = incomingModel.IpAddress;
            workingConfigModel = workingNetworkInterface;
        }

        private void wireUpIncomingModel(ManualInterfaceModel incomingModel, out ConfigModel workingConfigModel)
        {
            ManualInterfaceModel workingManualInterface;
            if (incomingModel.ID == Guid.Empty)
            {
                workingManualInterface = new ManualInterfaceModel();
                workingManualInterface.ID = Guid.NewGuid();
            }
            else
            {
                workingManualInterface = (ManualInterfaceModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[incomingModel.ID];
                workingManualInterface.PortNo = incomingModel.PortNo;
            }

            setConfigModelProperties(incomingModel, workingManualInterface);
            setSensorInterfaceProperties(incomingModel, workingManualInterface);

            // For both new and existing interfaces the final port is the incoming port, or
            // getDefaultTcpPort() when it is 0.
            workingManualInterface.PortNo = incomingModel.PortNo == 0 ? getDefaultTcpPort() : incomingModel.PortNo;
            workingConfigModel = workingManualInterface;
        }

        private void wireUpIncomingModel(DerivedInterfaceModel incomingModel, out ConfigModel workingConfigModel)
        {
            DerivedInterfaceModel workingDerivedInterface;
            if (incomingModel.ID == Guid.Empty)
            {
                workingDerivedInterface = new DerivedInterfaceModel();
                workingDerivedInterface.ID = Guid.NewGuid();
                // IsEquation is copied only when the interface is created; for an existing
                // interface the earlier value stays unless a shared setter changes it.
                workingDerivedInterface.IsEquation = incomingModel.IsEquation;

                // The new model is not in the configuration yet and SAMOS derived interfaces are
                // excluded, so with three plain derived interfaces present it gets DisplayOrder 4.
                // The order is written to the incoming model, ahead of the shared setters.
                int numDerivedInterfaceModels = _configRepository.WorkingDeviceConfiguration.ConfigModels.Values.Count(m => ((m is DerivedInterfaceModel) && !(m is SamosDerivedInterfaceModel)));
                incomingModel.DisplayOrder = (short)(numDerivedInterfaceModels + 1);
            }
            else
            {
                workingDerivedInterface = (DerivedInterfaceModel) _configRepository.WorkingDeviceConfiguration.ConfigModels[incomingModel.ID];
            }

            setConfigModelProperties(incomingModel, workingDerivedInterface);
            setSensorInterfaceProperties(incomingModel, workingDerivedInterface);

            workingConfigModel = workingDerivedInterface;
        }

        private void wireUpIncomingModel(SamosDerivedInterfaceModel incomingModel, out ConfigModel workingConfigModel)
        {
            SamosDerivedInterfaceModel workingSamosDerivedInterface;
            if (incomingModel.ID == Guid.Empty)
            {
                workingSamosDerivedInterface = new SamosDerivedInterfaceModel();
                workingSamosDerivedInterface.ID = Guid.NewGuid();
                workingSamosDerivedInterface.IsEquation = incomingModel.IsEquation;

                // Only SAMOS derived interfaces are counted, so they keep their own display order
                // separate from plain derived interfaces; with two present, the new one gets 3.
                int numSamosDerivedInterfaceModels = _configRepository.WorkingDeviceConfiguration.ConfigModels.Values.Count(m => ((m is SamosDerivedInterfaceModel)));
                incomingModel.DisplayOrder = (short)(numSamosDerivedInterfaceModels + 1);
            }
            else
            {
                workingSamosDerivedInterface = (SamosDerivedInterfaceModel)_configRepository.WorkingDeviceConfiguration.ConfigModels[incomingModel.ID];
            }

            setConfigModelProperties(incomingModel, workingSamosDerivedInterface);
            setSensorInterfaceProperties(incomingModel, workingSamosDerivedInterface);

            workingConfigModel = workingSamosDerivedInterface;
        }
        #endregion
    }
}
