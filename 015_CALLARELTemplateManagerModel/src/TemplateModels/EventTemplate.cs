/*
 * An event template that moves between three forms: XML (LoadXml and GetXml), an
 * EventTemplateViewModel shown to the editor, and a percent-encoded JSON model posted back through
 * UpdateFromViewModel. The constructor creates the view model with header fields only. Its
 * sensor-derived lists (polar data fields and GNSS message definitions) are filled lazily by
 * ToViewModel on any read of ViewModel while GNSSMessageDefs is null. Those lists come from sensor
 * interface models in the current device configuration, filtered by reference unit types and data
 * field categories. UpdateFromViewModel adopts the incoming view model, rebuilds each element
 * category from JSON, removes stored template files that no image still uses, and then defers to
 * the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.TemplateManagerModel.Validation;
using CALLAREL.TemplateManagerModel.ViewModels.Events;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEViewModels;
using NLog;

namespace CALLAREL.TemplateManagerModel.TemplateModels
{
    public class EventTemplate  : EditableTemplateModel, IJsonTemplate
    {        
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Backing field for ViewModel. LoadXml passes it by ref so the XML parser can replace the
        /// instance, and UpdateFromViewModel swaps it for the submitted view model.
        /// </summary>
        private EventTemplateViewModel _viewModel;
        /// <summary>
        /// Shortcut to the repository's current device configuration, which may be null;
        /// getSensorInterfaceModels checks for that case.
        /// </summary>
        public DeviceConfigurationModel DevCfg { get { return Configuration.CurrentDeviceConfiguration; } }
        
        public EventTemplateViewModel ViewModel
        {
            // Any read of this property while GNSSMessageDefs is null runs ToViewModel first. That
            // sets GNSSMessageDefs to a non-null list, so a view model instance is filled only
            // once. A newly assigned instance whose list is null is filled again on its next read.
            get { if (_viewModel.GNSSMessageDefs == null) ToViewModel(); return _viewModel; }
            private set { _viewModel = value; }
        }

        
        public EventTemplate(template configModel, ReferenceModel reference, IDeviceConfigurationRepository configuration,
            ITemplateFileRepository file)
            : base(configModel, reference, configuration, file)
        {
            // GNSSMessageDefs is left unset here, so the first ViewModel read pulls sensor data.
            // HelpURL starts as an empty string because GetXml wraps it in a CDATA section.
            ViewModel = new EventTemplateViewModel {
                TemplateName = Name,
                TemplateDescription = Description,
                TemplateId = Id,
                TemplateKeywords = Keywords,
                IsAutoSummary = false,
                HelpURL =""
            };
        }

        public override void LoadXml(string xmlString)
        {
            try
            {
                // Parse throws on malformed XML. The catch below only logs the error, so callers
                // get no exception and the view model may be left partly updated.
                XDocument xObj = XDocument.Parse(xmlString);
                EventTemplateViewModel.genFromXML(xObj, ref this._viewModel,Configuration);
                XElement et = xObj.Element("EventTemplate");
                // Images are rebuilt here, after genFromXML, from the Images element, using this
                // template's ID and file repository.
                if (et.Element("Images") != null)
                {
                    var curCategory = ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.Images);
                    curCategory.Items.Clear();
                    // OrderBy is evaluated as a whole when the loop starts. If any Image (found at
                    // any depth) lacks display-order or has a non-integer value, Int32.Parse
                    // throws before any item is added. The category has already been cleared at
                    // that point. Orders 2, 0, 1 are added as 0, 1, 2.
                    foreach (XElement cmi in et.Element("Images").Descendants("Image").OrderBy(mi => Int32.Parse(mi.Attribute("display-order").Value)))
                    {
                        // Each image item receives a delegate that turns a CallarelFileModel into
                        // its view model.
                        curCategory.Items.Add(new ImageItemViewModel(cmi, this.Id, this.Files, 
                            new GenCallarelFileVM(ToCallarelFileViewModel)
                            ));
                    }
                }

            }
            catch (Exception ex)
            {
                // The error is logged and swallowed; LoadXml reports no failure to its caller.
                _logger.Error(ex, "Error loading xml into Event Template!");
            }
        }

        /// <summary>
        /// Writes settings as attributes of an EventTemplate root, with HelpURL in CDATA. Each
        /// category becomes a child element in a fixed order, and each holds its items' own GetXml
        /// output. Booleans serialize as "True"/"False". Reading ViewModel here may trigger the
        /// lazy sensor load.
        /// </summary>
        public override XElement GetXml()
        {
            XDocument toRet = new XDocument(
                new XElement("EventTemplate",
                    new XAttribute("id", this.Id),
                    new XAttribute("name", this.Name),
                    new XAttribute("auto-summary", this.ViewModel.IsAutoSummary.ToString()),
                    new XAttribute("auto-layout", this.ViewModel.IsAutoLayout.ToString()),
                    new XAttribute("display-diagnostics", this.ViewModel.DisplayDiagnosticsWindow.ToString()),
                    new XAttribute("display-outputs", this.ViewModel.DisplayOutputsWindow.ToString()),
                    new XAttribute("display-participants", this.ViewModel.DisplayParticipantsWindow.ToString()),
                    new XAttribute("display-buttonpresses", this.ViewModel.DisplayButtonPressesWindow.ToString()),
                    new XAttribute("diagnostics-in-utc", this.ViewModel.IsDiagUTC.ToString()),
                    new XAttribute("default-mi-height", this.ViewModel.DefaultMetaItemHeight),
                    new XAttribute("default-mi-width", this.ViewModel.DefaultMetaItemWidth),
                    new XAttribute("default-btn-height", this.ViewModel.DefaultButtonHeight),
                    new XAttribute("default-btn-width", this.ViewModel.DefaultButtonWidth),
                    new XAttribute("default-img-height", this.ViewModel.DefaultImageHeight),
                    new XAttribute("default-img-width", this.ViewModel.DefaultImageWidth),
                    new XAttribute("default-diagnostics-level", this.ViewModel.DefaultDiagnosticsLevel),
                    new XAttribute("default-location-rights", this.ViewModel.LocationRight.ToString()),
                    new XAttribute("browser-title", this.ViewModel.BrowserTitle),
                    new XElement("HelpURL", new XCData(this.ViewModel.HelpURL)),
                    new XElement("MetaItems", ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.MetaItems).Items.Select(curMI => curMI.GetXml()).ToList()),
                    new XElement("Outputs", ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.Outputs).Items.Select(curOutput => curOutput.GetXml()).ToList()),
                    new XElement("Labels", ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.Labels).Items.Select(curLabel => curLabel.GetXml()).ToList()),
                    new XElement("Images", ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.Images).Items.Select(curImage => curImage.GetXml()).ToList()),
                    new XElement("Alarms", ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.Alarms).Items.Select(curAlarm => curAlarm.GetXml()).ToList()),
                    new XElement("Actions", ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.Actions).Items.Select(curAAction => curAAction.GetXml()).ToList()),
                    new XElement("AutoTriggers", ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.AutoTriggers).Items.Select(curACondition => curACondition.GetXml()).ToList()),
                    new XElement("ProgressBars", ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.ProgressBars).Items.Select(curProgressBar => curProgressBar.GetXml()).ToList()),
                    new XElement("Timers", ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.Timers).Items.Select(curTimer => curTimer.GetXml()).ToList()),
                    new XElement("ManualTriggers", ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.ManualTriggers).Items.Select(curButton => curButton.GetXml()).ToList())
                    ));

            return toRet.Root;
        }

        /// <summary>
        /// Reads the sensor interfaces once and hands the same sequence to both helpers. It then
        /// stores their results on the existing _viewModel and returns that same instance.
        /// </summary>
        internal override EditableTemplateViewModel ToViewModel(Guid embedderId = new Guid())
        {

            var sensorInterfaces = getSensorInterfaceModels();

            _viewModel.PolarDataFields = getPolarDataFields(sensorInterfaces);
            _viewModel.GNSSMessageDefs = getGNSSMessageDefs(sensorInterfaces);
            return _viewModel;
        }

        public override void UpdateFromViewModel(EditableTemplateViewModel viewModelIn, List<CallarelFileModel> files)
        {
            // An empty or whitespace JSON model leaves the template unchanged. In that case the
            // base update is not called either.
            EventTemplateViewModel vm = viewModelIn as EventTemplateViewModel;
            if (string.IsNullOrWhiteSpace(vm.modelAsJSON))
                return;

            // The client sends the JSON percent-encoded, so it is unescaped before parsing.
            JObject jsonObj = JObject.Parse(Uri.UnescapeDataString(vm.modelAsJSON));
            // After this assignment every write below goes to the submitted view model itself. The
            // first ViewModel read on the next line fills its sensor lists if its GNSSMessageDefs
            // is null.
            ViewModel = vm;

            ViewModel.HelpURL = jsonObj["HelpURL"].Value<string>();
            ViewModel.BrowserTitle = jsonObj["BrowserTitle"].Value<string>();
            ViewModel.IsAutoSummary = jsonObj["IsAutoSummary"].Value<bool>();
            ViewModel.IsAutoLayout = jsonObj["IsAutoLayout"].Value<bool>();
            ViewModel.DisplayDiagnosticsWindow = jsonObj["DisplayDiagnosticsWindow"].Value<bool>();
            ViewModel.DisplayOutputsWindow = jsonObj["DisplayOutputsWindow"].Value<bool>();
            ViewModel.DisplayParticipantsWindow = jsonObj["DisplayParticipantsWindow"].Value<bool>();
            ViewModel.DisplayButtonPressesWindow = jsonObj["DisplayButtonPressesWindow"].Value<bool>();
            ViewModel.IsDiagUTC = jsonObj["IsDiagUTC"].Value<bool>();
            ViewModel.DefaultMetaItemHeight = jsonObj["DefaultMetaItemHeight"].Value<int>();
            ViewModel.DefaultMetaItemWidth = jsonObj["DefaultMetaItemWidth"].Value<int>();
            ViewModel.DefaultButtonHeight = jsonObj["DefaultButtonHeight"].Value<int>();
            ViewModel.DefaultButtonWidth = jsonObj["DefaultButtonWidth"].Value<int>();
            ViewModel.DefaultImageHeight = jsonObj["DefaultImageHeight"].Value<int>();
            ViewModel.DefaultImageWidth = jsonObj["DefaultImageWidth"].Value<int>();
            ViewModel.DefaultDiagnosticsLevel = jsonObj["DefaultDiagnosticsLevel"].Value<string>();
            // The string must name a LocationRights member exactly (case-sensitive) or be a
            // numeric value. An unknown name makes Enum.Parse throw.
            ViewModel.LocationRight = (EventTemplateViewModel.LocationRights)Enum.Parse(typeof(EventTemplateViewModel.LocationRights), jsonObj["LocationRight"].Value<string>());

            //MetaItems
            var curCategory = ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.MetaItems);
            // Each category is cleared and refilled from its lowercase JSON array, so items
            // missing from the JSON are dropped.
            curCategory.Items.Clear();
            foreach (JToken mi in jsonObj["metaitems"])
            {
                // Only meta items can be rejected: ParseJSON may return null, and such entries are
                // skipped.
                MetaItemViewModel miVM = MetaItemViewModel.ParseJSON(mi);
                if (miVM != null)
                    curCategory.Items.Add(miVM);
            }

            //Outputs
            curCategory = ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.Outputs);
            curCategory.Items.Clear();
            foreach (JToken output in jsonObj["outputs"])
            {
                curCategory.Items.Add(new OutputItemViewModel(output));
            }

            //Labels
            curCategory = ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.Labels);
            curCategory.Items.Clear();
            foreach (JToken label in jsonObj["labels"])
            {
                curCategory.Items.Add(new LabelItemViewModel(label));
            }

            //Images
            curCategory = ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.Images);
            curCategory.Items.Clear();
            // Collects the file ID of every image kept in the submitted model. The cleanup below
            // relies on this list.
            List<Guid> saveImageIDs = new List<Guid>();
            foreach (JToken image in jsonObj["images"])
            {
                var addedImage = new ImageItemViewModel(image, vm.TemplateId, this.Files, files,
                    new GenCallarelFileVM(this.ToCallarelFileViewModel), new GenCallarelFile(this.ToCallarelFileModel)
                    );
                curCategory.Items.Add(addedImage);
                saveImageIDs.Add(addedImage.ImageFileVM.CallarelFileID);
            }
            //get images that need to be deleted from the DB
            var deleteImageIDs = Files.GetFilesForTemplate(vm.TemplateId, false, false).Where(f => f != null).Select(savedFile => savedFile.CallarelFileID).Except(saveImageIDs).ToList();
            //delete images from the DB
            foreach (Guid delID in deleteImageIDs)
            {
                // Deletion goes straight to the repository, before the remaining categories are
                // parsed and before the base update. A later exception does not undo these
                // deletes.
                Files.DeleteTemplateFile(delID, vm.TemplateId);
            }

            //ManualTriggers
            curCategory = ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.ManualTriggers);
            curCategory.Items.Clear();
            foreach (JToken button in jsonObj["manualtriggers"])
            {
                curCategory.Items.Add(new ManualTriggerItemViewModel(button));
            }

            //Alarms
            curCategory = ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.Alarms);
            curCategory.Items.Clear();
            foreach (JToken alarm in jsonObj["alarms"])
            {
                curCategory.Items.Add(new AlarmItemViewModel(alarm));
            }

            //Actions
            curCategory = ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.Actions);
            curCategory.Items.Clear();
            foreach (JToken action in jsonObj["actions"])
            {
                curCategory.Items.Add(new ActionItemViewModel(action));
            }

            //AutoTriggers
            curCategory = ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.AutoTriggers);
            curCategory.Items.Clear();
            foreach (JToken autoTrigger in jsonObj["autotriggers"])
            {
                curCategory.Items.Add(new AutoTriggerItemViewModel(autoTrigger));
            }

            //ProgressBars
            curCategory = ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.ProgressBars);
            curCategory.Items.Clear();
            foreach (JToken progressBar in jsonObj["progressbars"])
            {
                curCategory.Items.Add(new ProgressBarItemViewModel(progressBar));
            }

            //Timers
            curCategory = ViewModel.Categories.FirstOrDefault(c => c.Category == ElementCategoryViewModel.ElementCategory.Timers);
            curCategory.Items.Clear();
            foreach (JToken timer in jsonObj["timers"])
            {
                curCategory.Items.Add(new TimerItemViewModel(timer));
            }

            // Runs last and receives the original viewModelIn, after this class has rebuilt all of
            // its categories.
            base.UpdateFromViewModel(viewModelIn, files);
        }

        
        /// <summary>
        /// Goes through the property, so the sensor lists are filled before the view model is
        /// returned.
        /// </summary>
        public EditableTemplateViewModel GetViewModel()
        {
            return ViewModel;
        }

        public override ICollection<TemplateValidationError> ValidateViewModel(EditableTemplateViewModel viewModelIn, TemplateValidation validation)
        {
            // The event-specific validator is built from this template rather than from
            // viewModelIn.
            var eventValidation = new EventTemplateValidation(this);
            // Base errors come first, then event-specific errors are appended.
            var errors = base.ValidateViewModel(viewModelIn, validation).ToList();
            errors.AddRange(eventValidation.Validate());
            return errors;
        }

        #region Helpers

        /// <summary>
        /// With no current device configuration this returns an empty sequence, so both sensor
        /// lists come out empty.
        /// </summary>
        private IEnumerable<SensorInterfaceModel> getSensorInterfaceModels()
        {
            if (Configuration.CurrentDeviceConfiguration == null)
                return Enumerable.Empty<SensorInterfaceModel>();
            
            // The caller blocks on Wait until the task returns. Result holds a query over the
            // configuration's models that keeps only SensorInterfaceModel instances, and Cast then
            // exposes them with that type.
            var sensorInterfaces =Task.Run(() =>
            {
                return Configuration.CurrentDeviceConfiguration.ConfigModels.Values.Where(curCM => curCM is SensorInterfaceModel);
            });
            sensorInterfaces.Wait();
            return sensorInterfaces.Result.Cast<SensorInterfaceModel>();
        }

        /// <summary>
        /// Flattens sensors into messages and messages into data fields. It keeps fields whose
        /// selected unit belongs to the "Angle" units type and projects them to ID/Name pairs.
        /// Distinct relies on DTObj&lt;Guid&gt;'s equality.
        /// </summary>
        private IEnumerable<DTObj<Guid>> getPolarDataFields(IEnumerable<SensorInterfaceModel> sensorInterfaces)
        {
            //grab id of the angle units type
            int angleTypeID = Reference.UnitsTypes.Single(ut => ut.Value.Name == "Angle").Key;
            // Left as a deferred query, so it is re-evaluated for each data field tested below.
            IEnumerable<int> angleUnits = Reference.Units.Where(curUnit => curUnit.Value.UnitsType.ID == angleTypeID).Select(curUnit => curUnit.Key).AsEnumerable();
            

            //Fill polar data fields, because gps sensors will need to know what polar
            //data fields are avaiable
            return sensorInterfaces.SelectMany(curSI => curSI.MessageDefinitions,
                (curSI, curMsg) => new { curSI, curMsg })
                .SelectMany(c => c.curMsg.DataFieldDefinitions, (c, curDF) => new { c, curDF })
                .Where(c => angleUnits.Any(au => au == c.curDF.Units.SelectedRefModel.ID))
                .Select(c => new DTObj<Guid>() { ID = c.curDF.ID, Name = c.curDF.Name }).Distinct().ToList();
        }

        /// <summary>
        /// Converters handed to ImageItemViewModel so image items can build file models and file
        /// view models through this template's methods.
        /// </summary>
        public delegate CallarelFileModel GenCallarelFile(CallarelFileViewModel vm, byte[] data);
        public delegate CallarelFileViewModel GenCallarelFileVM(CallarelFileModel m);

        /// <summary>
        /// Returns one entry per message definition that has both a Latitude-category field and a
        /// Longitude-category field. A message with fields Lat, Lon and Alt is included, paired
        /// with Lat and Lon. A message with only Lat is dropped.
        /// </summary>
        private IEnumerable<GNSSWrapper> getGNSSMessageDefs(IEnumerable<SensorInterfaceModel> sensorInterfaces)
        {
            IEnumerable<int> latCategory = Reference.DataFieldCategories.Where(curDFC => curDFC.Value.Name == "Latitude").Select(curDFC => curDFC.Key).AsEnumerable();
            IEnumerable<int> lonCategory = Reference.DataFieldCategories.Where(curDFC => curDFC.Value.Name == "Longitude").Select(curDFC => curDFC.Key).AsEnumerable();
            // Union merges both ID sets. A field in either category makes its message a candidate.
            IEnumerable<int> gnssDFCategories = latCategory.Union(lonCategory);

            // Distinct relies on MessageDefinitionModel's equality, so a message with several
            // latitude or longitude fields is listed once.
            List<MessageDefinitionModel> potGNSSMsgs = sensorInterfaces.SelectMany(curSI => curSI.MessageDefinitions, (curSI, curMsg) => new { curSI, curMsg })
                .SelectMany(c => c.curMsg.DataFieldDefinitions, (c, curDF) => new { c, curDF })
                .Where(c => gnssDFCategories.Any(latlonCatID => latlonCatID == c.curDF.Category.SelectedRefModel.ID))
                .Select(c => c.c.curMsg).Distinct().ToList();

            //loop over the potential gnss message definitions to grab the lat lon info
            //Use last msg def, array indices can be an issue with the type of lat/long fields,
            // there are types such as ListBoxLong, BinaryLeft etc that would create multiple
            // message definition fields.
            List<GNSSWrapper> result = new List<GNSSWrapper>();
            potGNSSMsgs.ForEach(curMsg =>
            {
                // Only the ID and Name of LatDef and LonDef are assigned, so GNSSWrapper must
                // already supply both objects.
                GNSSWrapper curConfig = new GNSSWrapper() { MessageDef = new DTObj<Guid>() { ID = curMsg.ID, Name = curMsg.Name} };
                // LastOrDefault picks the last matching field, per the comment above. With two
                // latitude fields, the second one is used.
                var curLatDef = curMsg.DataFieldDefinitions.LastOrDefault( df => latCategory.Any(clc => clc == df.Category.SelectedRefModel.ID));
                if (curLatDef != null)
                {
                    curConfig.LatDef.ID = curLatDef.ID;
                    curConfig.LatDef.Name = curLatDef.Name;
                }
                var curLonDef = curMsg.DataFieldDefinitions.LastOrDefault( df => lonCategory.Any(clc => clc == df.Category.SelectedRefModel.ID));
                if (curLonDef != null)
                {
                    curConfig.LonDef.ID = curLonDef.ID;
                    curConfig.LonDef.Name = curLonDef.Name;

                }
                // A side with no match keeps Guid.Empty, and a field whose ID is Guid.Empty counts
                // as missing too. Only complete pairs are returned.
                if (curConfig.LatDef.ID != Guid.Empty && curConfig.LonDef.ID != Guid.Empty)
                    result.Add(curConfig);
            });
            return result;
        }
        #endregion


    }
}
