/*
 * Reads and deletes QAQC quality-log data. Each query method opens its own callarelEntities
 * context and turns Guid lists into a quoted, comma-joined string for the database function it
 * calls. It materializes the rows before the context is disposed. On any exception it logs and
 * returns an empty sequence, or false for the delete. The time-source history also pulls quality
 * definitions from the injected definition repository and runs each row through a MessageParser
 * built from that definition. Open and Close manage a separate MySqlConnection, built in the
 * constructor from the entity connection string, which none of the query methods use.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using MySql.Data.MySqlClient;
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.QAQCModel;
using CALLAREL.QAQCModel.Definitions;
using CALLAREL.QAQCModel.Logging;
using CALLAREL.QAQCDataRepositories.Interfaces;
using CALLAREL.QAQCDefinitionRepositories.Interfaces;
using CALLAREL.AppSettingsRepositories;

namespace CALLAREL.QAQCDataRepositories
{
    public class QAQCMonitorRepository : IQAQCMonitorRepository
    {
        private readonly IDeviceConfigurationRepository _cfgRepo;
        private readonly IQAQCDefinitionRepository _qaqcRepository;
        private readonly IAppSettingsRepository _appSettingsRepo;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly char[] _splitChar = new[] { ',' };

        #region DB Access 

        /// <summary>
        /// Plain MySQL connection string cut out of the entity connection string in the
        /// constructor.
        /// </summary>
        private readonly string _dbConnStr;
        /// <summary>
        /// Null until Open runs, so Open must be called before Close, since Close dereferences it.
        /// </summary>
        private MySqlConnection _dbConnection;
        /// <summary>
        /// Each call creates and opens a new connection object from _dbConnStr.
        /// </summary>
        public void Open()
        {
            _dbConnection = new MySqlConnection(_dbConnStr);
            _dbConnection.Open();
        }
        public void Close()
        {
            _dbConnection.Close();
        }

        #endregion

        private readonly int _shipID = -1;
        public QAQCMonitorRepository(IDeviceConfigurationRepository cfgRepo, IAppSettingsRepository appSettingsRepo, IQAQCDefinitionRepository qaqcRepository)
        {
            _cfgRepo = cfgRepo;
            _appSettingsRepo = appSettingsRepo;
            _shipID = appSettingsRepo.GetCurrentShipID();
            _qaqcRepository = qaqcRepository;

            // Reading the connection string throws here if no "callarelEntities" entry is
            // configured, so construction fails.
            var callarelEntityConn = ConfigurationManager.ConnectionStrings["callarelEntities"].ConnectionString;
            // The marker "provider connection string=" is 27 characters, so +28 also skips the
            // opening quote. For example, a string ending in provider connection
            // string="server=db;database=x" leaves server=db;database=x" here. If the marker is
            // absent, IndexOf gives -1 and the cut starts at index 27.
            _dbConnStr = callarelEntityConn.Substring(callarelEntityConn.IndexOf("provider connection string=", StringComparison.Ordinal) + 28);
            // Drops the last character, the closing quote that follows the provider string,
            // leaving server=db;database=x.
            _dbConnStr = _dbConnStr.Substring(0, _dbConnStr.Length - 1);
        }

        /// <summary>
        /// Maps each row of the per-definition summary into a QualityLog. On failure it logs and
        /// returns an empty sequence instead of throwing.
        /// </summary>
        public IEnumerable<QualityLog> GetQualityDefinitionSummary(DateTime cutoffDate,
            IEnumerable<Guid> qualityDefinitionsToIgnore)
        {
            var allRows = new List<QualityLog>();
            // Two Guids become "'g1','g2'"; null or none becomes "" because no wildcard is
            // requested.
            var ids = enumerableGuidToStringArray(qualityDefinitionsToIgnore);
            _logger.Trace("Call to GetQualityDefinitionSummary made with cut off of {0} and ignoring [{1}]",
                cutoffDate, ids);
            try
            {
                using (callarelEntities cfeEntities = new callarelEntities())
                {
                    var rows = cfeEntities.get_qaqc_summary_by_definition(cutoffDate, ids);
                    // ToList inside the using forces the query to run while the context is still
                    // open. A lazy sequence returned past the disposal could not be enumerated.
                    allRows = rows.Select(e => new QualityLog(e)).ToList();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to GetQaQcSummary made with cut off of {0} ignoring [{1}]",
                    cutoffDate, ids);
                return Enumerable.Empty<QualityLog>();
            }

            return allRows;
        }

        #region QAQC Monitor

        /// <summary>
        /// Passes the cutoff unchanged and returns the database rows as they come, with an empty
        /// sequence if anything throws.
        /// </summary>
        public IEnumerable<get_qaqc_summary_result_entity> GetQaQcSummary(DateTime cutoffDate, IEnumerable<Guid> qualityDefinitionsToIgnore)
        {
            var ids = enumerableGuidToStringArray(qualityDefinitionsToIgnore);
            _logger.Trace("Call to GetQaQcSummary made with cut off of {0} and ignoring [{1}]",
                cutoffDate, ids);
            try
            {
                using (callarelEntities cfeEntities = new callarelEntities())
                {
                    var rows = cfeEntities.get_qaqc_summary(cutoffDate, ids);
                    // Materialized inside the using for the same reason as the per-definition
                    // summary: the context is disposed on return.
                    return rows.ToList();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to GetQaQcSummary made with cut off of {0} ignoring [{1}]",
                    cutoffDate, ids);
            }

            return Enumerable.Empty<get_qaqc_summary_result_entity>();
        }

        public IEnumerable<get_qaqc_for_message_result_entity> GetQaQcForMessage(DateTime cutoffDate,
            IEnumerable<Guid> qualityDefinitionsToIgnore, Guid messageDefID)
        {
            var ids = enumerableGuidToStringArray(qualityDefinitionsToIgnore);
            _logger.Trace("Call to GetQaQcForMessage made with cut off of {0} and ignoring [{1}] for Messages: [{2}]",
                cutoffDate, ids, messageDefID);
            try
            {
                using (callarelEntities cfeEntities = new callarelEntities())
                {
                    // Only this query converts the cutoff to UTC first. The single message ID is
                    // wrapped in an array so it gets the same quoted form, '<guid>', as the ignore
                    // list.
                    var rows = cfeEntities.get_qaqc_for_message(cutoffDate.ToUniversalTime(), ids, enumerableGuidToStringArray(new[] { messageDefID }), null);
                    return rows.ToList();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex,
                    "Error in call to GetQaQcForMessage made with cut off of {0} ignoring [{1}] for Messages: [{2}]",
                    cutoffDate, ids, messageDefID);
            }

            return Enumerable.Empty<get_qaqc_for_message_result_entity>();
        }

        #region Time Source Charting
        /// <summary>
        /// Builds chart points of time offset per time-source definition. Rows are sorted by
        /// display name, then timestamp. The first row of each new definition ID looks up its
        /// definition and records a series. Each row is then parsed with the current definition,
        /// and its second parsed value becomes the point's TimeSpan. Only rows whose value parses
        /// as a double produce a point. Any exception discards all points gathered so far and
        /// returns an empty sequence.
        /// </summary>
        public IEnumerable<TimeServerSeriesDatum> GetTimeSourceHistory(DateTime cutoffDate,
            IEnumerable<Guid> qualityDefinitionsToIgnore)
        {
            var series = new Dictionary<Guid, TimeServerSeries>();
            var ids = enumerableGuidToStringArray(qualityDefinitionsToIgnore);
            _logger.Trace("Call to GetQaQcHistoryForMessage made with cut off of {0} and ignoring [{1}] for Messages: [{2}]",
                cutoffDate, ids);
            try
            {
                using (callarelEntities cfeEntities = new callarelEntities())
                {
                    var resultData = new List<TimeServerSeriesDatum>();

                    var rows = cfeEntities.get_qaqc_timeserver_history(cutoffDate, ids)
                        .OrderBy(q => q.display_name)
                        .ThenBy(q => q.timestamp).ToList();
                    // qd and fields are only replaced when a new definition ID appears. Later rows
                    // of an already-seen ID reuse whatever was set last, and the display_name sort
                    // keeps rows sharing a display name together.
                    var qd = new QualityDefinition();
                    var fields = new QualityDatafield[1];
                    foreach (var row in rows)
                    {
                        Guid? id = row.quality_definition_id;

                        if (row.quality_definition_id != null)
                        {
                            var tsValue = row.data_as_string;
                            var tsTimestamp = row.timestamp;

                            #region add series data
                            // The dictionary only records which IDs have been set up; the returned
                            // points live in resultData.
                            if (!series.ContainsKey(id.Value))
                            {
                                // The whole definition list is requested again for each newly seen
                                // ID.
                                var foundQd = _qaqcRepository.RequestQualityDefinitions().ToList().FirstOrDefault(q => q.ID == id);
                                // The row is skipped without adding a series, so the next row with
                                // this ID repeats the lookup.
                                if (foundQd == null) continue;
                                qd = foundQd;
                                // The data field at position 2 names the series. If the definition
                                // has none, fields[0] is null and reading its ID throws, which the
                                // outer catch turns into an empty result.
                                fields[0] = qd.QualityDatafields.FirstOrDefault(f => f.DataFieldPosition == 2);
                                var serie = new TimeServerSeries()
                                {
                                    ID = id.Value,
                                    SeriesName = fields[0].ID.ToString(),
                                };
                                series.Add(serie.ID, serie);
                            }
                            else
                            {
                                series.TryGetValue(id.Value, out TimeServerSeries serie);
                            }
                            #endregion

                            #region Result Handling
                            // A row with no timestamp is stamped with the current UTC time.
                            var sampleTimestamp = tsTimestamp ?? DateTime.UtcNow;
                            var rawObservation = new QualityMessageObservation(SourceIdFactory.QualityMessage(row.quality_definition_id.Value), sampleTimestamp, row.data_as_string, 0);

                            var detailedObservation = new QualityMessageObservation(SourceIdFactory.QualityMessage(row.quality_definition_id.Value), rawObservation.Timestamp, rawObservation.AsValueString, rawObservation.MessageId)
                            {
                                Severity = row.quality_severity_id.Value,
                                FunctionId = row.quality_function_id.Value,
                                DisplayName = row.display_name,
                                QualityDefinitionId = row.quality_definition_id.Value
                            };
                            // A parser is built per row from qd, which may belong to an earlier
                            // row's definition (see the note on qd and fields).
                            var messageParser = MessageParser.Create(qd);
                            Observation[] results = messageParser.Parse(rawObservation);

                            // Assumes the parser yields at least two observations. With fewer, the
                            // index throws and the outer catch returns an empty result for the
                            // whole call.
                            var timeSpanDataFieldObservation = results[1];
                            // Parsed with the current culture, so "0.25" gives 0.25 where '.' is
                            // the decimal separator. Text that does not parse is dropped without a
                            // point.
                            if (Double.TryParse(timeSpanDataFieldObservation.AsValueString, out double timespan))
                            {
                                var newPoint = new TimeServerSeriesDatum()
                                {
                                    TimeSpan = timespan,
                                    Timestamp = timeSpanDataFieldObservation.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fffZ"),
                                    SeriesName = fields[0].ID.ToString()
                                };
                                resultData.Add(newPoint);
                            }

                            #endregion
                        }
                    }

                    return resultData;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex,
                    "Error in call to GetQaqcTimeSourceHistory made with cut off of {0} ignoring [{1}] for Messages: [{2}]",
                    cutoffDate, ids);
            }

            return Enumerable.Empty<TimeServerSeriesDatum>();
        }

        /// <summary>
        /// Filters in memory over the definitions the definition repository returns, without
        /// querying the database.
        /// </summary>
        public IEnumerable<QualityDefinition> GetQAQCTimeSourceDevices(Guid[] disabledQAQCID)
        {
            if (disabledQAQCID == null) disabledQAQCID = new Guid[0]; // Makes the LINQ easier in the end to have a blank array

            // QAQC Function ID == 7 denotes the Time Source Monitor
            List<QualityDefinition> futureTimeDefinitions =
                _qaqcRepository.RequestQualityDefinitions()
                    .Where(d => d.QualityFunctionId == (int)QualityFunctions.Timesource && !disabledQAQCID.Contains(d.ID)).ToList();

            return futureTimeDefinitions;
        }

        #endregion

        /// <summary>
        /// Returns history rows for the given messages, newest quality_log_id first, and returns
        /// empty on error.
        /// </summary>
        public IEnumerable<get_qaqc_history_result_entity> GetQaQcHistory(DateTime cutoffDate,
            IEnumerable<Guid> qualityDefinitionsToIgnore, IEnumerable<Guid> messageDefIDsToInclude)
        {
            var ids = enumerableGuidToStringArray(qualityDefinitionsToIgnore);
            // With the wildcard flag, a null or empty include list becomes "*" rather than "",
            // while the ignore list still becomes "" when empty.
            var messages = enumerableGuidToStringArray(messageDefIDsToInclude, true);
            _logger.Trace("Call to GetQaQcHistoryForMessage made with cut off of {0} and ignoring [{1}] for Messages: [{2}]",
                cutoffDate, ids, messages);
            try
            {
                using (callarelEntities cfeEntities = new callarelEntities())
                {
                    var rows = cfeEntities.get_qaqc_history(cutoffDate, ids, messages, "*");
                    // Sorted after the call, in memory, by descending quality_log_id.
                    return rows.OrderByDescending(q => q.quality_log_id).ToList();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex,
                    "Error in call to GetQaQcHistoryForMessage made with cut off of {0} ignoring [{1}] for Messages: [{2}]",
                    cutoffDate, ids, messages);
            }

            return Enumerable.Empty<get_qaqc_history_result_entity>();
        }
        #region QAQC DB Handling
        /// <summary>
        /// Deletes quality_log rows and returns true once SaveChanges succeeds, or false after
        /// logging any exception. With both arguments null, every row in quality_log is removed.
        /// </summary>
        public bool DeleteQaQcRecords(DateTime? cutoffTimestamp = null, Guid[] disabledQAQCIDs = null)
        {
            var ids = enumerableGuidToStringArray(disabledQAQCIDs);
            _logger.Trace("Call to DeleteQaQcRecords made with cut off of {0} and ignoring [{1}]", cutoffTimestamp, ids);
            try
            {
                using (callarelEntities cfeEntities = new callarelEntities())
                {
                    var allLogs = cfeEntities.quality_log.AsQueryable();
                    if (cutoffTimestamp != null)
                    {
                        // Keeps rows older than the cutoff and deletes those at or after it.
                        allLogs = allLogs.Where(l => l.timestamp >= cutoffTimestamp);
                    }

                    if (disabledQAQCIDs != null && disabledQAQCIDs.Any())
                    {
                        // Rows of the listed definitions are spared; an empty array behaves like
                        // null and spares none.
                        allLogs = allLogs.Where(l => !disabledQAQCIDs.Contains(l.quality_definition_id));
                    }
                    // RemoveRange enumerates the filtered query, loading the matching rows so
                    // SaveChanges can delete them.
                    cfeEntities.quality_log.RemoveRange(allLogs);
                    cfeEntities.SaveChanges();
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to DeleteQaQcRecords made with cut off of {0} ignoring [{1}]",
                    cutoffTimestamp, ids);
            }

            return false;
        }
        #endregion
        /// <summary>
        /// Returns one string, not an array. Guids g1 and g2 give "'g1','g2'", each in single
        /// quotes and joined by commas without spaces. Null or empty input gives "" by default, or
        /// "*" when applyWildcard is true.
        /// </summary>
        private string enumerableGuidToStringArray(IEnumerable<Guid> guids, bool applyWildcard = false)
        {
            if (guids == null || !guids.Any()) return applyWildcard ? "*" : "";
            return string.Join(",", guids.Select(g => $"'{g}'").ToList());
        }
        #endregion
    }

}
