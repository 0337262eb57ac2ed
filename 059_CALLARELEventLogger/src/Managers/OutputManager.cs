using NLog;
using CALLAREL.EventModel;
using static CALLAREL.EventModel.EventCommon;
using CALLAREL.EventModel.WCF;
using CALLAREL.EventLoggerRepositories;
using System;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using CALLAREL.TemplateManagerModel.ViewModels.Events;
using CALLAREL.Parsing.Observations;
using System.Timers;
using CALLAREL.Parsing;

namespace CALLAREL.EventLogger.Managers
{
    /// <summary>
    /// Controls all the outputs allowed in the event
    /// </summary>
    public class OutputManager : BaseManager
    {
        /// <summary>
        /// Keyed by output ID. There is one EventOutput per OutputsRef entry, built in the
        /// constructor.
        /// </summary>
        private ConcurrentDictionary<Guid, EventOutput> _eventOutputs = new ConcurrentDictionary<Guid, EventOutput>();       // The dictionary of outputs available for this event
        private EventHandler<Observation> _onIncomingSensorData;        // Handler for incoming sensor observations, cleared on dispose

        /// <summary>
        /// The list of outputs available to this event type
        /// </summary>
        public List<OutputItemViewModel> OutputsRef { get; private set; }        

        /// <summary>
        /// OutputManager constructor
        /// </summary>
        /// <param name="rEvt"></param>
        /// <param name="elRepo"></param>
        /// <param name="eventClientComms"></param>
        public OutputManager(RunningEvent rEvt, IEventLoggerRepository elRepo, IEventClientNotifier eventClientComms) : base(rEvt, elRepo, eventClientComms)     
        {
            // The outputs are fixed at construction. LoadXml expects every saved ID to exist here.
            OutputsRef = _runningEvent.getItemsForCategory<OutputItemViewModel>(ElementCategoryViewModel.ElementCategory.Outputs).ToList();
            foreach (var curOutput in OutputsRef)
            {
                // The EventOutput reads its saved row count from the repository, so the counting
                // carries on from rows already written for this event.
                var newEventOutput = new EventOutput(curOutput, _eventClientComms, elRepo, rEvt);
                _eventOutputs.TryAdd(curOutput.ID, newEventOutput);

                // Add subscriptions to the sensorID's that this output is interested in
                _runningEvent.SensorFeed.RegisterForDataFeeds(newEventOutput.SensorIDsForThisOutput.Select((curSensorID) => SourceIdFactory.Unknown(curSensorID, "")).ToArray());
            }
            // Attach to the sensor feed's observation event
            _onIncomingSensorData = OnIncomingSensorData;
            _runningEvent.SensorFeed.SensorObservationMade += _onIncomingSensorData;
        }

        /// <summary>
        /// Gets list of values (ie. what's being written to the output table) right now
        /// </summary>
        /// <returns></returns>
        public List<EventOutput> GetCurrentValues()
        {
            return _eventOutputs.Values.ToList();
        }

        /// <summary>
        /// Enables the event output
        /// </summary>
        /// <param name="outputID"></param>
        /// <param name="triggerID"></param>
        /// <returns></returns>
        public bool EnableOutput(Guid outputID, Guid? triggerID)
        {
            return setEnableOutput(outputID, triggerID, true);
        }

        /// <summary>
        /// Disables the event output
        /// </summary>
        /// <param name="outputID"></param>
        /// <returns></returns>
        public bool DisableOutput(Guid outputID)
        {
            return setEnableOutput(outputID, null, false);
        }


        /// <summary>
        /// Incriments the row count for the specified output
        /// </summary>
        /// <param name="outputID">ID of the output to increment</param>
        /// <param name="amountToIncreaseBy">Defaults to 1</param>
        /// <returns>New Row Count</returns>
        public int IncrementRowCount(Guid outputID, int amountToIncreaseBy = 1)
        {
            // An unknown ID returns -1 rather than throwing. Callers must treat -1 as a failure,
            // not as a row count.
            if (_eventOutputs.TryGetValue(outputID, out EventOutput o))
            {
                // This goes through the RowCount override, so every increment also pushes an
                // update to clients.
                o.RowCount += amountToIncreaseBy;
                return o.RowCount;
            }
            
            var logMsg = string.Format("Unable to increment row count for output with ID: {0}", outputID);
            _logger.Warn(logMsg);
            _runningEvent.AddToDiagnosticsLog(EventNotificationLevel.Critical, logMsg);
            return -1;
        }

        /// <summary>
        /// Returns the index of the element with the specific srcID.  So if trying to do a TTS announcement upon an observation being made by
        /// that sensor, we'll know the index of the actual text in the db record, if/when we decide to access it.
        /// </summary>
        /// <param name="outputID">ID of the output that contains the element</param>
        /// <param name="srcID">The MetaItem or Sensor ID to get the index for</param>
        /// <returns></returns>
        public int GetIndexOfElement(Guid outputID, Guid srcID)
        {
            // int.MinValue is returned for an empty srcID and marks "no element". This is checked
            // before OutputsRef is searched.
            int idx = int.MinValue;
            if (srcID != Guid.Empty)
            {
                // First() throws if outputID is not one of this event's outputs.
                var targOutput = OutputsRef.First((curOutRef) => curOutRef.ID == outputID);
                // Get index of metaitem (if srcID is metaitem)
                idx = targOutput.MetaItemsToLog.OrderBy((curMI) => curMI.DisplayOrder).ToList().FindIndex((curMI) => curMI.Item == srcID);
                // Columns are ordered as meta items first and then sensors, each sorted by
                // DisplayOrder. This matches writeCurrentOutputStateToDB. For example, with 3 meta
                // items, a sensor at sorted position 1 gets index 3 + 1 = 4.
                if (idx == -1)
                {
                    int sensorIdx = targOutput.SensorsToLog.OrderBy((curSTL) => curSTL.DisplayOrder).ToList().FindIndex((curSTL) => curSTL.Item == srcID);
                    if (sensorIdx == -1)
                        return int.MinValue;
                    idx = targOutput.MetaItemsToLog.Count() + sensorIdx;
                }
            
                // if targOutput.IsSnapshot then add "DATETIME" to this index
                if (targOutput.IsSnapshot)
                {
                    // A snapshot row starts with one extra leading column, so every index moves by
                    // one. The example above gives 5.
                    idx++;
                }
            }
            return idx;
        }

        /// <summary>
        /// Helper to actually set the enabled/disabled state of the event output
        /// </summary>
        /// <param name="outputID"></param>
        /// <param name="triggerID"></param>
        /// <param name="enabled"></param>
        /// <returns></returns>
        private bool setEnableOutput(Guid outputID, Guid? triggerID, bool enabled = true)
        {
            if (_eventOutputs.TryGetValue(outputID, out EventOutput o))
            {
                _logger.Info("{0} output {1} ({2})", enabled ? "Enabling" : "Disabling", o.Name, o.VmRef.ID);
                // The trigger is set before IsEnabled, because enabling a snapshot writes its row
                // immediately and that row uses TriggeredBy.
                o.TriggeredBy = triggerID;
                o.IsEnabled = enabled;

                // A snapshot disables itself right after its single write, so only the triggering
                // is worth logging for it.
                if (o.VmRef.IsSnapshot)
                {
                    if (enabled)
                        _runningEvent.AddToDiagnosticsLog(EventNotificationLevel.Informative, "Output '{0}' has been triggered", o.Name);
                }
                else
                {
                    _runningEvent.AddToDiagnosticsLog(EventNotificationLevel.Informative, "Output '{0}' has been {1}", o.Name, enabled ? "enabled" : "disabled");
                }
                return true;
            }
            var logMsg = string.Format("Unable to set enabled/disabled state for output with ID: {0}", outputID);
            _logger.Warn(logMsg);
            _runningEvent.AddToDiagnosticsLog(EventNotificationLevel.Critical, logMsg);
            return false;
        }

        /// <summary>
        /// Event handler for incoming observations from the sensor feed.  Passes the new reading to the outputs
        /// that log the observation's sensor.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="obs"></param>
        private void OnIncomingSensorData(object sender, Observation obs)
        {
            // The matching outputs are copied with ToList before the loop, so outputs are not
            // enumerated lazily while handlers run.
            var outsToAlert = _eventOutputs.Where((curEventOut) => curEventOut.Value.SensorIDsForThisOutput.Contains(obs.Source.Id)).Select((curEventOut) => curEventOut.Value);
            foreach(var curOut in outsToAlert.ToList())
            {
                curOut.HandleNewSensorData(obs);
            }
        }

        #region "Save and Restore functionaliy"

        /// <summary>
        /// Exports current state of outputs to the xml
        /// </summary>
        /// <returns></returns>
        public override XElement GetXml()
        {
            // Only the row count and enabled state are saved. Trigger IDs and cached sensor values
            // are not part of the saved state.
            return new XElement("Outputs",
                            _eventOutputs.Select((curOutput) => new XElement("Output",
                                            new XAttribute("id", curOutput.Key.ToString()), 
                                            new XAttribute("row-count", curOutput.Value.RowCount), 
                                            new XAttribute("is-enabled", curOutput.Value.IsEnabled.ToString())
                                            )
                                        ).ToList()
                            );
        }

        /// <summary>
        /// Restore state using the xml from before
        /// </summary>
        /// <param name="xml"></param>
        public override void LoadXml(XElement xml)
        {
            // First() throws if the Outputs element is missing. The indexer below throws
            // KeyNotFoundException for an ID that is not among the current outputs.
            xml = xml.Descendants("Outputs").First();
            foreach (var curOutput in xml.Descendants("Output"))
            {
                var toRestore = _eventOutputs[Guid.Parse(curOutput.Attribute("id").Value)];
                // The setters run their normal logic. Each one notifies clients, and restoring
                // is-enabled as true starts the timer or writes a row just as a live enable would.
                toRestore.RowCount = Convert.ToInt32(curOutput.Attribute("row-count").Value);
                toRestore.IsEnabled = Convert.ToBoolean(curOutput.Attribute("is-enabled").Value);
            }
        }

        #endregion

        #region "IDisposable support"
        /// <summary>
        /// Clean up timers, subscriptions
        /// </summary>
        public override void Dispose()
        {
            // Disposing each output disables it first, which stops its timer and sends a final
            // update to clients.
            foreach(var curOutput in _eventOutputs.Values)
            {
                curOutput.Dispose();
            }
            if (_onIncomingSensorData != null)
                _runningEvent.SensorFeed.SensorObservationMade -= _onIncomingSensorData;
            _onIncomingSensorData = null;

            // Base cleanup runs last, after every output has stopped writing.
            base.Dispose();
        }
        #endregion

        /// <summary>
        /// Keeps track of the output itself (ie. rows saved, enabled/disabled state),
        /// and does all the logic necessary (ie. writing to the '...Output' table) for
        /// the actual output.
        /// </summary>
        public class EventOutput : OutputLogEntry, IDisposable
        {
            private IEventClientNotifier _eventClientComms;
            private IEventLoggerRepository _eventRepository;
            private RunningEvent _runningEvent;
            private Logger _logger = LogManager.GetCurrentClassLogger();

            /// <summary>
            ///  The reference for the ViewModel that represents this output
            /// </summary>
            public OutputItemViewModel VmRef { get; private set; }

            /// <summary>
            /// The sensors relevant to this output
            /// </summary>
            public HashSet<Guid> SensorIDsForThisOutput { get; private set; }

            /// <summary>
            /// Indicates the id of the trigger that enabled an actionable event (ie. not continous logging).
            /// </summary>
            public Guid? TriggeredBy { get; set; }

            /// <summary>
            /// This default timer has no Elapsed handler. A handler is attached only when the
            /// output is continuous with a positive interval.
            /// </summary>
            private Timer _pollingTimer = new Timer();      // Timer that polls the sensors associated with this event, if IsEnabled, IsContinuous, and Interval is set
            private Dictionary<Guid, string> _currentSensorValues = new Dictionary<Guid, string>();     // "Current Values" of all sensors when this event was created.  Provides initial state, while waiting for actual sensor data to come in.
            /// <summary>
            /// Holds the last value per sensor as text. A sensor with no observation yet produces
            /// an empty field in the written row.
            /// </summary>
            private ConcurrentDictionary<Guid, string> _sensorObservations = new ConcurrentDictionary<Guid, string>();    // Keep track of last observation per sensor.  Cache, but latest sensor obs is special b/c it determines record to write, if sensor observation --> output write

            /// <summary>
            /// Constructor.  Initializes a new output LOG
            /// </summary>
            /// <param name="vm">The outputs corresponding viewmodel object</param>
            internal EventOutput(OutputItemViewModel vm, IEventClientNotifier eventClientComms, IEventLoggerRepository elRepo, RunningEvent rEvt)
            {
                VmRef = vm;

                _eventClientComms = eventClientComms;
                _eventRepository = elRepo;
                _runningEvent = rEvt;

                // The base property is set directly so the override's lock, timer logic and client
                // notification do not run during construction.
                base.IsEnabled = false;
                Name = vm.Name;
                // Starting from the stored count keeps RowCount consistent with rows already in
                // the table.
                base.RowCount = _eventRepository.GetRowCountForOutput(_runningEvent.EventID, VmRef.ID);

                // Get IDs of all the sensors involved in this output
                SensorIDsForThisOutput = new HashSet<Guid>();
                foreach (var curSrc in VmRef.SensorsToLog)
                {
                    // Add throws if the same sensor appears twice in SensorsToLog.
                    _currentSensorValues.Add(curSrc.Item, "");
                    SensorIDsForThisOutput.Add(curSrc.Item);
                }

                // The Interval check uses TotalSeconds > 0, so a zero or negative interval never
                // creates a polling timer.
                if (VmRef.IsContinuous && VmRef.Interval.TotalSeconds > 0)
                {
                    _pollingTimer = new Timer(VmRef.Interval.TotalMilliseconds);
                    _pollingTimer.Elapsed += _pollingTimer_Elapsed;
                }
            }

            /// <summary>
            /// Stores the latest value of the observation's sensor (coordinates in NMEA format), and writes the
            /// current output state to db if this output logs continuously without an interval
            /// </summary>
            /// <param name="ob"></param>
            public void HandleNewSensorData(Observation ob)
            {
                if (ob is CoordinateObservation coordinateObservation)
                    _sensorObservations.AddOrUpdate(ob.Source.Id, coordinateObservation.Value.ToNMEAString(), (key, oldValue) => coordinateObservation.Value.ToNMEAString());
                else
                    _sensorObservations.AddOrUpdate(ob.Source.Id, ob.AsValueString, (key, oldValue) => ob.AsValueString);

                // If this output logs continuously with no interval, write the current output state to db on every observation
                if (VmRef.IsContinuous && VmRef.Interval == TimeSpan.FromSeconds(0))
                    writeCurrentOutputStateToDB();
            }

            /// <summary>
            /// Saves the current state of the values this output is configured to keep track of.  Should write a new line
            /// to the '<Event-Type>Output' table.
            /// </summary>
            private void writeCurrentOutputStateToDB()
            {
                try
                {
                    // Timer ticks and observations may arrive after disabling. This check stops
                    // them from adding rows.
                    if (!IsEnabled)
                        return;
                    DateTime curTime = DateTime.UtcNow;

                    string toWrite = "";
                    // For a snapshot, the trigger's name becomes the leading column. The in-state
                    // triggers are searched first, then the sensor triggers.
                    if (VmRef.IsSnapshot && TriggeredBy != null && TriggeredBy.HasValue)
                    {
                        var inStateRef = _runningEvent.getItemFromCategory<TriggerItemBaseViewModel>(ElementCategoryViewModel.ElementCategory.ManualTriggers, TriggeredBy.Value);
                        if (inStateRef == null)
                            inStateRef = _runningEvent.getItemFromCategory<TriggerItemBaseViewModel>(ElementCategoryViewModel.ElementCategory.AutoTriggers, TriggeredBy.Value);
                        // This throws if the trigger is in neither category. The catch below turns
                        // that into a logged error with no row written.
                        toWrite += inStateRef.Name + ",";
                    }

                    // The column order must match GetIndexOfElement: meta items by DisplayOrder,
                    // then sensors by DisplayOrder.
                    foreach (var curMetaItemID in VmRef.MetaItemsToLog.OrderBy((mi) => mi.DisplayOrder).Select((mi) => mi.Item))
                    {
                        var curMetaItemVal = _runningEvent.MetaItemManagement.GetCurrentValue<string>(curMetaItemID);

                        // If this is a navsec meta item, convert to the NMEA format we store them in the log
                        if (_runningEvent.MetaItemManagement.NavsecMetaItems.Contains(curMetaItemID))
                            curMetaItemVal = CoordinateHelper.ConvertDataHubToNMEAFormat(curMetaItemVal);
                        toWrite += curMetaItemVal + ",";
                    }

                    foreach (var curSensorID in VmRef.SensorsToLog.OrderBy((stl) => stl.DisplayOrder).Select((stl) => stl.Item))
                    {
                        // This method is called before we start recording observations, so "CritStop" type sensors for example will have a record for
                        // a sensor that isn't there.
                        _sensorObservations.TryGetValue(curSensorID, out string curSensorObs);
                        if (curSensorObs != null && _runningEvent.isSensorNavSec(curSensorID))
                            curSensorObs = CoordinateHelper.ConvertDataHubToNMEAFormat(curSensorObs);
                        // Each field is followed by a comma. For example, a trigger "T", meta item
                        // "A" and sensor "5" give "T,A,5," before the trim.
                        toWrite += curSensorObs + ",";
                    }
                    // Only the last comma is removed, so trailing empty fields keep their columns.
                    if (!string.IsNullOrWhiteSpace(toWrite))
                        toWrite = toWrite.Remove(toWrite.Length - 1);

                    // RowCount only grows when the repository reports success. Growing it goes
                    // through the base property, so no client update is sent from here.
                    if (_eventRepository.AddOutputRecord(_runningEvent.EventID, VmRef.ID, curTime, toWrite))
                        base.RowCount++;
                    else
                    {
                        _runningEvent.AddToDiagnosticsLog(EventNotificationLevel.Critical, "Error writting to output {0} (ID: {1})!", VmRef.Name, VmRef.ID);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error writting to output named: " + Name);
                    _runningEvent.AddToDiagnosticsLog(EventNotificationLevel.Critical, "Error writting to output {0} (ID: {1})!", VmRef.Name, VmRef.ID);
                }
            }

            /// <summary>
            /// _pollingTimer Elapsed event handler.  Writes new output entry (row) to the database.
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private void _pollingTimer_Elapsed(object sender, ElapsedEventArgs e)
            {
                writeCurrentOutputStateToDB();
            }

            #region "OutputLogEntry overrides"
            /// <summary>
            /// When set, should start or stop polling the configured sensors at the specified interval.  
            /// </summary>
            public override bool IsEnabled 
            { 
                get => base.IsEnabled;
                set
                {
                    // This serializes enable and disable calls for this output. The monitor is
                    // re-entrant, so the nested IsEnabled = false below does not deadlock.
                    lock(_eventClientComms)
                    { 
                        // Setting the same value again is a no-op. This prevents duplicate
                        // snapshot rows and duplicate notifications.
                        if (base.IsEnabled == value)
                            return;

                        // This must be set before the write, because writeCurrentOutputStateToDB
                        // returns early unless IsEnabled is true.
                        base.IsEnabled = value;
                        if (base.IsEnabled)
                        {
                            // If this is a trigger AS NEEDED, write to db, and set as NOT enabled (ie. limited to single entry)
                            if (VmRef.IsSnapshot)
                            {
                                writeCurrentOutputStateToDB();
                                // The nested set runs the disable path and sends its own update.
                                // The outer call then sends a second update, also showing
                                // disabled.
                                IsEnabled = false;      // Limited to single write
                            }
                            // Otherwise, if this writes continously, it should also have an interval.  If so, fire up the timer, and it will take care of adding the necessary rows.
                            else if (VmRef.Interval != TimeSpan.FromSeconds(0))
                            {
                                // A continuous output with a zero interval does not start the
                                // timer. It writes on each observation in HandleNewSensorData
                                // instead.
                                _pollingTimer.Enabled = true;
                                writeCurrentOutputStateToDB();      // First entry (or signal) should occur on enabled, rather than waiting for first interval
                            }
                        }
                        else if (_pollingTimer.Enabled)
                        {
                            _pollingTimer.Enabled = false;
                        }

                        // Clients always receive the final state, including a one-shot snapshot's
                        // return to disabled.
                        _eventClientComms.SendOutputUpdated(_runningEvent.EventID, VmRef.ID, base.IsEnabled, base.RowCount);
                    }
                }
            }

            /// <summary>
            /// Total rows outputted so far
            /// </summary>
            public override int RowCount
            {
                get => base.RowCount;
                set
                {
                    base.RowCount = value;
                    // Every assignment notifies clients, including the one from LoadXml and the
                    // one from IncrementRowCount.
                    _eventClientComms.SendOutputUpdated(_runningEvent.EventID, VmRef.ID, base.IsEnabled, base.RowCount);
                }
            }
            #endregion "OutputLogEntry overrides"

            #region "IDisposable Support"
            /// <summary>
            /// Dispose the timer
            /// </summary>
            public void Dispose()
            {
                // Disabling goes through the override, which stops the timer and notifies clients
                // before the timer is released.
                IsEnabled = false;
                _pollingTimer.Elapsed -= _pollingTimer_Elapsed;
                _pollingTimer.Dispose();
            }
            #endregion
        }
    }
}
