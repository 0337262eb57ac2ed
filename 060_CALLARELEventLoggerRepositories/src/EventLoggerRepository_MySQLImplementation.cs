/*
 * Stores and reads event records through Entity Framework: it starts events from templates,
 * records trigger and output rows while an event runs, ends events, lists running and completed
 * events, and compiles an ended event's rows into one XML file on disk. Each data method opens its
 * own short-lived callarelEntities context, so no tracked entities are shared between calls. The
 * only shared state is the injected repositories and the values fixed in the constructor. Most
 * methods log failures and return null, false, zero or an empty sequence, while CompileEventData
 * rethrows. CompileEventData reads the stored end time, so EndRunningEvent must run first for an
 * event to compile.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using NLog;

using CALLAREL.AppSettingsRepositories;

using CALLAREL.ElroDor.Interfaces;

using CALLAREL.LORRAZO.DAL;

using CALLAREL.CFEModel;
using CALLAREL.CFEModel.Models;

using CALLAREL.EventModel;
using CALLAREL.EventModel.WCF;

using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.TemplateManagerModel.ViewModels;

using CALLAREL.Common.Interfaces;

namespace CALLAREL.EventLoggerRepositories
{
    public partial class EventLoggerRepository_MySQL : IEventLoggerRepository, IDisposable, ICleanupData
    {
        /// <summary>
        /// Used to rebuild view models from stored template XML, both for running events and for
        /// new ones.
        /// </summary>
        private readonly IDeviceConfigurationRepository _cfgRepo;
        /// <summary>
        /// Supplies template models by ID and records when a template was last run.
        /// </summary>
        private readonly TemplateRepositories.IEditableTemplateRepository _templateRepo;
        private readonly AppSettingsRepositories.IAppSettingsRepository _appSettingsRepo;
        /// <summary>
        /// Folder that receives one compiled XML file per event; set once in the constructor.
        /// </summary>
        private readonly string _completedEventDataFolder;
        private readonly int _outputDataChunkSize;

        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly char[] _splitChar = new char[] { ',' };
        /// <summary>
        /// The -1 initializer never survives, because the constructor always replaces it with the
        /// ship ID from app settings.
        /// </summary>
        private readonly int _shipID = -1;
        private Object _cacheLock = new Object();
        private Object _cacheLockDevCfg = new Object();

        public EventLoggerRepository_MySQL(IDeviceConfigurationRepository cfgRepo, TemplateRepositories.IEditableTemplateRepository templateRepo, IAppSettingsRepository appSettingsRepo)
        {
            _cfgRepo = cfgRepo;
            _templateRepo = templateRepo;
            _appSettingsRepo = appSettingsRepo;
            // Read once here, so a change to the setting after construction is not seen by this
            // instance.
            _shipID = _appSettingsRepo.GetCurrentShipID();
            _outputDataChunkSize = 50000;//Too large and MySQL hangs more than needed on queries
            // Path.Combine appends the relative part to the configured folder: a setting of
            // C:\CALLAREL gives C:\CALLAREL\Data\EventData.
            _completedEventDataFolder = System.IO.Path.Combine(_appSettingsRepo.GetApplicationSetting("DefaultCALLARELFolder"), @"Data\EventData");
        }

        /// <summary>
        /// Returns the template as it was when the event started, or null if the event is unknown
        /// or any step throws.
        /// </summary>
        public TemplateManagerModel.TemplateModels.EventTemplate GetEventTemplate(Guid eventID)
        {
            _logger.Trace("Call to GetEventTemplate made for eventID {0}", eventID);

            try
            {
                using (callarelEntities ent = new callarelEntities())
                {
                    // The event row holds its own copy of the template XML, taken when the event
                    // started.
                    event_data_store dbEventDataResults = ent.event_data_store.FirstOrDefault(curEvent => curEvent.event_id == eventID);

                    if (dbEventDataResults == null)
                    {
                        _logger.Warn("Call to GetEventTemplate made for eventID {0}, but no event found by that ID", eventID);
                        return null;
                    }

                    Guid templateID = dbEventDataResults.template_id;
                    // The current template is loaded only as a typed shell. If the repository
                    // returns something other than an EventTemplate, the as-cast yields null, the
                    // next line throws, and the catch returns null.
                    EventTemplate result = _templateRepo.GetTemplateModel(templateID, false) as EventTemplate;
                    // Loading the event's saved XML over the shell means edits made to the
                    // template after the event started are not reflected.
                    result.LoadXml(dbEventDataResults.template_value);
                    // Re-applies the model's own view model with an empty file list, so no file
                    // models take part in the update.
                    result.UpdateFromViewModel(result.ViewModel, new List<CFEModel.Models.CallarelFileModel>());
                    return result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to GetEventTemplate made for eventID {0}", eventID);
            }

            return null;
        }

        /// <summary>
        /// A running event is any row whose ended column is still null. The prior view-model state
        /// is returned so a caller can resume these events.
        /// </summary>
        public IEnumerable<PriorRunningEventState> GetRunningEvents()
        {
            _logger.Trace("Call to GetRunningEvents made");

            try
            {
                using (callarelEntities ent = new callarelEntities())
                {
                    // The CALLARELEvent objects are built inside the query projection, and ToList
                    // runs it while the context is still open.
                    var callarelEvents = ent.event_data_store.Where(curEvent => curEvent.ended == null)
                                                        .Select(curEvent => new
                                                        {
                                                            callarelEvent = new CALLARELEvent()
                                                            {
                                                                CurrentParticipantCount = 0,
                                                                EventID = curEvent.event_id,
                                                                StartDate = curEvent.started,
                                                                TemplateID = curEvent.template_id
                                                            },
                                                            templateXML = curEvent.template_value,
                                                            priorState = curEvent.current_vm_state
                                                        }).ToList();

                    List<PriorRunningEventState> result = new List<PriorRunningEventState>();
                    foreach (var curItem in callarelEvents)
                    {
                        EventTemplateViewModel vm = new EventTemplateViewModel();
                        // Each view model is built from the event's saved template XML, not from
                        // the current template row.
                        EventTemplateViewModel.genFromXML(XDocument.Parse(curItem.templateXML), ref vm, _cfgRepo);
                        // A blank stored state becomes an empty XDocument rather than null. Any
                        // XML that fails to parse throws out of the loop, and the whole call then
                        // returns an empty sequence.
                        result.Add(new PriorRunningEventState()
                        {
                            EventItem = curItem.callarelEvent,
                            ViewModel = vm,
                            PriorState = string.IsNullOrWhiteSpace(curItem.priorState) ? new XDocument() : XDocument.Parse(curItem.priorState)
                        });
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to GetRunningEvents made");
            }

            return Enumerable.Empty<PriorRunningEventState>();
        }

        /// <summary>
        /// Returns the event's trigger records, earliest first, or an empty sequence on error.
        /// </summary>
        public IEnumerable<event_trigger_record> GetTriggerRecords(Guid eventID)
        {
            _logger.Trace("Call to GetTriggerRecords made for event ID {0}", eventID);

            try
            {
                using (callarelEntities ent = new callarelEntities())
                {
                    var resultRecords = ent.event_trigger_record.Where(curTriggerRecord => curTriggerRecord.event_id == eventID)
                                                .OrderBy(curTriggerRecord => curTriggerRecord.timestamp);


                    // ToList runs the query before the context is disposed at the end of the using
                    // block.
                    return resultRecords.ToList();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to GetTriggerRecords made for event ID {0}", eventID);
            }

            return Enumerable.Empty<event_trigger_record>();
        }

        /// <summary>
        /// Returns true only when SaveChanges completes; a failed insert is logged and reported as
        /// false.
        /// </summary>
        public Boolean AddTriggerRecord(Guid eventID, Guid triggerID, DateTime timestamp, string username)
        {
            _logger.Trace("Call to AddTriggerRecord made for event ID {0}", eventID);
            try
            {
                using (callarelEntities ent = new callarelEntities())
                {
                    ent.event_trigger_record.Add(new event_trigger_record()
                    {
                        event_id = eventID,
                        trigger_id = triggerID,
                        timestamp = timestamp,
                        user_name = username
                    });

                    ent.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to AddTriggerRecord made for event ID {0}", eventID);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stores one output row as a single string value under its event and output IDs, which
        /// CompileEventData later groups by output ID.
        /// </summary>
        public Boolean AddOutputRecord(Guid eventID, Guid outputID, DateTime timestamp, string row)
        {
            _logger.Trace("Call to AddOutputRecord made for event ID {0}", eventID);
            try
            {
                using (callarelEntities ent = new callarelEntities())
                {
                    ent.event_output_value.Add(new event_output_value()
                    {
                        event_id = eventID,
                        event_output_id = outputID,
                        timestamp = timestamp,
                        value = row
                    });

                    ent.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to AddOutputRecord made for event ID {0}", eventID);
                return false;
            }

            return true;
        }

        public int GetRowCountForOutput(Guid eventID, Guid outputID)
        {
            _logger.Trace("Call to GetRowCountForOutput made for event ID {0}", eventID);
            try
            {
                using (callarelEntities ent = new callarelEntities())
                {
                    // The count runs in SQL. A return of zero can mean no rows or a failed query,
                    // since the catch also falls through to zero.
                    return ent.event_output_value.Where(item => item.event_output_id == outputID && item.event_id == eventID).Count();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to GetRowCountForOutput made for event ID {0}", eventID);
            }

            return 0;
        }

        /// <summary>
        /// Every filter is optional and composed onto one query. Only ended events are returned,
        /// whether or not end is given.
        /// </summary>
        public IEnumerable<CALLARELEvent> GetCompletedEvents(Guid? templateID, DateTime? start = null, DateTime? end = null)
        {
            _logger.Trace("Call to GetCompletedEvents made for templateID {0} - starting {1} - ending {2}", templateID, start, end);

            try
            {
                using (callarelEntities ent = new callarelEntities())
                {
                    var callarelEvents = ent.event_data_store.Select(curEvent => curEvent);

                    if (templateID.HasValue)
                        callarelEvents = callarelEvents.Where(evt => evt.template_id == templateID.Value);

                    // A start filter keeps events that began at or after it, and an end filter
                    // keeps events that finished at or before it. With start 09:00 and end 17:00,
                    // an event run 10:00–18:00 is excluded for ending late, and one run
                    // 08:00–12:00 is excluded for starting early.
                    if (start.HasValue)
                        callarelEvents = callarelEvents.Where(evt => evt.started >= start.Value);

                    if (end.HasValue)
                        callarelEvents = callarelEvents.Where(evt => evt.ended != null && evt.ended.Value <= end.Value);
                    else
                        callarelEvents = callarelEvents.Where(evt => evt.ended != null);


                    // ToList runs the SQL first, because the CALLARELEvent projection is built in
                    // memory rather than translated by Entity Framework.
                    IEnumerable<CALLARELEvent> result = callarelEvents.ToList().Select(curEvent => new CALLARELEvent()
                    {
                        CurrentParticipantCount = 0,
                        EndDate = curEvent.ended,
                        EventID = curEvent.event_id,
                        StartDate = curEvent.started,
                        TemplateID = curEvent.template_id
                    }).ToList();

                    return result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to GetCompletedEvents made for templateID {0} - starting {1} - ending {2}", templateID, start, end);
            }

            return Enumerable.Empty<CALLARELEvent>();
        }

        /// <summary>
        /// Creates an event row that holds a snapshot of the template XML and returns the new
        /// event, or null on any failure.
        /// </summary>
        public CALLARELEvent StartNewEvent(Guid templateID, out EventTemplateViewModel vmUsed)
        {
            // The out parameter is assigned before the try block, so callers always get a view
            // model, even an empty one when the method returns null.
            vmUsed = new EventTemplateViewModel();

            try
            {
                using (callarelEntities ent = new callarelEntities())
                {
                    // If no template has this ID, Find returns null and Entry throws; the catch
                    // then makes the method return null.
                    CALLAREL.LORRAZO.DAL.template template = ent.template.Find(templateID);
                    // Reload re-reads the row from the database, so the XML copied into the event
                    // is the currently stored version.
                    ent.Entry(template).Reload();

                    EventTemplateViewModel.genFromXML(XDocument.Parse(template.template_xml), ref vmUsed, _cfgRepo);
                    // The start time is UTC, and template_value keeps this exact XML for
                    // GetEventTemplate, GetRunningEvents and compilation.
                    event_data_store newEvent = new event_data_store()
                    {
                        event_id = Guid.NewGuid(),
                        started = DateTime.UtcNow,
                        template_id = templateID,
                        template_value = template.template_xml
                    };

                    ent.event_data_store.Add(newEvent);
                    ent.SaveChanges();

                    CALLARELEvent result = new CALLARELEvent()
                    {
                        CurrentParticipantCount = 0,
                        EventID = newEvent.event_id,
                        StartDate = newEvent.started,
                        TemplateID = templateID
                    };

                    // The last-run time is updated only after the event row has been saved.
                    _templateRepo.UpdateLastRunTime(templateID);

                    _logger.Info("Event with ID {0} has been *STARTED*", result.EventID);

                    return result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to StartNewEvent made for templateID {0}", templateID);
            }

            return null;
        }

        /// <summary>
        /// Marks the event as ended by setting its end time; returns false if the event is unknown
        /// or the save fails.
        /// </summary>
        public Boolean EndRunningEvent(Guid eventID, out DateTime endTime)
        {
            // The time is taken before the try block, so the out value is set on every path,
            // including failures.
            endTime = DateTime.UtcNow;

            try
            {
                using (callarelEntities ent = new callarelEntities())
                {
                    event_data_store dbEventDataResults = ent.event_data_store.FirstOrDefault(curEvent => curEvent.event_id == eventID);

                    if (dbEventDataResults == null)
                    {
                        _logger.Warn("Call to EndRunningEvent made for eventID {0}, but no event found by that ID", eventID);
                        return false;
                    }

                    // No check is made for an earlier end time, so calling this again overwrites
                    // ended with the new time.
                    dbEventDataResults.ended = endTime;
                    ent.SaveChanges();
                    _logger.Info("Event with ID {0} has been *ENDED*", eventID);
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to EndRunningEvent made for eventID {0}", eventID);
            }

            return false;
        }

        /// <summary>
        /// Take event data components saved in the database and compile them into a file for easier retrieval
        /// </summary>
        public void CompileEventData(Guid eventID)
        {
            try
            {
                _logger.Info("Event ID: {0} - {1}", eventID, "Compiling Event Data.");
                string compiledFilePath = Path.Combine(_completedEventDataFolder, string.Format("{0}.xml", eventID));

                using (callarelEntities ent = new callarelEntities())
                {
                    // The value is in seconds, so each query in this context may run for up to two
                    // hours.
                    ent.Database.CommandTimeout = 7200;
                    event_data_store dbEventDataResults = ent.event_data_store.FirstOrDefault(curEvent => curEvent.event_id == eventID);

                    if (dbEventDataResults == null)
                    {
                        _logger.Warn("Call to CompileEventData made for eventID {0}, but no event found by that ID", eventID);
                        return;
                    }

                    // The flag is saved before any writing starts so others can see compilation in
                    // progress. The finally block clears it on every path.
                    dbEventDataResults.is_data_compilation_underway = true;
                    ent.SaveChanges();

                    _logger.Trace("Event ID: {0} - {1}", eventID, "Creating EventResult XML doc.");
                    _logger.Info("Event ID: {0} - {1}", eventID, "Saving the resulting EventResult XML to file.");
                    string xmlFilePath = compiledFilePath;
                    // CreateDirectory does nothing if the folder already exists. XmlWriter.Create
                    // then overwrites any earlier file with the same name.
                    Directory.CreateDirectory(_completedEventDataFolder);

                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = true;
                    using (XmlWriter writer = XmlWriter.Create(xmlFilePath, settings))
                    {
                        writer.WriteStartElement("EventResult");
                        writer.WriteAttributeString("collection-system", "CALLAREL v" + Assembly.GetExecutingAssembly().GetName().Version.ToString());
                        writer.WriteAttributeString("event-id", dbEventDataResults.event_id.ToString());
                        writer.WriteAttributeString("event-start-time", XmlHelpers.GetXmlDateTimeString(dbEventDataResults.started));
                        // ended.Value throws if the event has not been ended. That exception is
                        // logged and rethrown, and the file may be left partial.
                        writer.WriteAttributeString("event-end-time", XmlHelpers.GetXmlDateTimeString(dbEventDataResults.ended.Value));

                        writer.WriteStartElement("EventData");

                        _logger.Info("Event ID: {0} - {1}", eventID, "Adding Triggers to EventResult XML doc.");

                        writer.WriteStartElement("Triggers");
                        // Rows are streamed from the open context while they are written. No
                        // ordering is applied, so they appear in the order the database returns
                        // them.
                        foreach (event_trigger_record curEventData in ent.event_trigger_record.Where(curEventData => curEventData.event_id == eventID))
                        {
                            writer.WriteStartElement("Trigger");
                            writer.WriteAttributeString("timestamp", XmlHelpers.GetXmlDateTimeString(curEventData.timestamp));
                            writer.WriteAttributeString("trigger-id", curEventData.trigger_id.ToString());
                            writer.WriteAttributeString("triggered-by-user-name", curEventData.user_name);
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();

                        _logger.Info("Event ID: {0} - {1}", eventID, "Adding DiagnosticLog to EventResult XML doc.");

                        writer.WriteStartElement("DiagnosticsLog");
                        foreach (event_diagnostics_log curEventData in ent.event_diagnostics_log.Where(curEventData => curEventData.event_id == eventID))
                        {
                            writer.WriteStartElement("DiagnosticsLogEntry");
                            writer.WriteAttributeString("timestamp", XmlHelpers.GetXmlDateTimeString(curEventData.timestamp));
                            writer.WriteAttributeString("computer", curEventData.computer);
                            writer.WriteAttributeString("level", curEventData.level);
                            // Each attribute is written as its string form. WriteAttributeString
                            // escapes the text, and the message below is escaped by WriteString.
                            writer.WriteAttributeString("signalr-context-id", curEventData.signalr_context_id.ToString());
                            writer.WriteAttributeString("source", curEventData.source);
                            writer.WriteAttributeString("user-access-level", curEventData.user_access_level);
                            writer.WriteAttributeString("user-name", curEventData.user_name);
                            writer.WriteString(curEventData.message);
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();

                        _logger.Info("Event ID: {0} - {1}", eventID, "Adding MetaItems to EventResult XML doc.");

                        writer.WriteStartElement("MetaItems");
                        foreach (event_metaitem_value curEventData in ent.event_metaitem_value.Where(curEventData => curEventData.event_id == eventID))
                        {
                            writer.WriteStartElement("MetaItem");
                            writer.WriteAttributeString("timestamp", XmlHelpers.GetXmlDateTimeString(curEventData.timestamp));
                            writer.WriteAttributeString("metaitem-id", curEventData.event_metaitem_id.ToString());
                            // XmlEncode drops characters XML cannot hold and escapes the rest; it is
                            // written raw so the text is escaped once and reads back as stored.
                            writer.WriteRaw(XmlHelpers.XmlEncode(curEventData.value));
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                        // Flushing here pushes the smaller sections to disk before the output
                        // rows, which can be large, are written.
                        writer.Flush();//Write out what we have

                        _logger.Info("Event ID: {0} - {1}", eventID, "Adding Outputs to EventResult XML doc.");

                        writer.WriteStartElement("Outputs");


                        // The distinct output IDs for this event, so each Output element is written
                        // exactly once even though the table holds many rows per output.
                        var outputIDs = ent.event_output_value.AsNoTracking().Where(curEventData => curEventData.event_id == eventID).Select(o => o.event_output_id).Distinct().ToList();
                        foreach(var outputID in outputIDs)
                        {
                            _logger.Info(string.Format("For Event ID: {0} processing output {1}", eventID, outputID));
                            writer.WriteStartElement("Output");
                            writer.WriteAttributeString("output-id", outputID.ToString());
                            // processOutputData writes this output's rows into the open Output
                            // element using the same writer. It must leave the writer balanced so
                            // that the WriteEndElement below closes Output.
                            processOutputData(eventID, outputID, writer);
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();//End Outputs

                        writer.WriteEndElement();//End EventData

                        writer.Flush();//Get all the data we've written so far to disk

                        // The template snapshot is inserted unescaped after EventData, so its
                        // markup becomes child elements of EventResult; the stored XML has to be
                        // well formed on its own.
                        writer.WriteWhitespace("\n");
                        writer.WriteRaw(dbEventDataResults.template_value);
                        writer.WriteWhitespace("\n");

                        // Closing EventResult last makes the file one root element holding
                        // EventData and the template.
                        writer.WriteEndElement();//EventResult

                        writer.Flush();
                    }
                }

                _logger.Info(string.Format("Data for Event with ID {0} has been *COMPILED* and saved to file {1}.xml", eventID, eventID));

                // Runs only after the writer's using block has disposed it, so the legacy builder
                // reads a complete, closed file.
                BuildEventDataArchive_Legacy(compiledFilePath);

                _logger.Info(string.Format("Data for Event with ID {0} has been saved to files in XML and legacy format.", eventID));
                return;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to CompileEventData for eventID {0}", eventID);
                // A bare throw keeps the original stack trace for callers, after this method has
                // logged the error.
                throw;
            }
            finally
            {
                // A new context is needed here because the one used for writing has already been
                // disposed. The event is looked up again, and nothing is saved if it does not
                // exist.
                using (callarelEntities ent = new callarelEntities())
                {
                    event_data_store dbEventDataResults = ent.event_data_store.FirstOrDefault(curEvent => curEvent.event_id == eventID);

                    if (dbEventDataResults != null)
                    {
                        dbEventDataResults.is_data_compilation_underway = false;
                        ent.SaveChanges();
                    }
                }
            }
            _logger.Info(string.Format("Event data compilation for event  {0} is complete", eventID));
        }
    }
}
