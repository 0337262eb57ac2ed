/*
 * Tracks the current value of each meta item in a running event and sends every change to the
 * repository, the trigger manager and connected clients. The constructor gives each item its
 * manual default or global value. It collects the sensor sources used by sensor items and
 * sensor-sourced summary items, registers for those feeds, and subscribes to their observations.
 * The observation handler records incoming readings into the summary source caches. UpdateMetaItem
 * is the main write path: the initialisation methods, SetDefaultValues and CalculateSummaries all
 * build an UpdateMetaItemMessage and pass it through it. GetXml and LoadXml save and restore the
 * values, and Dispose unsubscribes from the feed.
 */
using NLog;
using CALLAREL.EventLoggerRepositories;
using CALLAREL.TemplateManagerModel.ViewModels.Events;
using CALLAREL.EventModel.WCF;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using CALLAREL.EventModel;

namespace CALLAREL.EventLogger.Managers
{
    /// <summary>
    /// _runningEvent, _eventRepository, _eventClientComms and _logger are used here but not
    /// declared in this class, so they come from BaseManager.
    /// </summary>
    public class MetaItemManager : BaseManager
    {
        #region Public Structures

        /// <summary>
        /// Pairs one meta item view model with its latest value and the time that value was set.
        /// </summary>
        public class ActiveMetaItem
        {
            private MetaItemViewModel vmRef;

            /// <summary>
            /// Reads through VmRef, so it needs the view model set by the constructor.
            /// </summary>
            public MetaItemViewModel.MetaItemType TypeOfMI => VmRef.ItemType;
            /// <summary>
            /// Values of every type are held as strings; null means the item has no value yet.
            /// </summary>
            public string CurrentValue { get; internal set; }
            /// <summary>
            /// Stays at DateTime.MinValue until an update or LoadXml sets it.
            /// </summary>
            public DateTime Timestamp { get; set; }
            public MetaItemViewModel VmRef
            {
                get => vmRef;
                private set => vmRef = value;
            }

            /// <summary>
            /// The type checks run in order. Manual int, double and string items start at their
            /// DefaultValue, and int and double defaults are formatted with the current culture.
            /// Global items take the name of the repository's selected value, which is null if
            /// there is no entry or no selection. Every other item type starts as null.
            /// </summary>
            internal ActiveMetaItem(MetaItemViewModel vm, IEventLoggerRepository eventRepo)
            {
                this.VmRef = vm;
                this.Timestamp = DateTime.MinValue;
                if (this.VmRef is ManualMetaItemViewModel<int>)
                    CurrentValue = (VmRef as ManualMetaItemViewModel<int>).DefaultValue.ToString();
                else if (this.VmRef is ManualMetaItemViewModel<double>)
                    CurrentValue = (VmRef as ManualMetaItemViewModel<double>).DefaultValue.ToString();
                else if (this.VmRef is ManualMetaItemViewModel<string>)
                    CurrentValue = (VmRef as ManualMetaItemViewModel<string>).DefaultValue;
                else if (this.VmRef is GlobalMetaItemViewModel)
                    CurrentValue = eventRepo.GetGlobalMetaItem((VmRef as GlobalMetaItemViewModel).Source.ID)?.SelectedValue?.Name;
                else
                    CurrentValue = null;


            }
        }

        #endregion Public Structures

        #region Public Members

        /// <summary>
        /// All meta item view models of the event; isMetaItemSourceNAVSEC searches this list to
        /// resolve a summary's source, so it must be filled before that method runs.
        /// </summary>
        public List<MetaItemViewModel> MetaItemsRef { get; private set; }
        /// <summary>
        /// Read-only view of the IDs of meta items whose underlying sensor the running event
        /// reports as NAVSEC.
        /// </summary>
        public IReadOnlyCollection<Guid> NavsecMetaItems
        {
            get { return _navsecMetaItems; }
        }

        #endregion Public Members

        #region Private Members

        #region Working Variables

        /// <summary>
        /// Filled only in the constructor.
        /// </summary>
        private HashSet<Guid> _navsecMetaItems = new HashSet<Guid>();
        /// <summary>
        /// Keyed by meta item ID; every lookup, update and serialisation in this class goes through
        /// this dictionary.
        /// </summary>
        private ConcurrentDictionary<Guid, ActiveMetaItem> _activeMetaItems;

        #endregion Working Variables

        #endregion Private Members

        #region Public Constructor

        public MetaItemManager(RunningEvent rEvt, IEventLoggerRepository elRepo, IEventClientNotifier eventClientComms)
         : base(rEvt, elRepo, eventClientComms)
        {
            _activeMetaItems = new ConcurrentDictionary<Guid, ActiveMetaItem>();

            // Must be assigned before the loop, because isMetaItemSourceNAVSEC reads MetaItemsRef
            // for each item.
            MetaItemsRef = _runningEvent.getItemsForCategory<MetaItemViewModel>(ElementCategoryViewModel.ElementCategory.MetaItems).ToList();

            List<SourceId> sensorSrcList = new List<SourceId>();
            foreach (MetaItemViewModel curMI in MetaItemsRef)
            {
                // TryAdd ignores a second item with the same ID, so only the first one is tracked.
                _activeMetaItems.TryAdd(curMI.ID, new ActiveMetaItem(curMI, _eventRepository));

                if (curMI.ItemType == MetaItemViewModel.MetaItemType.Sensor)
                    sensorSrcList.Add(SourceIdFactory.Unknown((curMI as SensorMetaItemViewModel).Source.ID, ""));
                else if (curMI.ItemType == MetaItemViewModel.MetaItemType.Summary)
                {
                    SummaryMetaItemViewModel summMI = curMI as SummaryMetaItemViewModel;
                    // Only sensor-sourced summaries add feeds, and all four sources are read, so
                    // Source1 to Source4 must all be set. Output-sourced summaries get their
                    // values later from CalculateSummaries.
                    if ((curMI as SummaryMetaItemViewModel).SourceType == SummaryMetaItemViewModel.SummaryMetaItemSource.Sensor)
                    {
                        sensorSrcList.Add(SourceIdFactory.Unknown(summMI.Source1.ID, ""));
                        sensorSrcList.Add(SourceIdFactory.Unknown(summMI.Source2.ID, ""));
                        sensorSrcList.Add(SourceIdFactory.Unknown(summMI.Source3.ID, ""));
                        sensorSrcList.Add(SourceIdFactory.Unknown(summMI.Source4.ID, ""));
                    }
                }

                // This runs after MetaItemsRef is complete, so a summary can resolve Source1 to
                // any other meta item regardless of list order.
                if (isMetaItemSourceNAVSEC(curMI))
                    _navsecMetaItems.Add(curMI.ID);
            }

            //These calls register this MetaItemManager instance to received sensor feeds so it gets events when new sensor feed data shows up...
            _runningEvent.SensorFeed.RegisterForDataFeeds(sensorSrcList.ToArray());
            // Dispose removes this handler; until then, every observation from the feed reaches
            // onSensorFeed_SensorObservationMade.
            _runningEvent.SensorFeed.SensorObservationMade += onSensorFeed_SensorObservationMade;
        }

        #endregion Public Constructor

        #region Private Methods

        #region Event Handlers

        /// <summary>
        /// Event that is used to listen to incoming sensor observations...this function will go through the list of summary meta items to look for matches in the source IDs...and if it finds any it will
        /// call the UpdateSummaryMetaItemSource method in the local database to put this new value into it's list of cached values.
        /// </summary>
        private void onSensorFeed_SensorObservationMade(object sender, Observation e)
        {
            //Get a list of SummaryMetaItems from the _activeMetaItems list...
            List<ActiveMetaItem> summaryMIList = _activeMetaItems.Values.Where(curActiveMI => (curActiveMI.TypeOfMI == MetaItemViewModel.MetaItemType.Summary && (curActiveMI.VmRef as SummaryMetaItemViewModel).SourceType == SummaryMetaItemViewModel.SummaryMetaItemSource.Sensor)).ToList();
            SummaryMetaItemViewModel curMIVm;

            int idx;
            // One observation can feed several summaries, so each matching summary gets its own
            // repository update.
            foreach (ActiveMetaItem amI in summaryMIList)
            {
                curMIVm = amI.VmRef as SummaryMetaItemViewModel;

                //Find out which (1,2,3 or 4) this matches to...
                idx = -1;
                // The checks are not exclusive, so the last matching slot wins; if both Source2
                // and Source4 carry the observation's ID, idx becomes 4.
                if (curMIVm.Source1.ID == e.Source.Id)
                    idx = 1;
                if (curMIVm.Source2.ID == e.Source.Id)
                    idx = 2;
                if (curMIVm.Source3.ID == e.Source.Id)
                    idx = 3;
                if (curMIVm.Source4.ID == e.Source.Id)
                    idx = 4;

                // idx is 1-based and stays -1 when none of the four slots match, in which case
                // nothing is written.
                if (idx > 0)
                {
                    //Update the database with this new source
                    string strVal = e.AsValueString;
                    // A coordinate observation is stored as an NMEA string when its source ID is
                    // in NavsecMetaItems; every other observation uses AsValueString.
                    if (this.NavsecMetaItems.Contains(e.Source.Id) && e is CoordinateObservation)
                    { strVal = (e as CoordinateObservation).Value.ToNMEAString(); }
                    _eventRepository.UpdateSummaryMetaItemSource(_runningEvent.EventID, curMIVm, e.Timestamp, strVal, e.Source.Id, idx);
                }
            }
        }


        #endregion Event Handlers

        #endregion Private Methods

        #region Public Methods

        /// <summary>
        /// Returns false when the ID is unknown or any step throws, and true otherwise. The final
        /// value is written to CurrentValue, the repository, the trace and diagnostics logs, the
        /// trigger manager and the clients, in that order.
        /// </summary>
        public bool UpdateMetaItem(UpdateMetaItemMessage msg, bool isSummary = false)
        {
            try
            {
                ActiveMetaItem aMI;
                if (!_activeMetaItems.TryGetValue(msg.MetaItemID, out aMI))
                    return false;

                // Kept only so the trace log can show the old value next to the new one.
                string prevValue = aMI.CurrentValue;
                aMI.Timestamp = msg.Timestamp;

                string val = null;
                // Global items ignore the message payload and re-read the selected value from the
                // repository.
                if (aMI.VmRef.ItemType == MetaItemViewModel.MetaItemType.Global)
                {
                    val = _eventRepository.GetGlobalMetaItem((aMI.VmRef as GlobalMetaItemViewModel).Source.ID)?.SelectedValue?.Name;
                }
                else
                {
                    // A numeric payload takes precedence over the string; for example,
                    // UpdatedNumeric 5 with UpdatedString "x" gives "5".
                    val = !msg.UpdatedNumeric.HasValue ? msg.UpdatedString : msg.UpdatedNumeric.Value.ToString();
                }
                //Check if value is manual meta item and if so, apply min/max restrictions
                double val_num;
                // Clamping applies only to manual items whose value parses as a double; text that
                // does not parse passes through unchanged.
                if (aMI.VmRef.ItemType == MetaItemViewModel.MetaItemType.Manual)
                {
                    if (double.TryParse(val, out val_num))
                    {
                        double max = double.MinValue;
                        double min = double.MinValue;
                        // For example, an int item with MinValue 0 and MaxValue 10 turns "12" into
                        // "10" and "-3" into "0"; a value between the limits keeps its original
                        // text.
                        if (aMI.VmRef is ManualMetaItemViewModel<int>)
                        {
                            min = (aMI.VmRef as ManualMetaItemViewModel<int>).MinValue;
                            max = (aMI.VmRef as ManualMetaItemViewModel<int>).MaxValue;

                            if (val_num < min)
                            {
                                val = min.ToString();
                            }
                            if (val_num > max)
                            {
                                val = max.ToString();
                            }
                        }
                        else if (aMI.VmRef is ManualMetaItemViewModel<double>)
                        {
                            min = (aMI.VmRef as ManualMetaItemViewModel<double>).MinValue;
                            max = (aMI.VmRef as ManualMetaItemViewModel<double>).MaxValue;

                            if (val_num < min)
                            {
                                val = min.ToString();
                            }
                            if (val_num > max)
                            {
                                val = max.ToString();
                            }
                        }
                    }
                }
                // NMEA conversion happens after clamping, so the stored, logged and broadcast
                // value is the converted one.
                aMI.CurrentValue = NavsecMetaItems.Contains(msg.MetaItemID) ? CoordinateHelper.ConvertDataHubToNMEAFormat(val) : val;
                // Summary items go to the summary store with the flag false;
                // InitializeSummaryMetaItemValues uses the same call with true.
                if (aMI.VmRef.ItemType == MetaItemViewModel.MetaItemType.Summary)
                    _eventRepository.UpdateSummaryMetaItem(msg.EventID, msg.MetaItemID, msg.Timestamp, aMI.CurrentValue, false);
                else
                    _eventRepository.UpdateMetaItem(msg.EventID, msg.MetaItemID, msg.Timestamp, aMI.CurrentValue);

                _logger.Trace("Event: {0} - Meta Item ({1}) updated.  IS: {2}   WAS: {3}", _runningEvent.EventRef.EventID, aMI.VmRef.Name, aMI.CurrentValue, prevValue);
                _runningEvent.AddToDiagnosticsLog(new DiagnosticsLogEntry(msg, $"Meta Item ({aMI.VmRef.Name}) updated to: {aMI.CurrentValue}", EventModel.EventCommon.EventNotificationLevel.Informative.ToString(), Participant.EventPriviledgeLevel.PersonnelApprover));

                //Need to add this data to the triggers initial state if the meta item was updated with this confirmation...
                Observation metaItemObservation = ObservationFactory.Create(SourceIdFactory.Create(SourceType.Unknown, msg.MetaItemID, aMI.VmRef.Name), msg.Timestamp, aMI.CurrentValue);
                // The trigger manager receives the final value as an observation whose source ID
                // is the meta item ID, timestamped with the message time.
                _runningEvent.TriggerManagement.OnIncomingMetaItemData(metaItemObservation);


                // Clients are notified last, only after persistence, logging and trigger handling
                // have all succeeded.
                _eventClientComms.SendMetaItemUpdated(msg.EventID, msg.ComputerName, msg.UserID, msg.UserName, msg.MetaItemID, aMI.CurrentValue, msg.Timestamp);
            }
            catch (Exception ex)
            {
                // Failures are logged critically and reported to callers only through the false
                // return value.
                string errMsg = $"Error updating meta item value!";
                _logger.Error(ex, errMsg);
                _runningEvent.AddToDiagnosticsLog(new DiagnosticsLogEntry(msg, errMsg, EventModel.EventCommon.EventNotificationLevel.Critical.ToString(), Participant.EventPriviledgeLevel.Viewer));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Computes each summary in the repository and stores the result through UpdateMetaItem,
        /// timestamped with endTime. Each summary is added to the returned list before its
        /// calculation, so the list includes summaries whose calculation failed.
        /// </summary>
        public List<ActiveMetaItem> CalculateSummaries(DateTime endTime)
        {
            _logger.Trace("Event ID: {0} - {1}", _runningEvent.EventID, "Calculating Summary MetaItem values");
            List<ActiveMetaItem> summaryMIList = new List<ActiveMetaItem>();
            foreach (ActiveMetaItem summMI in _activeMetaItems.Values.Where(ami => ami.TypeOfMI == MetaItemViewModel.MetaItemType.Summary).ToList())
            {
                try
                {
                    summaryMIList.Add(summMI);
                    SummaryMetaItemViewModel summVM = summMI.VmRef as SummaryMetaItemViewModel;
                    string summMIValue = "";
                    // Reads the NAVSEC set through the running event's MetaItemManagement property
                    // rather than this instance's field.
                    bool isNavSecMI = _runningEvent.MetaItemManagement.NavsecMetaItems.Contains(summVM.ID);
                    // Output-sourced summaries pass the positions of Source1 and Source2 within
                    // their output. Sensor-sourced ones pass int.MinValue for both, since their
                    // values come from the cached source readings.
                    if (summVM.SourceType == SummaryMetaItemViewModel.SummaryMetaItemSource.Output)
                    {
                        //Pass the index of the elements instead of their ID...
                        summMIValue = _eventRepository.CalculateSummaryMI(_runningEvent.EventID, summVM, isNavSecMI,
                            _runningEvent.OutputManagement.GetIndexOfElement(summVM.OutputID, summVM.Source1.ID),
                            _runningEvent.OutputManagement.GetIndexOfElement(summVM.OutputID, summVM.Source2.ID));
                    }
                    else
                    {
                        summMIValue = _eventRepository.CalculateSummaryMI(_runningEvent.EventID, summVM, isNavSecMI, int.MinValue, int.MinValue);
                    }
                    UpdateMetaItemMessage returnMsg = new UpdateMetaItemMessage(_runningEvent.EventID, EventLogger.Computer, EventLogger.UserID, EventLogger.UserName);
                    returnMsg.MetaItemID = summVM.ID;
                    returnMsg.Timestamp = endTime;
                    returnMsg.UpdatedString = summMIValue;
                    // The return value is ignored, because UpdateMetaItem already logs its own
                    // failures.
                    UpdateMetaItem(returnMsg, true);

                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error calculating summary meta item {0} for event ID {1}!", summMI.VmRef.Name, _runningEvent.EventID);
                }
            }

            _logger.Trace("Event ID: {0} - {1}", _runningEvent.EventID, "Summary MetaItem values calculated");
            return summaryMIList;
        }

        /// <summary>
        /// Returns a snapshot list, so later updates do not change a list that has already been
        /// returned.
        /// </summary>
        public List<KeyValuePair<Guid, string>> GetCurrentValues()
        {
            List<KeyValuePair<Guid, string>> retList = new List<KeyValuePair<Guid, string>>();
            foreach (KeyValuePair<Guid, ActiveMetaItem> kvp in _activeMetaItems)
            {
                retList.Add(new KeyValuePair<Guid, string>(kvp.Key, kvp.Value.CurrentValue));
            }
            return retList;
        }

        /// <summary>
        /// Returns default(T) for an unknown ID. Conversion uses Convert.ChangeType with the
        /// current culture, so text that does not parse throws, and so does a null value when T is
        /// a value type.
        /// </summary>
        public T GetCurrentValue<T>(Guid id)
        {
            ActiveMetaItem curAMI;
            if (_activeMetaItems.TryGetValue(id, out curAMI))
                return (T)Convert.ChangeType(curAMI.CurrentValue, typeof(T));
            return default(T);
        }

        #region Private Methods

        /// <summary>
        /// For a summary, only Source1 decides the result. If Source1 is not a key in the device
        /// configuration, it is treated as another meta item's ID, which must be a sensor item;
        /// that item's sensor source is then checked instead. All other item types return false.
        /// </summary>
        private bool isMetaItemSourceNAVSEC(MetaItemViewModel vm)
        {
            // This call is outside the try, so an error here reaches the constructor instead of
            // returning false.
            var currentConfig = _eventRepository.GetCurrentDeviceConfiguration();
            try
            {
                Guid srcID = Guid.Empty;
                if (vm is SummaryMetaItemViewModel)
                {
                    srcID = (vm as SummaryMetaItemViewModel).Source1.ID;
                    if (!currentConfig.ConfigModels.ContainsKey(srcID))
                    {
                        // First throws when no meta item has that ID; the catch below logs it and
                        // the method returns false.
                        MetaItemViewModel tmpSrc = MetaItemsRef.First(curMI => curMI.ID == srcID);
                        if (tmpSrc.ItemType != MetaItemViewModel.MetaItemType.Sensor)
                            return false;
                        srcID = (tmpSrc as SensorMetaItemViewModel).Source.ID;
                    }
                }
                else if (vm is SensorMetaItemViewModel)
                    srcID = (vm as SensorMetaItemViewModel).Source.ID;
                else
                    return false;

                return _runningEvent.isSensorNavSec(srcID);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error determining if source of an event element is a latitude or longitude");
            }
            return false;
        }
        #endregion Private Methods

        #region Xml Serialization

        /// <summary>
        /// Writes one MetaItem element per tracked item. A null value is written as an empty
        /// string, and the timestamp is converted to UTC in the sortable "u" format that LoadXml
        /// parses.
        /// </summary>
        public override XElement GetXml()
        {
            return new XElement("MetaItems",
                _activeMetaItems.Select(curMI => new XElement("MetaItem",
                    new XAttribute("id", curMI.Key.ToString()),
                    new XAttribute("value", curMI.Value.CurrentValue ?? ""),
                    new XAttribute("timestamp", curMI.Value.Timestamp.ToUniversalTime().ToString("u"))
                    )).ToList()
                );
        }

        /// <summary>
        /// Sends each item that already has a value through UpdateMetaItem, so values set by the
        /// constructor get persisted and broadcast. These messages leave Timestamp unset.
        /// </summary>
        internal void SetDefaultValues()
        {
            foreach (ActiveMetaItem curAMI in _activeMetaItems.Values.Where(ami => ami.CurrentValue != null))
            {
                UpdateMetaItemMessage msg = new UpdateMetaItemMessage(_runningEvent.EventID, EventLogger.Computer, EventLogger.UserID, EventLogger.UserName);
                msg.MetaItemID = curAMI.VmRef.ID;
                msg.UpdatedString = curAMI.CurrentValue;
                UpdateMetaItem(msg);
            }
        }

        /// <summary>
        /// Sets each auto-increment manual item to the repository's last value plus one, capped at
        /// MaxValue: a last value of 7 with MaxValue 10 gives "8", and a last value of 10 stays
        /// "10". Each result then goes through UpdateMetaItem, which also applies the MinValue
        /// clamp.
        /// </summary>
        internal void InitializeAutoIncrementValues()
        {
            List<ActiveMetaItem> autoIncrementManuals1 = _activeMetaItems.Values.Where(curMI => (curMI.VmRef is ManualMetaItemViewModel<int>) && (curMI.VmRef as ManualMetaItemViewModel<int>).IsAutoIncrement).ToList();
            List<ActiveMetaItem> autoIncrementManuals2 = _activeMetaItems.Values.Where(curMI => (curMI.VmRef is ManualMetaItemViewModel<double>) && (curMI.VmRef as ManualMetaItemViewModel<double>).IsAutoIncrement).ToList();
            foreach (ActiveMetaItem curAMI in autoIncrementManuals1)
            {
                int lastValue = _eventRepository.GetLastValueOfMetaItem<int>(_runningEvent.EventRef.TemplateID, curAMI.VmRef.ID, curAMI.CurrentValue);
                if (lastValue < (curAMI.VmRef as ManualMetaItemViewModel<int>).MaxValue)
                    curAMI.CurrentValue = (lastValue + 1).ToString();
                else
                    curAMI.CurrentValue = (curAMI.VmRef as ManualMetaItemViewModel<int>).MaxValue.ToString();

                UpdateMetaItemMessage msg = new UpdateMetaItemMessage(_runningEvent.EventID, EventLogger.Computer, EventLogger.UserID, EventLogger.UserName);
                msg.MetaItemID = curAMI.VmRef.ID;
                msg.UpdatedString = curAMI.CurrentValue;
                UpdateMetaItem(msg);
            }
            foreach (ActiveMetaItem curAMI in autoIncrementManuals2)
            {
                double lastValue = _eventRepository.GetLastValueOfMetaItem<double>(_runningEvent.EventRef.TemplateID, curAMI.VmRef.ID, curAMI.CurrentValue);
                if (lastValue < (curAMI.VmRef as ManualMetaItemViewModel<double>).MaxValue)
                    curAMI.CurrentValue = (lastValue + 1).ToString();
                else
                    curAMI.CurrentValue = (curAMI.VmRef as ManualMetaItemViewModel<double>).MaxValue.ToString();

                UpdateMetaItemMessage msg = new UpdateMetaItemMessage(_runningEvent.EventID, EventLogger.Computer, EventLogger.UserID, EventLogger.UserName);
                msg.MetaItemID = curAMI.VmRef.ID;
                msg.UpdatedString = curAMI.CurrentValue;
                UpdateMetaItem(msg);
            }
        }

        /// <summary>
        /// Auto-increment items are excluded here so that InitializeAutoIncrementValues alone sets
        /// their value.
        /// </summary>
        internal void InitializeRestorePreviousValues()
        {
            List<ActiveMetaItem> restorePreviousManuals = _activeMetaItems.Values.Where(curMI => (
                        (curMI.VmRef is ManualMetaItemViewModel<int> && (curMI.VmRef as ManualMetaItemViewModel<int>).IsRestorePrevious && !(curMI.VmRef as ManualMetaItemViewModel<int>).IsAutoIncrement)
                        || (curMI.VmRef is ManualMetaItemViewModel<double> && (curMI.VmRef as ManualMetaItemViewModel<double>).IsRestorePrevious && !(curMI.VmRef as ManualMetaItemViewModel<double>).IsAutoIncrement)
                        || (curMI.VmRef is ManualMetaItemViewModel<string> && (curMI.VmRef as ManualMetaItemViewModel<string>).IsRestorePrevious && !(curMI.VmRef as ManualMetaItemViewModel<string>).IsAutoIncrement)
                    )).ToList();
            foreach (ActiveMetaItem curAMI in restorePreviousManuals)
            {
                // The previous value is read as a string whatever the item's type, and the current
                // value is passed along with the request.
                curAMI.CurrentValue = _eventRepository.GetLastValueOfMetaItem<string>(_runningEvent.EventRef.TemplateID, curAMI.VmRef.ID, curAMI.CurrentValue);

                UpdateMetaItemMessage msg = new UpdateMetaItemMessage(_runningEvent.EventID, EventLogger.Computer, EventLogger.UserID, EventLogger.UserName);
                msg.MetaItemID = curAMI.VmRef.ID;
                msg.UpdatedString = curAMI.CurrentValue;
                UpdateMetaItem(msg);
            }
        }

        /// <summary>
        /// Each summary gets a placeholder text, stamped with the current UTC time and the flag
        /// true, until CalculateSummaries stores a real value.
        /// </summary>
        internal void InitializeSummaryMetaItemValues()
        {
            foreach (ActiveMetaItem curAMI in _activeMetaItems.Values.Where(curAMI => curAMI.TypeOfMI == MetaItemViewModel.MetaItemType.Summary))
            {
                _eventRepository.UpdateSummaryMetaItem(_runningEvent.EventID, curAMI.VmRef.ID, DateTime.UtcNow, "-NOT YET CALCULATED-", true);
            }
        }

        /// <summary>
        /// Expects the layout that GetXml writes. A missing MetaItems element makes First throw,
        /// and an ID not tracked here makes the dictionary indexer throw.
        /// </summary>
        public override void LoadXml(XElement xml)
        {
            xml = xml.Descendants("MetaItems").First();
            foreach (XElement curMI in xml.Descendants("MetaItem"))
            {
                ActiveMetaItem aMI = _activeMetaItems[Guid.Parse(curMI.Attribute("id").Value)];
                aMI.CurrentValue = curMI.Attribute("value").Value;
                // Turns the empty string that GetXml writes for null back into null, so a save and
                // reload keeps "no value" as null.
                if (string.IsNullOrWhiteSpace(aMI.CurrentValue))
                    aMI.CurrentValue = null;
                // Parses the timestamp with the same "u" format GetXml uses, using the invariant
                // culture and treating it as UTC.
                aMI.Timestamp = DateTime.ParseExact(curMI.Attribute("timestamp").Value, "u", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            }
        }

        /// <summary>
        /// Unsubscribes from the sensor feed before the base class disposes its own resources.
        /// </summary>
        public override void Dispose()
        {
            _runningEvent.SensorFeed.SensorObservationMade -= this.onSensorFeed_SensorObservationMade;

            base.Dispose();
        }

        #endregion Xml Serialization

        #endregion Public Methods
    }
}
