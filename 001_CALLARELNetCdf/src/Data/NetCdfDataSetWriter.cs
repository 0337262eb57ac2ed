/*
 * Writes the messages of one message definition into a new NetCDF file. The constructor indexes
 * the definition's data fields by ID and describes a create-mode target, and Open then builds the
 * parser and a message queue, opens the data set with autocommit off, writes global metadata and
 * declares one variable per data field parser, in that order. Callers add further metadata through
 * the public Write methods and feed messages one at a time; the queue, built with a threshold of
 * 50, raises an event whose handler passes its items to the batch writer, which parses them and
 * appends each observation to its variable. Each metadata writer and the batch writer end in Save,
 * which commits pending changes or rolls them back on failure, and Close or Dispose commits
 * whatever remains.
 */
using Microsoft.Research.Science.Data;
using Microsoft.Research.Science.Data.Imperative;
using Microsoft.Research.Science.Data.NetCDF4;
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.Common.Collections.Generic;
using CALLAREL.NetCdf.Common;
using CALLAREL.NetCdf.Common.Helpers;
using CALLAREL.NetCdf.Models;
using CALLAREL.NetCdf.Properties;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CALLAREL.NetCdf.Data
{
    /// <summary>
    /// <see cref="NetCdfDataSetWriter"/> is responsible for writing data to
    /// a new NetCDF file in the form of CALLAREL <see cref="message"/> objects.
    /// </summary>
    public class NetCdfDataSetWriter : IExportWriter, IDisposable
    {
        /// <summary>
        /// The default number of messages that will be collected before writing message data.
        /// </summary>
        private const int MESSAGE_THRESHOLD = 50;

        /// <summary>
        /// The logger.
        /// </summary>
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The <see cref="MessageDefinitionModel"/> which determines the thresholds and data field variables that are created.
        /// </summary>
        private readonly MessageDefinitionModel _messageDefinition;

        /// <summary>
        /// The message parser.
        /// </summary>
        private IMessageParser _messageParser;

        /// <summary>
        /// The message queue.
        /// <para>Messages will be collected in order from the export queue and added to this queue.</para>
        /// <para>This <see cref="ThresholdQueue{T}"/> will trigger an event to write to the <see cref="_dataSet"/> when (n = <see cref="MESSAGE_THRESHOLD"/>) messages are collected.</para>
        /// </summary>
        private ThresholdQueue<message> _messageQueue;

        /// <summary>
        /// Snapshot of the message definition's data fields taken in the constructor; the lookup
        /// below is built from it.
        /// </summary>
        private DataFieldDefinitionModel[] _dataFieldDefinitionModels;
        /// <summary>
        /// Maps a data field definition ID to its definition. CreateVariables and the batch writer
        /// both look up a source ID here to get the variable name, so an ID without an entry throws
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<Guid, DataFieldDefinitionModel> _dataFieldDefinitionDict;

        /// <summary>
        /// The <see cref="CancellationToken"/>
        /// </summary>
        private CancellationToken _token;

        /// <summary>
        /// The <see cref="NetCDFDataSet"/> being written to.
        /// </summary>
        private NetCDFDataSet _dataSet;

        // To detect redundant calls to dispose
        private bool _disposed = false;

        /// <summary>
        /// The <see cref="NetCdfDataSetWriter"/> which is responsible for writing data to and creating the NetCDF file.
        /// </summary>
        /// <param name="messageDefinition">The <see cref="MessageDefinitionModel"/> definition.</param>
        /// <param name="filePath">The path of the file to write to/create.</param>
        public NetCdfDataSetWriter(MessageDefinitionModel messageDefinition, string filePath)
        {
            _messageDefinition = messageDefinition;

            _dataFieldDefinitionModels = _messageDefinition.DataFieldDefinitions.ToArray();
            // ToDictionary throws ArgumentException if two data fields share an ID, so
            // construction fails on duplicates instead of keeping one of them.
            _dataFieldDefinitionDict = _dataFieldDefinitionModels.ToDictionary((x) => x.ID);

            // Only describes the target; the data set is opened from it in Open. Create mode makes
            // a new file at the path, and deflate compression is off.
            Uri = new NetCDFUri
            {
                FileName = filePath,
                OpenMode = ResourceOpenMode.Create,
                Deflate = DeflateLevel.Off
            };
        }

        /// <summary>
        /// Gets the <see cref="NetCDFUri"/>.
        /// </summary>
        public NetCDFUri Uri { get; }

        /// <summary>
        /// Gets the FilePath.
        /// </summary>
        public string FilePath => Uri.GetParameterValue("file");

        /// <summary>
        /// Gets the file name.
        /// </summary>
        public string FileName => Path.GetFileName(FilePath);

        /// <summary>
        /// Gets the <see cref="MessageDefinitionModel"/> id.
        /// </summary>
        public Guid MessageDefinitionId => _messageDefinition.ID;

        /// <summary>
        /// Gets value indicating whether the <see cref="NetCDFDataSet"/> has been created and opened, if <see langword="True"/> indicates that data can be written.
        /// </summary>
        public bool IsOpen { get; private set; } = false;

        /// <summary>
        /// Opens a new, writable <see cref="NetCDFDataSet"/> based on the <see cref="Uri"/>.
        /// <para>Call <see cref="Close"/> after all data has been written.</para>
        /// </summary>
        /// <param name="token">The <see cref="CancellationToken"/> to allow for stopping the writing operation.</param>
        public void Open(CancellationToken token = default)
        {
            // A second Open on an open writer is ignored, so the token, parser and queue from the
            // first call stay in place.
            if (IsOpen) return;
            // Kept for the whole session: the threshold handler, the batch writer and Close all
            // check this same token.
            _token = token;

            // The parser must exist before CreateVariables, which declares one variable for each
            // of its data field parsers.
            _messageParser = MessageParser.Create(_messageDefinition);

            _messageQueue = new ThresholdQueue<message>(MESSAGE_THRESHOLD);
            // Batches reach the data set only through this handler; the single-message
            // WriteMessageData just adds to the queue.
            _messageQueue.ThresholdReached += OnMessageThresholdReached;

            _dataSet = (NetCDFDataSet)DataSet.Open(Uri);
            // With autocommit off, changes stay pending until Save calls Commit, which is what
            // lets a failed step be rolled back.
            _dataSet.IsAutocommitEnabled = false;
            // Set before CreateVariables declares the variables.
            _dataSet.SetChunkSizes(new[] { 100000 });

            // Each metadata writer commits separately through Save and reports failure only
            // through its bool result and the log.
            WriteCustomGlobalMetadata();
            WriteConfigModelMetadata();

            CreateVariables();

            // Set last, so an exception anywhere above leaves IsOpen false and a later Close
            // returns at once.
            IsOpen = true;
        }

        /// <summary>
        /// Closes the writable <see cref="NetCDFDataSet"/>.
        /// </summary>
        public void Close()
        {
            // Close on a writer that was never opened, or is already closed, returns at once; this
            // also makes the Close inside Dispose harmless.
            if (!IsOpen) return;

            // Flushed while the handler is still attached, so any event the flush raises still
            // reaches OnMessageThresholdReached.
            _messageQueue.Flush();
            _messageQueue.ThresholdReached -= OnMessageThresholdReached;

            // After cancellation, pending uncommitted changes are discarded instead of being
            // committed below.
            if (_token.IsCancellationRequested)
                _dataSet.Rollback();

            // Save repeats this check itself, so skipping it here only avoids the no-changes trace
            // line.
            if (_dataSet.HasChanges)
                Save();

            // Disposed after the final commit, so nothing pending is lost when the file is
            // released.
            _dataSet.Dispose();

            IsOpen = false;
        }

        /// <summary>
        /// Runs when the queue raises ThresholdReached; once cancellation is requested, batches
        /// that arrive are dropped rather than written.
        /// </summary>
        private void OnMessageThresholdReached(object sender, ThresholdReachedEventArgs<message> args)
        {
            if (!_token.IsCancellationRequested)
                WriteMessageData(args.Items);
        }

        /// <summary>
        /// Commits pending changes and reports success. CallerMemberName fills operation with the
        /// calling method's name, for example WriteCustomGlobalMetadata, so log lines show which
        /// step committed or failed. On any exception the pending changes are rolled back, the
        /// error is logged and false is returned instead of rethrowing.
        /// </summary>
        private bool Save([CallerMemberName] string operation = "")
        {
            try
            {
                if (_dataSet.HasChanges)
                {
                    _dataSet.Commit();
                    _logger.Trace("Successfully commited operation: " + operation);
                }
                else
                {
                    _logger.Trace("No changes to dataset from operation: " + operation);
                }
                return true;
            }
            catch (Exception exception)
            {
                // Rollback discards everything written since the previous successful commit.
                _dataSet.Rollback();
                _logger.Error(exception, "Error commiting operation: " + operation);
                return false;
            }
        }

        /// <summary>
        /// Copies every attribute element of the deserialized Point resource into the global
        /// metadata, ignoring other item kinds, then commits.
        /// </summary>
        private bool WriteDefaultGlobalMetadata()
        {
            netcdf netCdf = CommonSerializer<netcdf>.Deserialize(Resources.Point);

            foreach (object item in netCdf.Items)
            {
                if (item is attribute attr)
                {
                    _dataSet.Metadata[attr.name] = attr.value;
                }
            }

            return Save();
        }

        /// <summary>
        /// Writes the fixed descriptive global attributes, each key paired with its matching Value
        /// constant from Namings, plus creation and modification stamps, then commits.
        /// </summary>
        private bool WriteCustomGlobalMetadata()
        {
            _dataSet.Metadata[Namings.License] = Namings.LicenseValue;

            _dataSet.Metadata[Namings.CreatorName] = Namings.CreatorNameValue;
            _dataSet.Metadata[Namings.CreatorEmail] = Namings.CreatorEmailValue;
            _dataSet.Metadata[Namings.CreatorInstitution] = Namings.CreatorInstitutionValue;
            _dataSet.Metadata[Namings.CreatorType] = Namings.CreatorTypeValue;
            _dataSet.Metadata[Namings.CreatorUrl] = Namings.CreatorUrlValue;

            _dataSet.Metadata[Namings.PublisherType] = Namings.PublisherTypeValue;
            _dataSet.Metadata[Namings.PublisherEmail] = Namings.PublisherEmailValue;
            _dataSet.Metadata[Namings.PublisherName] = Namings.PublisherNameValue;
            _dataSet.Metadata[Namings.PublisherUrl] = Namings.PublisherUrlValue;

            _dataSet.Metadata[Namings.ContributorRole] = Namings.ContributorRoleValue;
            _dataSet.Metadata[Namings.ContributorName] = Namings.ContributorNameValue;

            _dataSet.Metadata[Namings.Acknowledgement] = Namings.AcknowledgementValue;
            _dataSet.Metadata[Namings.MetadataLink] = Namings.MetadataLinkValue;
            _dataSet.Metadata[Namings.References] = Namings.ReferencesValue;

            _dataSet.Metadata[Namings.ProcessingLevel] = Namings.ProcessingLevelValue;
            _dataSet.Metadata[Namings.Institution] = Namings.InstitutionValue;

            _dataSet.Metadata[Namings.StandardNameVocabulary] = Namings.StandardNameVocabularyValue;
            _dataSet.Metadata[Namings.NceiTemplateVersion] = Namings.NceiTemplateVersionValue;
            _dataSet.Metadata[Namings.Conventions] = Namings.ConventionsValue;
            _dataSet.Metadata[Namings.InstrumentVocabulary] = Namings.InstrumentVocabularyValue;
            _dataSet.Metadata[Namings.PlatformVocabulary] = Namings.PlatformVocabularyValue;

            // One timestamp for both attributes, so they start equal; the round-trip "o" format
            // keeps full precision and ends a UTC value with Z.
            var now = DateTime.UtcNow.ToString("o");
            _dataSet.Metadata["date_created"] = now;
            _dataSet.Metadata["date_modified"] = now;

            return Save();
        }

        /// <summary>
        /// Fills the global attributes taken from the message definition and its ship. Null names
        /// become empty strings, but Ship itself must be non-null or its first access throws.
        /// </summary>
        private bool WriteConfigModelMetadata()
        {
            // The id attribute holds the full file path, not just the file name.
            _dataSet.Metadata[Namings.Id] = FilePath;
            // Joins ship name and display name around fixed text; a null ship name becomes empty,
            // so the title then starts with a space.
            _dataSet.Metadata[Namings.Title] = (_messageDefinition.Ship.Name ?? string.Empty) + " raw data dump for NEMA Message " + (_messageDefinition.DisplayName ?? string.Empty);
            _dataSet.Metadata[Namings.Source] = (_messageDefinition.InstPhysDeviceName ?? string.Empty);
            // Same pattern as NetCdfFormats.ScientificLongDate, written out here: literal T and Z,
            // hyphen-separated time parts and six fraction digits.
            _dataSet.Metadata[Namings.History] = "This file was created on " + DateTime.UtcNow.ToString("yyyy-MM-ddTHH-mm-ss-ffffffZ");
            _dataSet.Metadata[Namings.Instrument] = (_messageDefinition.InstPhysDeviceName ?? string.Empty);
            _dataSet.Metadata[Namings.Platform] = (_messageDefinition.Ship.Name ?? string.Empty);
            // A fresh GUID on each call, so every file gets a distinct uuid.
            _dataSet.Metadata[Namings.UUID] = Guid.NewGuid().ToString();

            // Without a MOC the sea name is N/A, N/A, N/A, the same three-part shape as the
            // description, name and abbreviation used otherwise.
            if (_messageDefinition.Ship.MOC == null)
            {
                _logger.Trace("The Ship MOC model is null! Using default N/A.");
                _dataSet.Metadata[Namings.SeaName] = Namings.NotApplicable + ", " + Namings.NotApplicable + ", " + Namings.NotApplicable;
            }
            else
            {
                _dataSet.Metadata[Namings.SeaName] = (_messageDefinition.Ship.MOC.Description ?? string.Empty) + ", " + (_messageDefinition.Ship.MOC.Name ?? string.Empty) + ", " + (_messageDefinition.Ship.MOC.Abbreviation ?? string.Empty);
            }

            return Save();
        }

        /// <summary>
        /// Declares a scalar platform1 placeholder variable with mostly empty attributes and
        /// commits. The using declaration disposes the variable handle when the method returns,
        /// after Save has run.
        /// </summary>
        private bool WritePlatformVariable()
        {
            using var var = _dataSet.AddVariable<sbyte>("platform1");
            // Only the null-MOC branch sets sea name and long name; with a MOC present the
            // variable gets just an empty comment besides the codes below.
            if (_messageDefinition.Ship.MOC == null)
            {
                _logger.Debug("The Ship MOC model is null! Using default N/A.");
                var.Metadata[Namings.SeaName] = Namings.NotApplicable + ", " + Namings.NotApplicable + ", " + Namings.NotApplicable;
                var.Metadata[Namings.LongName] = Namings.NotApplicable;
            }
            else
            {
                var.Metadata["comment"] = "";
            }

            var.Metadata["ices_code"] = "";
            var.Metadata["imo_code"] = "";
            var.Metadata["wmo_code"] = "";
            var.Metadata["ncei_code"] = "";
            var.Metadata["ioos_code"] = "";
            var.Metadata["ncei_code"] = "";

            return Save();
        }

        /// <summary>
        /// Declares an instrument1 placeholder variable whose descriptive attributes are all empty
        /// strings, then commits; the handle is disposed after Save returns.
        /// </summary>
        private bool WriteInstrumentVariable()
        {
            using var var = _dataSet.AddVariable<sbyte>("instrument1");

            var.Metadata["long_name"] = "";
            var.Metadata["ncei_name"] = "";
            var.Metadata["make_model"] = "";
            var.Metadata["serial_number"] = "";
            var.Metadata["calibration_date"] = "";
            var.Metadata["accuracy"] = "";
            var.Metadata["precision"] = "";
            var.Metadata["comment"] = "";
            var.Metadata["installation_date"] = "";

            return Save();
        }

        /// <summary>
        /// Records the release ID and date as global attributes and commits. It works on the data
        /// set directly, so it needs Open to have run.
        /// </summary>
        public bool WriteDeviceConfigurationData(Guid xmlReleaseId, DateTime releaseDate)
        {
            /*  
                1.device_xml_release_id: Guid, 
                2.device_xml_release_date: String 
             */

            _dataSet.Metadata["callarel_published_release_id"] = xmlReleaseId.ToString();
            // Same pattern as ScientificLongDate, so the date is stored as text rather than as
            // ticks.
            _dataSet.Metadata["callarel_published_release_date"] = releaseDate.ToString("yyyy-MM-ddTHH-mm-ss-ffffffZ");

            return Save();
        }

        /// <summary>
        /// Stores the export job's identity and time range. Each .Value throws
        /// InvalidOperationException when its nullable field is null, and that exception leaves
        /// this method instead of reaching Save's rollback.
        /// </summary>
        public bool WriteExportData(netcdf_export_queue export)
        {
            _dataSet.Metadata[Namings.MessageDefinitionId] = export.message_definition_id.Value.ToString();
            // Start and end are kept twice: here as raw tick counts in text, so one second after
            // DateTime.MinValue gives 10000000, and below as ScientificLongDate strings.
            _dataSet.Metadata[Namings.StartDate] = export.start_date.Value.Ticks.ToString();
            _dataSet.Metadata[Namings.EndDate] = export.end_date.Value.Ticks.ToString();
            _dataSet.Metadata[Namings.QueueId] = export.netcdf_export_queue_id.ToString();

            _dataSet.Metadata[Namings.TimeCoverageStart] = export.start_date.Value.ToString(NetCdfFormats.ScientificLongDate);
            _dataSet.Metadata[Namings.TimeCoverageEnd] = export.end_date.Value.ToString(NetCdfFormats.ScientificLongDate);

            return Save();
        }

        /// <summary>
        /// Creates the <see cref="Variable"/> instances for each definition.
        /// </summary>
        private void CreateVariables()
        {
            // Counts parsers in iteration order so data_index records each variable's position:
            // the first parser gets 0, the second 1, and so on.
            var i = 0;
            foreach (var parser in _messageParser.DataFieldParsers)
            {
                // Every parser's source ID must be a data field of this definition, otherwise this
                // lookup throws and Open fails before IsOpen is set.
                var def = _dataFieldDefinitionDict[parser.Source.Id];

                // Maps the parser's CLR value type to the type the variable is stored as.
                var type = NetCdfVariableUtils.GetStorageType(parser.ValueType);

                // Declared with no data along the obs dimension. The variable name is def.Name,
                // the same key the batch writer appends under, so the two must stay in step.
                var var = _dataSet.AddVariable(type, def.Name, (Array)null, "obs");

                var.Metadata["data_index"] = $"{i++}";
                var.Metadata["units"] = NetCdfVariableUtils.GetUnits(def);
                var.Metadata["definition_id"] = def.ID.ToString();

                // Optional text attributes are skipped when null, so the variable simply lacks
                // that key.
                if (def.Name != null)
                    var.Metadata["definition_name"] = def.Name;

                if (def.DisplayName != null)
                    var.Metadata["definition_display_name"] = def.DisplayName;

                if (def.Comment != null)
                    var.Metadata["definition_comment"] = def.Comment;

                if (def.Description != null)
                    var.Metadata["definition_description"] = def.Description;

                // Category and its selected reference may be absent; the null-conditional chain
                // then leaves category null and both category attributes unset.
                var category = def?.Category?.SelectedRefModel;

                if (category?.Name != null)
                    var.Metadata["category_name"] = category.Name;

                if (category?.Description != null)
                    var.Metadata["category_description"] = category.Description;
            }

            // All declarations are committed together, so a failure rolls back every variable at
            // once.
            Save();
        }

        /// <summary>
        /// Queues the <see cref="message"/> for writing to the <see cref="_dataSet"/>.
        /// </summary>
        /// <param name="message">The <see cref="CALLAREL.LORRAZO.DAL.message"/> of data.</param>
        public void WriteMessageData(message message)
        {
            // Only queues the message; it is written later, once the queue raises ThresholdReached
            // and the handler passes the batch on.
            _messageQueue.Add(message);
        }

        /// <summary>
        /// Writes all data of the <see cref="CALLAREL.LORRAZO.DAL.message"/>s.
        /// </summary>
        /// <param name="messages">The list of <see cref="CALLAREL.LORRAZO.DAL.message"/>s.</param>
        public void WriteMessageData(IEnumerable<message> messages)
        {
            // Parses the batch into one observation array per parsed record and appends each value
            // to the variable named by its data field definition. Cancellation is checked before
            // each array and each value.
            foreach (var observations in _messageParser.Parse(messages))
            {
                // Thrown outside the try, so cancellation between arrays leaves the method without
                // the final Save; pending appends stay uncommitted until Close rolls them back.
                _token.ThrowIfCancellationRequested();

                try
                {
                    for (int i = 0; i < observations.Length; i++)
                    {
                        // Inside the try, so a cancellation here is caught below like any other
                        // error: the data set rolls back and the loop moves on to the next array,
                        // where the outer check then throws.
                        _token.ThrowIfCancellationRequested();

                        var observation = observations[i];
                        var name = _dataFieldDefinitionDict[observation.Source.Id].Name;

                        // Dispatches on the runtime type to the matching overload; a value of any
                        // other type, or null, matches no case and is not written.
                        switch (observation.Value)
                        {
                            case string value:
                                WriteObservation(name, value);
                                break;

                            case int value:
                                WriteObservation(name, value);
                                break;

                            case long value:
                                WriteObservation(name, value);
                                break;

                            case double value:
                                WriteObservation(name, value);
                                break;

                            case DateTime value:
                                WriteObservation(name, value);
                                break;

                            case TimeSpan value:
                                WriteObservation(name, value);
                                break;

                            case Coordinate value:
                                WriteObservation(name, value);
                                break;
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Rollback discards every uncommitted change, not only this array: appends
                    // from earlier arrays of the same batch go too, since Save runs only after the
                    // loop.
                    _dataSet.Rollback();
                    _logger.Error("Error writing message observation to data set");
                    _logger.Trace(exception);
                }
            }

            // Commits the whole batch in one step.
            Save();
        }

        private void WriteObservation(string name, string value)
        {
            _dataSet.Append(name, value);
        }

        private void WriteObservation(string name, int value)
        {
            _dataSet.Append(name, value);
        }

        private void WriteObservation(string name, long value)
        {
            _dataSet.Append(name, value);
        }

        private void WriteObservation(string name, double value)
        {
            _dataSet.Append(name, value);
        }

        private void WriteObservation(string name, TimeSpan value)
        {
            // Stored as a tick count, so 1.5 seconds becomes 15000000.
            _dataSet.Append(name, value.Ticks);
        }

        private void WriteObservation(string name, DateTime value)
        {
            // The cast keeps offset zero for a UTC value but applies the local offset to local or
            // unspecified ones, and fractional seconds are dropped: a UTC value 90.7 seconds after
            // the Unix epoch is written as 90.
            _dataSet.Append(name, ((DateTimeOffset)value).ToUnixTimeSeconds());
        }

        private void WriteObservation(string name, Coordinate coord)
        {
            // Only the coordinate's Value is stored.
            _dataSet.Append(name, coord.Value);
        }

        public void Dispose()
        {
            // Closing here commits pending data before the references are released.
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Guards against repeat calls; a second Dispose does nothing.
            if (_disposed) return;

            // Close runs only for explicit disposal; the references are cleared either way.
            if (disposing)
                Close();

            // With these cleared, a Write call after Dispose fails on a null reference instead of
            // reaching the released data set.
            _token = default(CancellationToken);
            _messageParser = null;
            _messageQueue = null;
            _dataSet = null;
            _disposed = true;

        }
    }

    /// <summary>
    /// Date format patterns; in ScientificLongDate T and Z are not format specifiers and are copied
    /// literally, giving hyphen-separated time parts and six fraction digits.
    /// </summary>
    public abstract class NetCdfFormats
    {
        /// <summary>
        /// Eight digits: year, month and day with no separators.
        /// </summary>
        public const string DateFormat = "yyyyMMdd";

        /// <summary>
        /// Twelve digits, adding hours and minutes in 24-hour form.
        /// </summary>
        public const string DateTimeFormat = "yyyyMMddHHmm";

        public const string ScientificLongDate = "yyyy-MM-ddTHH-mm-ss-ffffffZ";
    }

    public abstract class GlobalConstants
    {
        public const int DefaultValue = -999;
        public const int StartYear = 1961;
        public const int EndYear = 1990;
        public const double tempSpatDerivative = 12.000480019200769;
        public const double tempSpatSecondDerivative = 0.012000480019200769;
        public const double tempTimeSecondDerivative = 0.34269459726004714;
    }

    /// <summary>
    /// Attribute and variable names for the NetCDF output, largely in pairs: a key constant holds
    /// the attribute name and a matching Value constant holds the text WriteCustomGlobalMetadata
    /// writes under it.
    /// </summary>
    public abstract class Namings
    {
        #region XMLFileName
        public const string PointValue = "Point.xml";
        public const string Trajectory = "Trajectory.xml";
        #endregion XMLFileName


        #region Variable(SingleValue) names in NetCDF file

        #region attributes
        public const string CreatorNameValue = "Fleet Science Group";
        public const string CreatorInstitutionValue = "FSG";
        public const string CreatorTypeValue = "group";
        public const string CreatorUrlValue = "http://www.fleet-science.example";
        public const string CreatorEmailValue = "data.office@mail.example";

        public const string PublisherTypeValue = "group";
        public const string PublisherNameValue = "Fleet Science Group";
        public const string PublisherUrlValue = "http://www.fleet-science.example";
        public const string PublisherEmailValue = "data.office@mail.example";

        public const string LicenseValue = "FSG/CALLAREL 5.0";

        public const string ContributorRoleValue = "group";
        public const string ContributorNameValue = "Fleet Science Group";

        public const string AcknowledgementValue = "FSG CALLAREL Development Team and NCEI netCDF working group";
        public const string MetadataLinkValue = "https://www.nodc.dalmelia.gov/data/formats/netcdf/v2.0/";
        public const string ReferencesValue = "https://www.nodc.dalmelia.gov/data/formats/netcdf/v2.0/";

        public const string ProcessingLevelValue = "Raw Message Data";
        public const string InstitutionValue = "FSG";

        public const string StandardNameVocabularyValue = "CF Standard Name Table v30";
        public const string NceiTemplateVersionValue = "NCEI_NetCDF_Point_Template_v2.0";
        public const string ConventionsValue = "CF-1.6, ACDD-1.3, CALLAREL-5.0";

        public const string InstrumentVocabularyValue = "FSG CALLAREL Database Keywords. Version 5.0";
        public const string PlatformVocabularyValue = "FSG CALLAREL Database Keywords. Version 5.0";

        public const string CreatorName = "creator_name";
        public const string CreatorInstitution = "creator_institution";
        public const string CreatorType = "creator_type";
        public const string CreatorUrl = "creator_url";
        public const string CreatorEmail = "creator_email";

        public const string PublisherType = "publisher_type";
        public const string PublisherName = "publisher_name";
        public const string PublisherUrl = "publisher_url";
        public const string PublisherEmail = "publisher_email";

        public const string License = "license";

        public const string ContributorRole = "contributor_role";
        public const string ContributorName = "contributor_name";

        public const string Acknowledgement = "acknowledgement";
        public const string MetadataLink = "metadata_link";
        public const string References = "references";

        public const string ProcessingLevel = "processing_level";
        public const string Institution = "institution";

        public const string StandardNameVocabulary = "standard_name_vocabulary";
        public const string NceiTemplateVersion = "ncei_template_version";
        public const string Conventions = "Conventions";

        public const string InstrumentVocabulary = "instrument_vocabulary";
        public const string PlatformVocabulary = "platform_vocabulary";
       
        public const string TimeCoverageStart = "time_coverage_start";
        public const string TimeCoverageEnd = "time_coverage_end";
        #endregion attributes

        #region elements
        public const string Title = "title";
        public const string Source = "source";
        public const string History = "history";
        /// <summary>
        /// Same text as the keys WriteDeviceConfigurationData writes as literals.
        /// </summary>
        public const string ReleaseId = "callarel_published_release_id";
        public const string ReleaseDate = "callarel_published_release_date";
        public const string Instrument = "instrument";
        public const string Platform = "platform";
        public const string UUID = "uuid";
        public const string SeaName = "sea_name";
        public const string Id = "id";
        public const string LongName = "long_name";
        public const string QueueId = "queue_id";
        public const string NceiName = "ncei_name";
        public const string MakeModel = "make_model";
        public const string SerialNumber = "serial_number";
        public const string CalibrationDate = "calibration_date";
        public const string Accuracy = "accuracy";
        public const string Precision = "precision";
        public const string Comment = "comment";
        public const string InstallationDate = "installation_date";
        public const string IcesCode = "ices_code";
        public const string ImoCode = "imo_code";
        public const string WmoCode = "wmo_code";
        public const string NceiCode = "ncei_code";
        public const string IoosCode = "ioos_code";
        public const string CallSign = "call_sign";
        #endregion elements

        /// <summary>
        /// These three keys are in Pascal case, unlike the snake-case attribute names above, and
        /// appear that way in files written by WriteExportData.
        /// </summary>
        public const string MessageDefinitionId = "MessageDefinitionId";
        public const string StartDate = "StartDate";
        public const string EndDate = "EndDate";

        public const string Range = "Range";

        public const string MetaNameResult = "Result";
        public const string VarNameSetResult = "SetResult";
        public const string VarNameResult = "Result";

        public const string Hash = "Hash";
        public const string HashMajor = "HashMajor";
        public const string HashMinor = "HashMinor";

        /// <summary>
        /// Used alone and as the three-part N/A, N/A, N/A sea name when a ship has no MOC.
        /// </summary>
        public const string NotApplicable = "N/A";
        #endregion Variable names in NetCDF file

        /// <summary>
        /// A data set URI rather than a file path.
        /// </summary>
        public const string MemoryDataSet = "msds:memory";
        public const string DefaultCALLARELFolder = "DefaultCALLARELFolder";
    }
}
