/*
 * The repository part removes event data through a stored procedure and files on disk, and returns
 * an ended event's compiled data as zip bytes. It also writes output rows into the compiled XML
 * and turns that XML into the legacy archive. The result XML and the legacy zip are both found by
 * event ID through shared path helpers. The legacy zip has to be built from the compiled XML
 * before GetEventDataAsZip can serve the "legacy" format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using CALLAREL.CFEModel.Models;
using CALLAREL.Common.Interfaces;
using CALLAREL.LORRAZO.DAL;
using MySql.Data.MySqlClient;

namespace CALLAREL.EventLoggerRepositories
{
    /// <summary>
    /// The mode attribute of a template's Output element.
    /// </summary>
    internal enum OutputMode { snapshot, continuous }

    public partial class EventLoggerRepository_MySQL : IEventLoggerRepository, IDisposable, ICleanupData
    {
        /// <summary>
        /// Removes the event's running data (meta item and output values). Unless tempOnly, its
        /// triggers, diagnostics, the event itself and its compiled files go too.
        /// </summary>
        public bool DeleteEventData(Guid eventID, bool tempOnly = true)
        {
            // Any database or file error is logged and turned into false; nothing is rethrown.
            try
            {
                using (var ctx = new callarelEntities())
                {
                    // The procedure may run for up to 7200 seconds, that is two hours.
                    ctx.Database.CommandTimeout = 7200;
                    ctx.Database.ExecuteSqlCommand("CALL delete_event_data(@event_id_in, @temp_data_only)",
                        new MySqlParameter("event_id_in", eventID.ToString()), new MySqlParameter("temp_data_only", tempOnly));
                }

                // Files go only on a full delete; missing files are skipped.
                if (!tempOnly)
                {
                    foreach (var curFile in new[] { getEventResultXmlFileFullName(eventID), getLegacyArchiveFileFullName(eventID) })
                        if (File.Exists(curFile))
                            File.Delete(curFile);
                }
                _logger.Info("Deleted {0} data of event {1}", tempOnly ? "temporary" : "all", eventID);
                return true;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error in call to DeleteEventData made for eventID {0}", eventID);
                return false;
            }
        }

        /// <summary>
        /// The compiled data of an ended event as a zip: "legacy" gives the legacy archive, "netcdf"
        /// the NetCDF file, any other format the compiled XML. Null when the event is not found.
        /// </summary>
        public byte[] GetEventDataAsZip(Guid eventID, string format, out string eventName, out DateTime startTime)
        {
            // The out values must be set before the not-found return below.
            eventName = null;
            startTime = DateTime.MinValue;

            using (var ctx = new callarelEntities())
            {
                var evt = ctx.event_data_store.FirstOrDefault(e => e.event_id == eventID);
                if (evt == null)
                {
                    _logger.Warn("Call to GetEventDataAsZip made for eventID {0}, but no event found by that ID", eventID);
                    return null;
                }
                startTime = evt.started;
                // An event whose template is gone keeps eventName null.
                eventName = ctx.template.Where(t => t.template_id == evt.template_id).Select(t => t.template_name).FirstOrDefault();

                // The stored legacy archive is already a zip and is returned as it is read. Unlike
                // DeleteEventData, file errors here reach the caller.
                if (string.Equals(format, "legacy", StringComparison.OrdinalIgnoreCase))
                    return File.ReadAllBytes(getLegacyArchiveFileFullName(eventID));
                if (string.Equals(format, "netcdf", StringComparison.OrdinalIgnoreCase))
                    return buildEventFile_NetCDF(ctx, getEventResultXmlDoc(eventID));

                using (var stream = new MemoryStream())
                {
                    // leaveOpen is true so the stream outlives the archive. Disposing the archive
                    // first writes the zip's central directory, which ToArray needs.
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true, Encoding.UTF8))
                        archive.CreateEntryFromFile(getEventResultXmlFileFullName(eventID), $"{replaceInvalidFileNameChar(eventName ?? eventID.ToString())}.xml");
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Writes one DataItem per output row, in row order and a chunk at a time, inside the
        /// Output element the caller has opened.
        /// </summary>
        private void processOutputData(Guid eventID, Guid outputID, XmlWriter writer)
        {
            // Each chunk gives an ID range plus a Skip/Take window inside it, so a large output is
            // never loaded at once.
            foreach (var curChunk in getOutputDataChunks(eventID, outputID, _outputDataChunkSize))
            {
                // A new context per chunk, with untracked rows, keeps each query's entities
                // short-lived.
                using (var ctx = new callarelEntities())
                {
                    ctx.Database.CommandTimeout = 300;
                    var rows = ctx.event_output_value.AsNoTracking()
                        .Where(o => o.event_id == eventID && o.event_output_id == outputID && o.event_output_value_id >= curChunk.StartId && o.event_output_value_id <= curChunk.EndId)
                        .OrderBy(o => o.event_output_value_id).Skip(curChunk.Skip).Take(curChunk.Take).ToList();

                    foreach (var curRow in rows)
                    {
                        writer.WriteStartElement("DataItem");
                        writer.WriteAttributeString("timestamp", XmlHelpers.GetXmlDateTimeString(curRow.timestamp));
                        // The value is encoded by XmlHelpers and then written raw, so the writer
                        // does not escape it a second time.
                        writer.WriteRaw(XmlHelpers.XmlEncode(curRow.value));
                        writer.WriteEndElement();
                    }
                }
                // Flushing after each chunk pushes that chunk's XML out before the next query.
                writer.Flush();
            }
        }

        /// <summary>
        /// Builds "&lt;eventID&gt;.legacy.zip" beside the compiled XML: one ELG file per output of
        /// the template, the HDR file of last meta item values, MetadataSensorDescription.CSV and
        /// ButtonActivity.TXT.
        /// </summary>
        private void BuildEventDataArchive_Legacy(string xmlPath)
        {
            var archivedXML = XDocument.Load(xmlPath);
            // First throws when the XML lacks EventTemplate or EventData, which ends the build.
            var templateXML = archivedXML.Descendants("EventTemplate").First();
            var eventData = archivedXML.Descendants("EventData").First();
            var eventID = Guid.Parse(archivedXML.Root.Attribute("event-id").Value);

            _logger.Info("Event ID: {0} - {1}", eventID, "Building the Legacy Format event files.");

            // FileMode.Create overwrites an archive left from an earlier build.
            using (var zipFile = new FileStream(getLegacyArchiveFileFullName(eventID), FileMode.Create))
            using (var archive = new ZipArchive(zipFile, ZipArchiveMode.Create))
            {
                // 1. ELG files
                foreach (var output in templateXML.Element("Outputs").Elements("Output"))
                {
                    string outputID = output.Attribute("id").Value;
                    // The header line and the ELG file name both come from the template's
                    // description of this output.
                    string headerLine = genEventOutputLegacyHeaderLine(templateXML, outputID, out string fileName);
                    // For example, a DataItem holding 12.5 becomes "MM/dd/yyyy,HH:mm:ss,12.5"
                    // followed by CRLF, after sorting by timestamp.
                    var rows = eventData.Descendants("Outputs").Elements("Output").Where(o => o.Attribute("output-id").Value == outputID).Elements("DataItem")
                        .Select(d => new { Timestamp = XmlHelpers.ParseXmlDateTimeString(d.Attribute("timestamp").Value), Data = d.Value })
                        .OrderBy(d => d.Timestamp)
                        .Select(d => $"{d.Timestamp.ToString("MM/dd/yyyy,HH:mm:ss")},{d.Data}\r\n");
                    writeArchiveEntry(archive, fileName, headerLine + string.Concat(rows));
                }

                // 2. HDR and MSD files
                var hdr = new StringBuilder();
                // The CSV starts with its column header; genMSDValue adds one part per meta item.
                var msd = new StringBuilder("Header Name, Equipment Name,\r\n");
                foreach (var mi in templateXML.Descendants("MetaItems").Elements("MetaItem"))
                {
                    string miID = mi.Attribute("id").Value;
                    string miName = mi.Attribute("name").Value;
                    // Only the latest recorded value of each meta item is kept; an item never
                    // recorded gets an empty string.
                    string lastValue = eventData.Descendants("MetaItems").Elements("MetaItem").Where(d => d.Attribute("metaitem-id").Value == miID)
                        .OrderBy(d => XmlHelpers.ParseXmlDateTimeString(d.Attribute("timestamp").Value)).LastOrDefault()?.Value ?? "";
                    hdr.Append($"{miName}={lastValue}\r\n");
                    msd.Append(genMSDValue(mi.Attribute("type").Value, lastValue, miName, mi, templateXML));
                }
                // The HDR file holds one name=value line per template meta item.
                writeArchiveEntry(archive, $"{replaceInvalidFileNameChar(templateXML.Attribute("name").Value)}.HDR", hdr.ToString());
                writeArchiveEntry(archive, "MetadataSensorDescription.CSV", msd.ToString());

                // 3. BA file: manual triggers by name, everything else as an auto trigger
                var buttonActivity = new StringBuilder();
                // Presses are written in timestamp order, whatever their order in the XML.
                foreach (var curPress in eventData.Descendants("Triggers").Elements("Trigger").OrderBy(t => XmlHelpers.ParseXmlDateTimeString(t.Attribute("timestamp").Value)))
                {
                    string triggerID = curPress.Attribute("trigger-id").Value;
                    // If the ID matches neither a manual trigger nor an auto-trigger condition,
                    // the concatenation with null leaves just "AUTO-TRIGGER: ".
                    string name = templateXML.Descendants("ManualTriggers").Elements("ManualTrigger").Where(t => t.Attribute("id").Value == triggerID).Select(t => t.Attribute("name").Value).FirstOrDefault()
                        ?? "AUTO-TRIGGER: " + templateXML.Descendants("AutoTriggers").Elements("Condition").Where(t => t.Attribute("id").Value == triggerID).Select(t => t.Attribute("name").Value).FirstOrDefault();
                    buttonActivity.Append($"{XmlHelpers.ParseXmlDateTimeString(curPress.Attribute("timestamp").Value).ToString("MM/dd/yyyy,HH:mm:ss")}, {name} was pushed.\r\n");
                }
                writeArchiveEntry(archive, "ButtonActivity.TXT", buttonActivity.ToString());
            }
        }

        private static void writeArchiveEntry(ZipArchive archive, string name, string text)
        {
            // ASCII encoding writes any non-ASCII character as '?'.
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open(), Encoding.ASCII))
                writer.Write(text);
        }
    }
}
