/*
 * Reads an event's captured output rows for export, builds legacy CSV-style header and meta item
 * lines from the event's template XML, resolves sensor and data source ids to names, finds
 * completed-event files on disk, and purges old events. GetEventRunOutputData prefers the compiled
 * XML from GetEventDataCached. It falls back to the database only for events that have not ended,
 * and that path calls genEventOutputLegacyHeaderLine, which calls getSensorOrRDSName once per
 * sensor column. Completed-event file paths are built from _completedEventDataFolder and the event
 * GUID. CleanupDataPriorTo runs on a pool thread and hands each old event to DeleteEventData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using RENVARIA.Common.Extensions;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.Common.Interfaces;
using CALLAREL.EventModel;
using CALLAREL.EventModel.WCF;
using CALLAREL.Exceptions;
using CALLAREL.Parsing.Observations;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.TemplateManagerModel.ViewModels.Common;
using CALLAREL.TemplateManagerModel.ViewModels.Events;
using CALLAREL.TemplateManagerModel.TemplateModels;
using NLog;

namespace CALLAREL.EventLoggerRepositories
{
    public partial class EventLoggerRepository_MySQL : IEventLoggerRepository, ICleanupData
    {
        /// <summary>
        /// Returns one string per line. On any exception the error is logged and the rows gathered
        /// so far are returned, so a failure can look like an empty output. recommendedFileName is
        /// set only on the database path.
        /// </summary>
        public IEnumerable<string> GetEventRunOutputData(Guid eventID, Guid outputID, out string recommendedFileName, bool includeHeaderLine = false)
        {
            var rows = new List<string>();
            recommendedFileName = null;

            try
            {
                var ed = GetEventDataCached(eventID);

                if (ed == null)
                {
                    //get the captured output data from the database
                    using var ctx = new callarelEntities();
                    var e = ctx.event_data_store.FirstOrDefault(curEvent => curEvent.event_id == eventID);

                    // Only a still-running event is read here, so an ended event with no cached
                    // data yields an empty list. Database rows use MM/dd/yyyy,HH:mm:ss,value,
                    // which lines up with the header's Date,Time columns.
                    if (!e.ended.HasValue)
                    {
                        var tempXML = XDocument.Parse(e.template_value).Descendants("EventTemplate").FirstOrDefault();
                        // Trim removes the trailing \r\n that the header builder appends, because
                        // each list item is already one line.
                        rows.Add(genEventOutputLegacyHeaderLine(tempXML, outputID.ToString(), out string fn).Trim());
                        recommendedFileName = fn;


                        foreach (var curOR in ctx.event_output_value.Where(o => o.event_id == eventID && o.event_output_id == outputID).ToList())
                            rows.Add(curOR.timestamp.ToString("MM/dd/yyyy,HH:mm:ss") + "," + curOR.value);
                    }
                }
                else
                {
                    // Cached path: uses the Output under the first EventData whose output-id
                    // matches. Each DataItem becomes "timestamp : value", a different layout from
                    // the database rows, and no header is added.
                    var segments = ed.Descendants("EventData").FirstOrDefault().Descendants("Output").Where(o => o.Attribute("output-id").Value == outputID.ToString()).FirstOrDefault();

                    if (segments != null)
                    {
                        foreach (var curDataItem in segments.Descendants("DataItem").ToList())
                            rows.Add(curDataItem.Attribute("timestamp").Value + " : " + curDataItem.Value);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error gathering event run output lines of data!");
            }

            return rows;
        }

        /// <summary>
        /// An unknown event id reports false instead of throwing.
        /// </summary>
        public bool IsDataCompilationUnderway(Guid eventID)
        {
            using var ctx = new callarelEntities();
            var ev = ctx.event_data_store.FirstOrDefault(ev => ev.event_id == eventID);

            if (ev != null)
                return ev.is_data_compilation_underway;

            return false;
        }

        public bool EventResultDataFilesExist(Guid eventID)
        {
            return eventResultXmlFileExists(eventID, includeLegacyArchive: true);
        }

        /// <summary>
        /// Builds the header for the first Output whose id matches. Columns run Date, Time, Trigger
        /// Name (snapshot outputs only), then meta item names and then sensor names, each group
        /// sorted by display-order. For example, meta items Depth (order 2) and Site (order 1) plus
        /// sensor Temp on a non-snapshot output give "Date,Time,Site,Depth,Temp\r\n". If no Output
        /// matches, the result and recommendedFileName are both null.
        /// </summary>
        private string genEventOutputLegacyHeaderLine(XElement templateXML, string outputID, out string recommendedFileName)
        {
            var toReturn = "";

            XElement outputs = templateXML.Element("Outputs");

            foreach (var curOutput in outputs.Elements("Output"))
            {
                if (curOutput.Attribute("id").Value != outputID)
                    continue;

                // The file name is the output's name attribute passed through
                // replaceInvalidFileNameChar, with .tmp.ELG appended.
                recommendedFileName = $"{replaceInvalidFileNameChar(curOutput.Attribute("name").Value)}.tmp.ELG";
                toReturn = string.Format($"Date,Time,");

                //tack on "Trigger Name" as a second column for snapshot outputs
                if (curOutput.Attribute("mode").Value == OutputMode.snapshot.ToString()) toReturn += $"Trigger Name,";

                var miOptionsForHeaderLine = curOutput.Descendants("MetaItems").Elements("Option").Select(
                        curMITL => new
                        {
                            displayOrder = int.Parse(curMITL.Attribute("display-order").Value),
                            metaItemID = curMITL.Value,
                        })
                        .OrderBy(mi => mi.displayOrder).ToList();

                if (miOptionsForHeaderLine.Any())
                {
                    // Each meta item option holds a MetaItem id, and its column title is the name
                    // of the matching MetaItem anywhere in the template. First throws if none
                    // matches. The trailing comma is added only when meta item columns exist.
                    toReturn += string.Join(",", miOptionsForHeaderLine.OrderBy(curMITL => curMITL.displayOrder).Select(curMITL => templateXML.Descendants("MetaItems").Elements("MetaItem").Where(node => node.Attribute("id").Value == curMITL.metaItemID).Select(node => node.Attribute("name").Value).First()).ToList());
                    toReturn += ",";
                }

                //loop through EACH selected Sensor for the current output and display its name
                var sensorOptionsForHeaderLine = curOutput.Descendants("Sensors").Elements("Option").Select(
                    curSTL => new
                    {
                        displayOrder = int.Parse(curSTL.Attribute("display-order").Value),
                        sensorName = getSensorOrRDSName(curSTL.Value),
                    })
                    .OrderBy(sensor => sensor.displayOrder).ToList();

                // Each sensor title comes from a separate getSensorOrRDSName call, which can query
                // the database. An unresolved sensor gives an empty title.
                toReturn += string.Join(",", sensorOptionsForHeaderLine.Select(curSTL => curSTL.sensorName).ToList());

                toReturn += "\r\n";

                return toReturn;
            }

            recommendedFileName = null;
            return null;
        }

        /// <summary>
        /// Formats one meta item line by type. Sensor items give "name=label", where the label is
        /// the item name when lock-label-to-name is True and otherwise the source sensor's name.
        /// Summary items give "name,src1,src2,src1,src2". Any other type gives "name,lastValue".
        /// Every line ends in \r\n.
        /// </summary>
        private string genMSDValue(string miType, string miLastValue, string miName, XElement curMetaItemXML, XElement templateXML)
        {
            var toReturn = "";
            if (miType == "Sensor")
            {
                var curSourceSensorXML = curMetaItemXML.Element("SourceSensor");
                if (curSourceSensorXML.Attribute("lock-label-to-name").Value == "True") miLastValue = miName;
                else
                {
                    var sensorSource = curSourceSensorXML.Attribute("source-id").Value;
                    miLastValue = getSensorOrRDSName(sensorSource);
                }

                toReturn += string.Format("{0}={1}\r\n", miName, miLastValue);
            }
            else if (miType == "Summary")
            {
                var sensorSource1 = curMetaItemXML.Attribute("source-id1").Value;
                var sensorSource2 = curMetaItemXML.Attribute("source-id2").Value;
                var sensorSourceType = curMetaItemXML.Attribute("source-type").Value;

                // A Guid.Empty source becomes an empty field. Otherwise, source-type decides how
                // the id is turned into a name.
                if (sensorSource1 == Guid.Empty.ToString()) sensorSource1 = "";
                else
                {
                    // MetaItem sources are looked up among the template's direct MetaItems
                    // children. Sensor and Output sources go through getSensorOrRDSName. Any other
                    // source-type leaves the raw id in place.
                    if (sensorSourceType == SummaryMetaItemViewModel.SummaryMetaItemSource.MetaItem.ToString()) sensorSource1 = templateXML.Element("MetaItems").Elements("MetaItem").Where(node => node.Attribute("id").Value == sensorSource1).Select(node => node.Attribute("name").Value).First();
                    else if (sensorSourceType == SummaryMetaItemViewModel.SummaryMetaItemSource.Sensor.ToString() || sensorSourceType == SummaryMetaItemViewModel.SummaryMetaItemSource.Output.ToString()) sensorSource1 = getSensorOrRDSName(sensorSource1);
                }

                if (sensorSource2 == Guid.Empty.ToString()) sensorSource2 = "";
                else
                {
                    if (sensorSourceType == SummaryMetaItemViewModel.SummaryMetaItemSource.MetaItem.ToString()) sensorSource2 = templateXML.Element("MetaItems").Elements("MetaItem").Where(node => node.Attribute("id").Value == sensorSource2).Select(node => node.Attribute("name").Value).First();
                    else if (sensorSourceType == SummaryMetaItemViewModel.SummaryMetaItemSource.Sensor.ToString() || sensorSourceType == SummaryMetaItemViewModel.SummaryMetaItemSource.Output.ToString()) sensorSource2 = getSensorOrRDSName(sensorSource2);
                }

                toReturn += $"{miName},{sensorSource1},{sensorSource2},{sensorSource1},{sensorSource2}\r\n";
            }
            else
            {
                toReturn += string.Format("{0},{1}\r\n", miName, miLastValue);
            }

            return toReturn;
        }

        /// <summary>
        /// Tries ReferenceModel's DataHubCategorySources first, then the configuration release
        /// history via get_sensor_name for _shipID. displayName chooses the display_name element
        /// over name. Returns "" when nothing is found, and also on any exception, such as an id
        /// that is not a GUID or more than one history row.
        /// </summary>
        private string getSensorOrRDSName(string id, bool displayName = true)
        {
            //figure out if ID is a shared data category datafield or message def source
            try
            {
                if (ReferenceModel.Instance.DataHubCategorySources.TryGetValue(Guid.Parse(id), out DataFieldCatModel rds))
                    return rds.Name;

                var sensorXMLAtTimeOfEvent = "";

                using var ctx = new callarelEntities();
                //check the config release history for the sensor or category reference data source
                //and get its name from there
                sensorXMLAtTimeOfEvent = ctx.get_sensor_name(_shipID, id).SingleOrDefault();

                if (sensorXMLAtTimeOfEvent == null)
                {
                    _logger.Warn("No Sensor or Category Reference Data Source found in configuration release history for DataField/MessageDef/CatRefDataSource ID: {0}! Returning empty string for the sensor name.", id);
                    return "";
                }

                var sensorXDoc = XDocument.Parse(sensorXMLAtTimeOfEvent);

                if (displayName) return sensorXDoc.Descendants("display_name").First().Value;
                return sensorXDoc.Descendants("name").First().Value;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to get_sensor_name made with DataField/MessageDef/CatRefDataSource ID: {0}! Returning empty string for the sensor name.", id);
            }

            return "";
        }

        #region Private event output data retrieval and preparation methods

        private string getEventResultXmlFileFullName(Guid eventID)
        {
            return Path.Combine(_completedEventDataFolder, $"{eventID}.xml");
        }

        private string getLegacyArchiveFileFullName(Guid eventID)
        {
            return Path.Combine(_completedEventDataFolder, $"{eventID}.legacy.zip");
        }

        /// <summary>
        /// With includeLegacyArchive, both {id}.xml and {id}.legacy.zip must exist. Otherwise only
        /// the XML file is checked.
        /// </summary>
        private bool eventResultXmlFileExists(Guid eventID, bool includeLegacyArchive)
        {
            if (includeLegacyArchive) return File.Exists(getEventResultXmlFileFullName(eventID)) && File.Exists(getLegacyArchiveFileFullName(eventID));

            return File.Exists(getEventResultXmlFileFullName(eventID));
        }

        private XDocument getEventResultXmlDoc(Guid eventID)
        {
            var path = getEventResultXmlFileFullName(eventID);
            // Loads the whole document into memory, unlike getEventResultElements, which streams.
            var toReturn = XDocument.Load(path);

            return toReturn;
        }

        /// <summary>
        /// Lazily streams every element with the given name from the result XML, so the file stays
        /// open until enumeration ends or the enumerator is disposed. Matches are found at any
        /// depth, but a match nested inside another match is not yielded on its own.
        /// </summary>
        private IEnumerable<XElement> getEventResultElements(Guid eventID, string elementName)
        {
            var xmlFile = getEventResultXmlFileFullName(eventID);

            using var reader = System.Xml.XmlReader.Create(xmlFile);

            reader.MoveToContent();
            // MoveToContent stops on the root element. This Read steps past the root's start tag,
            // so the root is never yielded even if its name matches.
            reader.Read();

            while (!reader.EOF)
            {
                if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.Name.Equals(elementName))
                {
                    // ReadFrom consumes the whole element and leaves the reader on the next node.
                    // An extra Read here would skip an adjacent sibling.
                    var element = System.Xml.Linq.XNode.ReadFrom(reader) as System.Xml.Linq.XElement;
                    yield return element;
                }
                else
                {
                    reader.Read();
                }
            }
        }

        #endregion

        #region Disposal
        /// <summary>
        /// Nothing to release, because each method opens and disposes its own callarelEntities
        /// context.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion

        #region ICleanupData Members

        /// <summary>
        /// Only ended events with ended strictly before cutoffDate are selected, so an event ending
        /// exactly at the cutoff is kept. The ids are collected and the context is closed before
        /// any deletion starts. The loop runs on regardless of DeleteEventData's result. An
        /// exception stops the loop, is logged and returns false, and earlier deletions stay in
        /// place.
        /// </summary>
        public async Task<bool> CleanupDataPriorTo(DateTime cutoffDate)
        {
            return await Task.Run(() =>
            {
                try
                {
                    var eventIDsPriorToCutoff = new List<Guid>();

                    using (var db = new callarelEntities())
                    {
                        eventIDsPriorToCutoff = db.event_data_store.Where(e => e.ended != null && e.ended.Value < cutoffDate).Select(e => e.event_id).ToList();
                    }

                    //delete records for each event (files and DB records)
                    foreach (var curEventID in eventIDsPriorToCutoff)
                    {
                        DeleteEventData(curEventID, tempOnly: false);
                    }

                    return true;
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error in call to EventLoggerRepository_MySQL.CleanupDataPriorTo");
                    return false;
                }
            });
        }

        #endregion
    }
}
