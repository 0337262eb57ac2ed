/*
 * Moves stored event results out of the database and into files. Connection settings come from an
 * ini file, and a single MySQL connection is opened and passed to every helper; the root folder is
 * read from app_settings. Ended events with empty stored data have their XML rebuilt from the
 * trigger, diagnostics, metaitem and output tables. Events with stored data have it written out as
 * is. For each event, a zip of legacy-format text files is built from the XML and its template,
 * and temp rows are removed by a stored procedure. The data column is dropped only when reading
 * the stored data raised no error, and a version row is inserted last.
 */
using MySql.Data.MySqlClient;
using CALLAREL.CFEModel.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace CALLAREL.DatabaseUpdate
{
    /// <summary>
    /// Every member is static and all database work shares the one connection opened by the public
    /// entry point, so helpers must run while that connection is open.
    /// </summary>
    public static class VersionUpdateLib
    {
        /// <summary>
        /// Starts true and is cleared only when reading event_data_store.data fails. Being static,
        /// once false it stays false for later calls in the same process, and it alone decides
        /// whether the column is dropped.
        /// </summary>
        private static bool _shouldDeleteEventDataStoreData = true;

        /// <summary>
        /// Runs the whole migration in a fixed order: rebuild events with missing data, write files
        /// for events with stored data, build legacy archives, delete temp rows, conditionally drop
        /// the column, then record the version. Any exception not caught by an inner handler ends
        /// the run at that point, so later steps such as the column drop and the version insert are
        /// skipped.
        /// </summary>
        public static void ExportCompiledEventDataToFile()
        {
            // Left empty until the root folder is known, so the outer catch can tell whether it
            // must fall back to the temp folder for logging.
            String backupLogFile = "";
            try
            {
                // The host name is returned through the out parameter only so it can be written to
                // the log.
                var connString = getMySqlConnectionString(out String dbServer);
                using (MySqlConnection conn = new MySqlConnection(connString))
                {
                    conn.Open();
                    // If the setting row is absent, ExecuteScalar gives null and the Path.Combine
                    // below throws, which lands in the outer catch and logs to the temp-folder
                    // file.
                    String callarelRootFolder = getscsRootFolder(conn);

                    backupLogFile = Path.Combine(callarelRootFolder, "database_update.log");
                    // The backslash separator ties this layout to Windows paths.
                    String eventDataFolder = Path.Combine(callarelRootFolder, "Data\\EventData");

                    CallarelDatabaseUpdate.LogMessage(backupLogFile, "");
                    CallarelDatabaseUpdate.LogMessage(backupLogFile, "Executing ExportCompiledEventDataToFile method in the VersionUpdateLib to export compiled event data to file.");
                    CallarelDatabaseUpdate.LogMessage(backupLogFile, "Database Server: " + dbServer);
                    CallarelDatabaseUpdate.LogMessage(backupLogFile, "");

                    // Maps each data hub source id to its category name, later used as a display
                    // name for that source. Add throws on a duplicate source id, and GetString
                    // throws on a null category name; either aborts the run through the outer
                    // catch.
                    Dictionary<String, String> dataHubCategorySources = new Dictionary<string, string>();
                    String query = "SELECT `data_hub_source_id`, `data_field_cat_name` FROM `data_field_category` WHERE `data_hub_source_id` IS NOT NULL;";
                    using (MySqlCommand cmd = new MySqlCommand(query, conn))
                    {
                        var rdr = cmd.ExecuteReader();
                        while (rdr.Read())
                        {
                            // Key is column 0 (source id) and value is column 1 (category name),
                            // matching the lookup in getSensorOrRDSName.
                            dataHubCategorySources.Add(rdr.GetString(0), rdr.GetString(1));
                        }
                        rdr.Close();
                    }

                    int eventResultXMLFilesCreatedCount = 0;

                    // Its WHERE clause selects only rows whose data is null or empty, the
                    // complement of the query below, so no event is written twice. The returned
                    // count seeds the running total reported at the end.
                    eventResultXMLFilesCreatedCount = compileFailedEventData(conn, backupLogFile, eventDataFolder, dataHubCategorySources);
                    CallarelDatabaseUpdate.LogMessage(backupLogFile, $"{eventResultXMLFilesCreatedCount} Event Result XML files compiled and written for events which previously failed compiling of event data.");
                    CallarelDatabaseUpdate.LogMessage(backupLogFile, "");

                    List<String> eventsWithData = new List<string>();
                    // Only rows with non-empty stored text are read here; rows with empty data
                    // were already handled by compileFailedEventData.
                    query = "SELECT `event_id`, `data` FROM `event_data_store` WHERE `data` IS NOT NULL AND `data` <> '';";
                    try
                    {
                        using (MySqlCommand cmd = new MySqlCommand(query, conn))
                        {
                            // The whole data column is streamed through one reader, hence the
                            // two-hour timeout rather than the default.
                            cmd.CommandTimeout = 7200; //2 hours
                            var rdr = cmd.ExecuteReader();
                            while (rdr.Read())
                            {
                                String curEventID = rdr.GetString("event_id");
                                String eventResultXMLPath = Path.Combine(eventDataFolder, curEventID + ".xml");
                                CallarelDatabaseUpdate.LogMessage(backupLogFile, "Writing event result XML for completed event " + curEventID + " to file " + eventResultXMLPath);
                                // The stored text is written unchanged, overwriting any existing
                                // file of the same name.
                                File.WriteAllText(eventResultXMLPath, rdr.GetString("data"));
                                // An event is added only after its file write succeeds, so the
                                // archive and delete loops below touch only events that actually
                                // have a file.
                                eventsWithData.Add(curEventID);
                                eventResultXMLFilesCreatedCount++;
                            }
                            rdr.Close();
                        }                        
                    }
                    catch (Exception ex)
                    {
                        // Whatever was collected before the failure is still archived and cleaned
                        // below; only the column drop is suppressed.
                        _shouldDeleteEventDataStoreData = false;
                        CallarelDatabaseUpdate.LogMessage(backupLogFile, "ERROR encountered querying for completed events that have event data in event_data_store!");
                        CallarelDatabaseUpdate.LogMessage(backupLogFile, "ERROR This could leave completed events without corresponding event result XML data files, therefore the event_data_store.data column will not be deleted!");
                        CallarelDatabaseUpdate.LogMessage(backupLogFile, $"Number of events with data that were collected: {eventsWithData?.Count}");
                        CallarelDatabaseUpdate.LogMessage(backupLogFile, ex.ToString());
                        // Reopens the shared connection if the failure closed it, so the following
                        // steps can still issue commands.
                        checkConnection(conn);
                    }

                    foreach (String eventID in eventsWithData)
                    {
                        String eventResultXMLPath = Path.Combine(eventDataFolder, eventID + ".xml");
                        // The file is read back and parsed. If the stored text is not well-formed
                        // XML, the exception escapes to the outer catch and ends the run before
                        // the drop and version insert.
                        XDocument archivedXML = XDocument.Load(eventResultXMLPath);
                        // Errors inside the archive builder are caught and logged there. The
                        // exceptions are a missing template, a missing attribute or a non-GUID id,
                        // which throw from its opening lookups and reach the outer catch.
                        buildEventDataArchive_Legacy(archivedXML, eventDataFolder, backupLogFile, dataHubCategorySources, conn);
                    }

                    CallarelDatabaseUpdate.LogMessage(backupLogFile, "Deleting any temp table data for completed events that may have been left by a failed delete.");
                    foreach (String eventID in eventsWithData)
                    {
                        // Runs only after every archive has been attempted. The stored procedure
                        // is told to remove temp data only.
                        deleteTempEventData(eventID, conn, backupLogFile);
                    }

                    CallarelDatabaseUpdate.LogMessage(backupLogFile, $"Compiled event result data in event_data_store written to file. {eventResultXMLFilesCreatedCount} total Event Result XML files created in {eventDataFolder}");

                    // Drop columns from database only if the above file creation was successful
                    if (_shouldDeleteEventDataStoreData)
                    {
                        // Reached only if the read loop above completed without an exception.
                        CallarelDatabaseUpdate.LogMessage(backupLogFile, "Event result XML file creation successful for all completed events with compiled event data. Dropping the event_data_store.data column.");
                        using (MySqlCommand cmd = new MySqlCommand("ALTER TABLE `event_data_store` DROP COLUMN `data`;", conn))
                        {
                            // Dropping a column from a large table can rewrite it, hence the long
                            // timeout.
                            cmd.CommandTimeout = 7200; //2 hours
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // The version row is inserted whether or not the column was dropped, so the
                    // recorded version does not by itself show that the drop happened.
                    query = "INSERT INTO app_configuration(app_configuration_id,configuration_timestamp,database_version,configuration_comments) VALUES(161, NOW(), '20231016-1', 'Saved completed event XML data in table event_data_store to file and dropped the data column from the event_data_store table.');";
                    using (MySqlCommand cmd = new MySqlCommand(query, conn))
                    {
                        int numRows = cmd.ExecuteNonQuery();
                        CallarelDatabaseUpdate.LogMessage(backupLogFile, $"Database update complete. Inserted {numRows} row into app_configuration");
                    }
                }
            }
            catch (Exception ex)
            {
                // Empty means the failure happened before the root folder was resolved, for
                // example a missing ini file or a failed connection.
                if (String.IsNullOrEmpty(backupLogFile))
                {
                    backupLogFile = Path.Combine(Path.GetTempPath(), "callarel_database_update_error.log");
                }

                CallarelDatabaseUpdate.LogMessage(backupLogFile, "ERROR in VersionUpdateLib.ExportCompiledEventDataToFile:");
                CallarelDatabaseUpdate.LogMessage(backupLogFile, ex.ToString());
            }
        }

        /// <summary>
        /// Rebuilds the event result XML for ended events whose stored data is null or empty, using
        /// the per-event tables, saves it as &lt;event_id&gt;.xml, builds the legacy archive and
        /// deletes the temp rows. Returns how many events finished every step; an event that throws
        /// is logged and not counted.
        /// </summary>
        private static int compileFailedEventData(MySqlConnection conn, String dbUpdateLogFile, String eventDataFolder, Dictionary<string, string> dataHubCategorySources)
        {
            int eventResultXMLFilesCreatedCount = 0;

            List<EventDataStoreModel> failedEvents = new List<EventDataStoreModel>();
            String query = "";
            try
            {
                // Requires ended to be set, so events still running are left alone. GetString
                // throws on a null template_value, and GetDateTime throws on a null started;
                // either stops collection with the rows read so far kept.
                query = "SELECT `event_id`, `template_value`, `started`, `ended` FROM `event_data_store` WHERE `ended` IS NOT NULL AND (`data` IS NULL OR `data` = '');";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.CommandTimeout = 7200; //2 hours
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            failedEvents.Add(new EventDataStoreModel() { EventID = rdr.GetString(0), TemplateValue = rdr.GetString(1), Started = rdr.GetDateTime(2), Ended = rdr.GetDateTime(3) });
                        }
                        rdr.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Events collected before the failure are still processed below.
                CallarelDatabaseUpdate.LogMessage(dbUpdateLogFile, $"ERROR encountered querying for events that previously failed compiling event data. Number of failed events collected: {failedEvents?.Count}");
                CallarelDatabaseUpdate.LogMessage(dbUpdateLogFile, ex.ToString());
                checkConnection(conn);
            }

            foreach (EventDataStoreModel curEDSM in failedEvents)
            {
                // Each event has its own try, so one bad event is logged and skipped without
                // stopping the rest.
                try
                {
                    CallarelDatabaseUpdate.LogMessage(dbUpdateLogFile, "Compiling event result data for completed event " + curEDSM.EventID + " which previously failed compiling of event data.");

                    // Created empty and handed to the document below. Because it has no parent at
                    // that point, LINQ to XML attaches this same instance instead of a copy, so
                    // the Add calls further down still change the saved document.
                    XElement eventDataXML = new XElement("EventData");

                    // A template that is not well-formed XML throws here and the event is skipped.
                    XElement templateXML = XElement.Parse(curEDSM.TemplateValue);
                    // The root carries the event id and start and end times. The template is
                    // appended after the EventData element, where the legacy builder later finds
                    // it by descendant search.
                    XDocument eventResult = new XDocument(new XElement("EventResult", new XAttribute("collection-system", "CALLAREL" + " v" + Assembly.GetExecutingAssembly().GetName().Version.ToString()), new XAttribute("event-id", curEDSM.EventID), new XAttribute("event-start-time", curEDSM.Started.GetXmlDateTimeString()), new XAttribute("event-end-time", curEDSM.Ended.GetXmlDateTimeString()), eventDataXML, templateXML));

                    // triggers
                    List<EventTriggerRecordModel> st = new List<EventTriggerRecordModel>();
                    // All trigger rows for the event, in whatever order the server returns them;
                    // the legacy builder sorts them by timestamp later.
                    query = "SELECT `trigger_id`, `timestamp`, `user_name` FROM `event_trigger_record` WHERE `event_id` = @event_id;";
                    using (MySqlCommand cmd = new MySqlCommand(query, conn))
                    {
                        cmd.CommandTimeout = 7200; //2 hours
                        cmd.Parameters.AddWithValue("@event_id", curEDSM.EventID);
                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                // A null user_name makes GetString throw, which skips the whole
                                // event.
                                st.Add(new EventTriggerRecordModel() { TriggerID = rdr.GetString(0), Timestamp = rdr.GetDateTime(1), UserName = rdr.GetString(2) });
                            }
                            rdr.Close();
                        }
                    }

                    // A Triggers element is added even when there are no rows, so the legacy
                    // builder always finds the container.
                    XElement stXML = new XElement("Triggers",
                    from curTrigger in st
                    select new XElement("Trigger",
                               new XAttribute("timestamp", curTrigger.Timestamp.GetXmlDateTimeString()),
                               new XAttribute("trigger-id", curTrigger.TriggerID),
                               new XAttribute("triggered-by-user-name", curTrigger.UserName))
                              );
                    eventDataXML.Add(stXML);

                    // diagnostic log
                    List<EventDiagnosticLogModel> dl = new List<EventDiagnosticLogModel>();
                    query = "SELECT `timestamp`, `computer`, `level`, `signalr_context_id`, `source`, `user_access_level`, `user_name`, `message` FROM `event_diagnostics_log` WHERE `event_id` = @event_id;";
                    using (MySqlCommand cmd = new MySqlCommand(query, conn))
                    {
                        cmd.CommandTimeout = 7200; //2 hours
                        cmd.Parameters.AddWithValue("@event_id", curEDSM.EventID);
                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                // All eight columns are read as strings, so a null in any of them
                                // skips the event.
                                dl.Add(new EventDiagnosticLogModel() { Timestamp = rdr.GetDateTime(0), Computer = rdr.GetString(1), Level = rdr.GetString(2), SignalRContextID = rdr.GetString(3), Source = rdr.GetString(4), UserAccessLevel = rdr.GetString(5), UserName = rdr.GetString(6), Message = rdr.GetString(7) });
                            }
                            rdr.Close();
                        }
                    }

                    // Each entry keeps the message as element text and the other columns as
                    // attributes.
                    XElement dlXML = new XElement("DiagnosticsLog", (from curDLE in dl
                                                                     select new XElement("DiagnosticsLogEntry",
                                                                                 new XAttribute("timestamp", curDLE.Timestamp.GetXmlDateTimeString()),
                                                                                 new XAttribute("computer", curDLE.Computer),
                                                                                 new XAttribute("level", curDLE.Level),
                                                                                 new XAttribute("signalr-context-id", curDLE.SignalRContextID),
                                                                                 new XAttribute("source", curDLE.Source),
                                                                                 new XAttribute("user-access-level", curDLE.UserAccessLevel),
                                                                                 new XAttribute("user-name", curDLE.UserName),
                                                                                 curDLE.Message)
                                                                    ).ToList());
                    eventDataXML.Add(dlXML);

                    // meta items
                    List<EventMetaItemValueModel> mt = new List<EventMetaItemValueModel>();
                    query = "SELECT `timestamp`, `event_metaitem_id`, `value` FROM `event_metaitem_value` WHERE `event_id` = @event_id;";
                    using (MySqlCommand cmd = new MySqlCommand(query, conn))
                    {
                        cmd.CommandTimeout = 7200; //2 hours
                        cmd.Parameters.AddWithValue("@event_id", curEDSM.EventID);
                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                mt.Add(new EventMetaItemValueModel() { Timestamp = rdr.GetDateTime(0), EventMetaItemID = rdr.GetString(1), Value = rdr.GetString(2) });
                            }
                            rdr.Close();
                        }
                    }

                    // The value text passes through XmlEncode before it becomes element content.
                    XElement mtXML = new XElement("MetaItems", (from curMI in mt
                                                                select new XElement("MetaItem",
                                                                            new XAttribute("timestamp", curMI.Timestamp.GetXmlDateTimeString()),
                                                                            new XAttribute("metaitem-id", curMI.EventMetaItemID),
                                                                            curMI.Value.XmlEncode())
                                                               ).ToList());
                    eventDataXML.Add(mtXML);

                    // outputs
                    List<EventOutputValueModel> ot = new List<EventOutputValueModel>();
                    query = "SELECT `event_output_id`, `timestamp`, `value` FROM `event_output_value` WHERE `event_id` = @event_id;";
                    using (MySqlCommand cmd = new MySqlCommand(query, conn))
                    {
                        cmd.CommandTimeout = 7200; //2 hours
                        cmd.Parameters.AddWithValue("@event_id", curEDSM.EventID);
                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                ot.Add(new EventOutputValueModel() { EventOutputID = rdr.GetString(0), Timestamp = rdr.GetDateTime(1), Value = rdr.GetString(2) });
                            }
                            rdr.Close();
                        }
                    }

                    // Rows are grouped by output id into one Output element each. For rows (A,t1),
                    // (B,t2), (A,t3), the result is Output A with two DataItems then Output B with
                    // one, since GroupBy keeps the order of first appearance. Items keep query
                    // order and are sorted only when the legacy files are written.
                    XElement otXML = new XElement("Outputs", (from curOutput in ot
                                                              group curOutput by curOutput.EventOutputID into op
                                                              select new XElement("Output",
                                                                         new XAttribute("output-id", op.First().EventOutputID),
                                                                         (from curOutputData in op.ToList()
                                                                          select new XElement("DataItem",
                                                                                     new XAttribute("timestamp", curOutputData.Timestamp.GetXmlDateTimeString()),
                                                                                     curOutputData.Value.XmlEncode())).ToList()
                                                                     )).ToList());

                    eventDataXML.Add(otXML);

                    String exportedFilePath = Path.Combine(eventDataFolder, curEDSM.EventID + ".xml");
                    // Overwrites any existing file with the same name.
                    eventResult.Save(exportedFilePath);

                    CallarelDatabaseUpdate.LogMessage(dbUpdateLogFile, "Data for Event with ID " + curEDSM.EventID + " has been *COMPILED* and saved to file " + curEDSM.EventID + ".xml");

                    // Build archives for legacy and XML exports into the database
                    // >> archivedXML was modified above to include the compiled event data <<
                    buildEventDataArchive_Legacy(eventResult, eventDataFolder, dbUpdateLogFile, dataHubCategorySources, conn);

                    CallarelDatabaseUpdate.LogMessage(dbUpdateLogFile, "Data for Event with ID " + curEDSM.EventID + " has been saved to files in XML and legacy format.");
                                        
                    CallarelDatabaseUpdate.LogMessage(dbUpdateLogFile, "Deleting temporary running data for event with ID " + curEDSM.EventID);
                    // The archive builder catches most of its own errors, so temp rows are deleted
                    // even when the archive could not be built, as long as the XML file was saved.
                    deleteTempEventData(curEDSM.EventID, conn, dbUpdateLogFile);

                    CallarelDatabaseUpdate.LogMessage(dbUpdateLogFile, "");
                    // Counted only after the file, archive call and delete call all returned.
                    eventResultXMLFilesCreatedCount++;
                }
                catch (Exception ex)
                {
                    CallarelDatabaseUpdate.LogMessage(dbUpdateLogFile, "ERROR encountered compiling event data for event " + curEDSM.EventID + ":");
                    CallarelDatabaseUpdate.LogMessage(dbUpdateLogFile, ex.ToString());
                    checkConnection(conn);
                }
            } // END events with failed compile foreach(EventDataStoreModel curEDSM in failedEvents)

            return eventResultXMLFilesCreatedCount;
        }

        /// <summary>
        /// Writes one ELG file per template output, plus an HDR file, MetadataSensorDescription.CSV
        /// and ButtonActivity.TXT, into a fresh temp folder. It then zips them to
        /// &lt;eventLogID&gt;.legacy.zip in the event data folder. The source is the event result
        /// XML, with the template and EventData elements found by descendant search.
        /// </summary>
        private static void buildEventDataArchive_Legacy(XDocument archivedXML, String eventDataFolder, String dbUpdateLogFile, Dictionary<string, string> dataHubCategorySources, MySqlConnection conn)
        {
            // These lookups and the GUID parses below run outside the try. A missing EventTemplate
            // or EventData element, a missing attribute or a non-GUID id therefore throws to the
            // caller instead of being logged here.
            var templateXML = archivedXML.Descendants("EventTemplate").FirstOrDefault();
            var eventData = archivedXML.Descendants("EventData").FirstOrDefault();

            // event ID
            Guid evtID = Guid.Parse(templateXML.Attribute("id").Value);
            String evtName = templateXML.Attribute("name").Value;
            Guid eventLogID = Guid.Parse(archivedXML.Root.Attribute("event-id").Value);

            // The zip name uses the parsed GUID in its default hyphenated form, so it may differ
            // in letter case from the XML file name.
            String downloadFile = Path.Combine(eventDataFolder, $"{eventLogID}.legacy.zip");
            CallarelDatabaseUpdate.LogMessage(dbUpdateLogFile, $"Event ID: {eventLogID} - Building the Legacy Format event files.");

            // create the download archive
            try
            {
                // Read from app_settings for each archive. A missing or non-numeric value throws
                // inside this try and the archive is not built.
                int curShipID = getCurrentShipID(conn);

                // A new folder name from a 32-hex-digit GUID keeps concurrent or repeated builds
                // from sharing files.
                String tmpName = Path.GetTempPath() + Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(tmpName);

                // 1. save ELG Files
                var outputs = templateXML.Element("Outputs");
                foreach (var output in outputs.Elements("Output"))
                {
                    String outputID = output.Attribute("id").Value;

                    // Also returns the file name, derived from the output's name attribute with
                    // invalid file name characters replaced.
                    string curHeaderLine = genEventOutputLegacyHeaderLine(templateXML, outputID, dbUpdateLogFile, curShipID, dataHubCategorySources, conn, out string recommendedFileName);

                    // Encoding.ASCII writes any non-ASCII character as '?'. Two outputs with the
                    // same cleaned name write the same path, and the later one replaces the
                    // earlier.
                    using (var fw = new StreamWriter(Path.Combine(tmpName, recommendedFileName), false, Encoding.ASCII))
                    {
                        fw.Write(curHeaderLine);

                        // Matches recorded data by output-id. With no recorded data the ELG file
                        // holds only the header line.
                        var dataElement = eventData.Descendants("Outputs").Elements("Output").Where(node => node.Attribute("output-id").Value == outputID).FirstOrDefault();
                        if (dataElement != null)
                        {

                            // Timestamps are parsed back from the XML attribute text so the rows
                            // can be ordered chronologically.
                            var results = dataElement.Elements("DataItem").Select(dataItem => new { Timestamp = XmlHelpers.ParseXmlDateTimeString(dataItem.Attribute("timestamp").Value), Data = dataItem.Value }).ToList();

                            foreach (var curOuputDataEntry in results.OrderBy(d => d.Timestamp))
                            {
                                // Each row is the timestamp as month/day/year, then 24-hour time,
                                // then the raw item text. For example, an item at 2:05:07 PM gives
                                // a time field of 14:05:07, followed by a comma and the value.
                                fw.WriteLine($"{curOuputDataEntry.Timestamp.ToString("MM/dd/yyyy,HH:mm:ss")},{curOuputDataEntry.Data}");
                            }
                        }
                        fw.Flush();
                    }
                }

                // 2. save HDR and MSD
                String runningCSHRValue = "";
                // The MSD file starts with this fixed header line, and genMSDValue appends one
                // line per metaitem.
                String runningMSDValue = "Header Name, Equipment Name,\r\n";

                var metaItems = templateXML.Descendants("MetaItems");
                foreach (var mi in metaItems.Elements("MetaItem"))
                {
                    String miID = mi.Attribute("id").Value;
                    String miName = mi.Attribute("name").Value;
                    String miType = mi.Attribute("type").Value;

                    // Collects every recorded value of this metaitem with its parsed timestamp.
                    var res2 = eventData.Descendants("MetaItems").Elements("MetaItem").Where(dataItem => dataItem.Attribute("metaitem-id").Value == miID).Select(dataItem => new { Timestamp = XmlHelpers.ParseXmlDateTimeString(dataItem.Attribute("timestamp").Value), Data = dataItem.Value }).ToList();

                    // Keeps only the most recent value. For "a" at t1 and "b" at t2 > t1 the
                    // result is "b". When no value was recorded, the HDR line still appears with
                    // an empty value.
                    String runningMIValue = res2.Any() ? res2.OrderBy(curMI => curMI.Timestamp).Last().Data : "";
                    // HDR lines take the form name=value, one per template metaitem, in template
                    // order.
                    runningCSHRValue += $"{miName}={runningMIValue}\r\n";

                    runningMSDValue += genMSDValue(miType, runningMIValue, miName, mi, templateXML, curShipID, dbUpdateLogFile, dataHubCategorySources, conn);
                }


                // write the HDR output
                String safeEventFileName = replaceInvalidFileNameChar(evtName);
                // The event name is cleaned of characters not allowed in file names before
                // becoming the HDR file name.
                using (var fw = new StreamWriter(Path.Combine(tmpName, $"{safeEventFileName}.HDR"), false, Encoding.ASCII))
                {
                    fw.Write(runningCSHRValue);
                    fw.Flush();
                }

                // write the MSD output
                using (var fw = new StreamWriter(Path.Combine(tmpName, "MetadataSensorDescription.CSV"), false, Encoding.ASCII))
                {
                    fw.Write(runningMSDValue);
                    fw.Flush();
                }

                // 4. save BA file
                runningCSHRValue = "";

                // Each trigger record becomes a timestamp and trigger id pair, sorted ascending
                // before the lines are built.
                var buttonsPushed = eventData.Descendants("Triggers").Elements("Trigger")
                    .Select(dataItem => new { Timestamp = XmlHelpers.ParseXmlDateTimeString(dataItem.Attribute("timestamp").Value), TriggerID = dataItem.Attribute("trigger-id").Value })
                    .ToList();

                buttonsPushed = buttonsPushed.OrderBy(curMI => curMI.Timestamp).ToList();
                foreach (var curButtonPress in buttonsPushed.OrderBy(curMI => curMI.Timestamp))
                {
                    String runningButtonValue = "";

                    // A trigger id is first looked up among the manual triggers by id.
                    var manualTrigger = templateXML.Descendants("ManualTriggers").Elements("ManualTrigger").Where(node => node.Attribute("id").Value == curButtonPress.TriggerID).FirstOrDefault();
                    if (manualTrigger != null)
                    {
                        runningButtonValue = manualTrigger.Attribute("name").Value;
                    }
                    else
                    {
                        // Otherwise it is treated as an auto-trigger condition. If neither list
                        // has the id, the null name interpolates as empty and the line reads
                        // "AUTO-TRIGGER: ".
                        var autoTriggerValue = templateXML.Descendants("AutoTriggers").Elements("Condition").Where(node => node.Attribute("id").Value == curButtonPress.TriggerID).Select(node => node.Attribute("name").Value).FirstOrDefault();
                        runningButtonValue = $"AUTO-TRIGGER: {autoTriggerValue}";
                    }

                    // Each line is the formatted timestamp, a comma and space, the trigger label,
                    // then " was pushed." with a CRLF ending.
                    runningCSHRValue += $"{curButtonPress.Timestamp.ToString("MM/dd/yyyy,HH:mm:ss")}, {runningButtonValue} was pushed.\r\n";
                }

                // write the BA output
                using (var fw = new StreamWriter(Path.Combine(tmpName, "ButtonActivity.TXT"), false, Encoding.ASCII))
                {
                    fw.Write(runningCSHRValue);
                    fw.Flush();
                }

                // 6. clear memory
                runningCSHRValue = "";

                // 7. ZIP it all up
                CallarelDatabaseUpdate.LogMessage(dbUpdateLogFile, $"Event ID: {eventLogID} - Zipping the Legacy format event files.");
                // ZipFile.CreateFromDirectory throws if the zip already exists, so rerunning for
                // the same event is caught and logged below.
                ZipFile.CreateFromDirectory(tmpName, downloadFile);

                // 8. delete tmp directory
                if (Directory.Exists(tmpName)) Directory.Delete(tmpName, true);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the caller goes on with temp deletion and
                // counting.
                CallarelDatabaseUpdate.LogMessage(dbUpdateLogFile, $"ERROR building legacy data archive file for event {eventLogID}!:");
                CallarelDatabaseUpdate.LogMessage(dbUpdateLogFile, ex.ToString());
                checkConnection(conn);
            }
        } // END buildEventDataArchive_Legacy

        /// <summary>
        /// Finds the template output whose id matches and builds its CSV header. Columns are Date
        /// and Time, then Trigger Name for snapshot mode, then metaitem names by display order,
        /// then sensor names by display order, ending in CRLF. Example: snapshot mode, metaitem
        /// options Y (order 1, name Site) and X (order 2, name Depth), and one sensor named S1 give
        /// "Date,Time,Trigger Name,Site,Depth,S1". Returns null for both header and file name when
        /// no output matches.
        /// </summary>
        private static String genEventOutputLegacyHeaderLine(XElement templateXML, String outputID, String dbUpdateLogFile, int shipID, Dictionary<string, string> dataHubCategorySources, MySqlConnection conn, out String recommendedFileName)
        {
            string header = "";

            XElement outputs = templateXML.Element("Outputs");
            foreach (var curOutput in outputs.Elements("Output"))
            {
                if (curOutput.Attribute("id").Value != outputID) continue;

                recommendedFileName = $"{replaceInvalidFileNameChar(curOutput.Attribute("name").Value)}.tmp.ELG";
                header = $"Date,Time,";
                // The comparison is case-sensitive, so only the exact text "snapshot" adds the
                // column.
                if (curOutput.Attribute("mode").Value == "snapshot") header += "Trigger Name,";

                // int.Parse throws on a missing or non-numeric display-order, which ends the
                // archive for this event through the caller's catch.
                List<(int DisplayOrder, String Name)> validMetaItems = curOutput.Descendants("MetaItems").Elements("Option")
                    .Select(curMITL => (DisplayOrder: int.Parse(curMITL.Attribute("display-order").Value), curMITL.Value))
                    .ToList()
                    .OrderBy(mi => mi.DisplayOrder)
                    .ToList();

                if (validMetaItems.Any())
                {
                    // Each option's text is a metaitem id resolved to its template name. First
                    // throws if an id has no matching MetaItem.
                    header += String.Join(",", validMetaItems.OrderBy(curMITL => curMITL.DisplayOrder).Select(curMITL => templateXML.Descendants("MetaItems").Elements("MetaItem").Where(node => node.Attribute("id").Value == curMITL.Name).Select(node => node.Attribute("name").Value).First()).ToList());
                    // The trailing comma separates metaitems from sensors. With no sensors, the
                    // header ends in a comma.
                    header += ",";
                }

                // Each sensor option's id is turned into a display name, which may mean one
                // stored-procedure call per sensor.
                List<(int DisplayOrder, String Name)> validSensors = curOutput.Descendants("Sensors").Elements("Option")
                    .Select(curSTL => (DisplayOrder: int.Parse(curSTL.Attribute("display-order").Value), getSensorOrRDSName(curSTL.Value, shipID, dbUpdateLogFile, dataHubCategorySources, conn)))
                    .ToList()
                    .OrderBy(sensor => sensor.DisplayOrder)
                    .ToList();

                header += String.Join(",", validSensors.Select(curSTL => curSTL.Name));

                header += "\r\n";

                return header;
            }

            recommendedFileName = null;
            return null;
        }

        /// <summary>
        /// Resolves a source id to a display name. Category sources are looked up in the in-memory
        /// dictionary first. Other ids go to the get_sensor_name stored procedure, which returns
        /// XML whose first display_name element is used. Returns an empty string whenever no name
        /// can be found or the call fails, so callers never get null.
        /// </summary>
        private static String getSensorOrRDSName(String id, int shipID, String dbUpdateLogFile, Dictionary<string, string> dataHubCategorySources, MySqlConnection conn)
        {
            try
            {
                // The source could be in the dictionary of reference data sources
                if (dataHubCategorySources.TryGetValue(id, out string sensorOrRefSrcID))
                {
                    // The value returned is the category name stored against this hub source id.
                    return sensorOrRefSrcID;
                }

                // Otherwise get the sensor name from the configuration release history (the "source" could also be a data message or data field ID)
                using (MySqlCommand cmd = new MySqlCommand("get_sensor_name", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@ship_id_in", shipID);
                    cmd.Parameters["@ship_id_in"].Direction = ParameterDirection.Input;
                    cmd.Parameters.AddWithValue("@message_or_data_field_def_id", id);
                    cmd.Parameters["@message_or_data_field_def_id"].Direction = ParameterDirection.Input;

                    var sensorNameXMLStr = cmd.ExecuteScalar();

                    // A NULL result means the procedure found no match. If it returns no row at
                    // all, the value is null instead, and the string parse below throws, ending in
                    // the catch and an empty name.
                    if (DBNull.Value.Equals(sensorNameXMLStr))
                    {
                        CallarelDatabaseUpdate.LogMessage(dbUpdateLogFile, "WARN: No Sensor or Category Reference Data Source found in configuration release history for DataField/MessageDef/CatRefDataSource ID: " + id + "! Returning empty string for the sensor name.");
                        return "";
                    }

                    XDocument sensorName = XDocument.Parse((String)sensorNameXMLStr);
                    // First throws when the XML has no display_name element, which also lands in
                    // the catch.
                    return sensorName.Descendants("display_name").First().Value;
                }
            }
            catch (Exception ex)
            {
                CallarelDatabaseUpdate.LogMessage(dbUpdateLogFile, "ERROR in call to get_sensor_name made with DataField/MessageDef/CatRefDataSource ID: " + id + "! Returning empty string for the sensor name:");
                CallarelDatabaseUpdate.LogMessage(dbUpdateLogFile, ex.ToString());
                checkConnection(conn);
            }
            
            return "";
        }

        /// <summary>
        /// Builds one MetadataSensorDescription line for a metaitem, shaped by its type. For Sensor
        /// the line is name=label, where the label is the metaitem name when lock-label-to-name is
        /// exactly "True", otherwise the looked-up sensor name. For Summary it is
        /// name,src1,src2,src1,src2. Any other type gives name,lastValue.
        /// </summary>
        private static String genMSDValue(String miType, String miLastValue, String miName, XElement curMetaItemXML, XElement templateXML, int shipID, String dbUpdateLogFile, Dictionary<string, string> dataHubCategorySources, MySqlConnection conn)
        {
            String returnStr = "";

            if (miType == "Sensor")
            {
                XElement curSensor = curMetaItemXML.Element("SourceSensor");

                // The value passed in is replaced in this branch, so a sensor metaitem's recorded
                // value never reaches the MSD file.
                if (curSensor.Attribute("lock-label-to-name").Value == "True")
                {
                    miLastValue = miName;
                }
                else
                {
                    String curSensorSource = curSensor.Attribute("source-id").Value;
                    miLastValue = getSensorOrRDSName(curSensorSource, shipID, dbUpdateLogFile, dataHubCategorySources, conn);
                }

                returnStr += $"{miName}={miLastValue}\r\n";
            }
            else if (miType == "Summary")
            {
                // Both source attributes and source-type must exist on the metaitem element
                // itself, or this throws and the archive is not built.
                String sensorSource1 = curMetaItemXML.Attribute("source-id1").Value;
                String sensorSource2 = curMetaItemXML.Attribute("source-id2").Value;

                String sensorTypeStr = curMetaItemXML.Attribute("source-type").Value;

                if (sensorSource1 == Guid.Empty.ToString())  //not an isolated summary
                    sensorSource1 = "";
                else
                {
                    // The source-type decides how an id is resolved. MetaItem ids become template
                    // metaitem names, Sensor and Output ids go through getSensorOrRDSName, and any
                    // other type leaves the raw id text in the line.
                    if (sensorTypeStr == "MetaItem")
                    {
                        // First throws if the referenced metaitem id is not in the template.
                        sensorSource1 = templateXML.Element("MetaItems").Elements("MetaItem").Where(node => node.Attribute("id").Value == sensorSource1).Select(node => node.Attribute("name").Value).First();
                    }
                    else if (sensorTypeStr == "Sensor" || sensorTypeStr == "Output")
                    {
                       
                        sensorSource1 = getSensorOrRDSName(sensorSource1, shipID, dbUpdateLogFile, dataHubCategorySources, conn);
                    }
                }

                if (sensorSource2 == Guid.Empty.ToString())  //not an isolated summary
                    sensorSource2 = "";
                else
                {
                    if (sensorTypeStr == "MetaItem")
                    {
                        sensorSource2 = templateXML.Element("MetaItems").Elements("MetaItem").Where(node => node.Attribute("id").Value == sensorSource2).Select(node => node.Attribute("name").Value).First();
                    }
                    else if (sensorTypeStr == "Sensor" || sensorTypeStr == "Output")
                    {
                        sensorSource2 = getSensorOrRDSName(sensorSource2, shipID, dbUpdateLogFile, dataHubCategorySources, conn);
                    }
                }

                // Each source appears twice. With sources resolved to P and Q, the line reads
                // "name,P,Q,P,Q".
                returnStr += $"{miName},{sensorSource1},{sensorSource2},{sensorSource1},{sensorSource2}\r\n";
            }
            else
            {
                returnStr += $"{miName},{miLastValue}\r\n";
            }

            return returnStr;
        }

        /// <summary>
        /// Calls the delete_event_data stored procedure for one event, limited to temporary data. A
        /// failure is logged with a note to run it by hand, and the connection is reopened if
        /// needed so the caller can continue.
        /// </summary>
        private static void deleteTempEventData(String eventID, MySqlConnection conn, String logFile)
        {
            try
            {
                using (MySqlCommand cmdd = new MySqlCommand("delete_event_data", conn))
                {
                    cmdd.CommandTimeout = 7200; //2 hours
                    cmdd.CommandType = CommandType.StoredProcedure;
                    cmdd.Parameters.AddWithValue("@event_id_in", eventID);
                    cmdd.Parameters["@event_id_in"].Direction = ParameterDirection.Input;
                    cmdd.Parameters.AddWithValue("@temp_data_only", 1);  // Only need to delete the temp data if it's there
                    cmdd.Parameters["@temp_data_only"].Direction = ParameterDirection.Input;
                    cmdd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                CallarelDatabaseUpdate.LogMessage(logFile, "ERROR encountered calling delete_event_data to delete temp event data for event " + eventID + ". Execute manually to fix:");
                CallarelDatabaseUpdate.LogMessage(logFile, ex.ToString());
                checkConnection(conn);
            }
        }

        private static String replaceInvalidFileNameChar(String pathOrFilename)
        {
            // Splitting on every invalid character and rejoining with underscores replaces each
            // one. Runs are not collapsed, so "A//B" becomes "A__B" and "A:B" becomes "A_B".
            return String.Join("_", pathOrFilename.Split(Path.GetInvalidFileNameChars()));
        }

        /// <summary>
        /// Reads "update.my.ini" from the current working directory. For lines starting with host,
        /// user or password, it takes the text between the first two single quotes, so host = 'db1'
        /// gives db1. A later matching line overrides an earlier one. The database name is fixed.
        /// </summary>
        private static String getMySqlConnectionString(out String targetHost)
        {
            string updateFile = "update.my.ini";

            targetHost = "";
            string sUser = "";
            string sPass = "";
            string lnCurrent = "";
            using (var rdr = new StreamReader(updateFile))
            {
                // Loops until ReadLine returns null at end of file.
                while ((lnCurrent = rdr.ReadLine()) is object)
                {
                    // StartsWith is a plain prefix test, so any line beginning with these letters,
                    // such as "hostname", is parsed too.
                    if (lnCurrent.StartsWith("host"))
                    {
                        targetHost = lnCurrent.Substring(lnCurrent.IndexOf("'") + 1);
                        // A matching line without a closing quote makes Substring throw, aborting
                        // the run through the caller's outer catch.
                        targetHost = targetHost.Substring(0, targetHost.IndexOf("'"));
                    }
                    if (lnCurrent.StartsWith("user"))
                    {
                        sUser = lnCurrent.Substring(lnCurrent.IndexOf("'") + 1);
                        sUser = sUser.Substring(0, sUser.IndexOf("'"));
                    }
                    if (lnCurrent.StartsWith("password"))
                    {
                        sPass = lnCurrent.Substring(lnCurrent.IndexOf("'") + 1);
                        sPass = sPass.Substring(0, sPass.IndexOf("'"));
                    }    
                }
            }

            // The builder escapes the values, so quotes or semicolons in them cannot break the
            // string format.
            var connStringBuilder = new MySqlConnectionStringBuilder();
            connStringBuilder.Server = targetHost;
            connStringBuilder.Database = "callarel";
            connStringBuilder.UserID = sUser;
            connStringBuilder.Password = sPass;

            String connString = connStringBuilder.ToString();
            return connString;
        }

        private static String getscsRootFolder(MySqlConnection conn)
        {
            string query = "SELECT setting_value FROM app_settings WHERE setting_key = 'DefaultCALLARELFolder';";
            using (MySqlCommand cmd = new MySqlCommand(query, conn))
            {
                // Returns null when no matching setting row exists.
                return (string)cmd.ExecuteScalar();
            }
        }
        private static int getCurrentShipID(MySqlConnection conn)
        {
            string query = "SELECT setting_value FROM app_settings WHERE setting_key = 'CurrentShipID';";
            using (MySqlCommand cmd = new MySqlCommand(query, conn))
            {
                // Throws when the setting is missing or not an integer. Callers reach this inside
                // their own try blocks.
                return int.Parse((String)cmd.ExecuteScalar());
            }
        }

        private static void checkConnection(MySqlConnection conn)
        {
            // Only a Closed connection is reopened. Any other state, such as Broken, is left as
            // is, so later commands may keep failing.
            if (conn.State == ConnectionState.Closed)
            {
                conn.Open();
            }
        }
    }
}
