/*
 * Builds AOML text records for TSG output: one vessel metadata line from the vessel profile, and,
 * for each active device configuration, a $AOML001 instrument line followed by one $AOML002 data
 * line per selected SBE45 message. For each configuration, BuildTSGSensorDataString computes a
 * time window. It then calls the SBE45, SBE38, SST and GNSS getters in that order, sharing one
 * database context and one StringBuilder that the getters fill with instrument model, serial and
 * calibration fields. TsgAoml002Package then walks the SBE45 messages and attaches to each the
 * latest GNSS, SBE38 and SST message at or before its timestamp, with values taken from the
 * injected observation parser. Failures in the sensor path are logged and turned into false or
 * empty results.
 */
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataManagerModel;
using CALLAREL.DataManagerRepositories;
using CALLAREL.Parsing;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Text;

namespace CALLAREL.DataDisseminationRepositories
{
    /// <summary>
    /// AOML TSG Meta data creation
    /// </summary>
    public partial class TSGDataPackager : ITSGDataPackager
    {
        /// <summary>
        /// Class-wide NLog logger; the sensor packaging methods report their failures through it
        /// before returning false or an empty string.
        /// </summary>
        private static readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Record-type prefixes that open each output line: the first marks metadata lines (vessel
        /// and instrument), the second marks per-sample data lines.
        /// </summary>
        private const string AOML_METADATA_RECORD = "$AOML001";
        private const string AOML_DATA_RECORD = "$AOML002";

        /// <summary>
        /// Field designators, written as DESIGNATOR:value pairs in data lines; YMD and HMS carry
        /// the sample timestamp, and the rest hold position, SBE45, external and sea surface
        /// temperature values.
        /// </summary>
        private const string AOML_DESIGNATOR_YMD = "YMD";
        private const string AOML_DESIGNATOR_HMS = "HMS";
        private const string AOML_DESIGNATOR_LAT = "LAT";
        private const string AOML_DESIGNATOR_LON = "LON";
        private const string AOML_DESIGNATOR_INT = "INT";
        private const string AOML_DESIGNATOR_SAL = "SAL";
        private const string AOML_DESIGNATOR_COND = "COND";
        private const string AOML_DESIGNATOR_EXT = "EXT";
        private const string AOML_DESIGNATOR_SST = "SST";

        /// <summary>
        /// Dependencies from the constructor: the vessel profile source for metadata, reference
        /// data fields for locating the SST sensor, the message repository for GNSS and SST
        /// reference messages, and the parser that turns a stored message into observations.
        /// </summary>
        private readonly CALLAREL.VesselProfileRepositories.IVesselProfileRepository _vesselRepo;
        private readonly IReferenceDataSources _refDS;
        private readonly CALLAREL.DataManagerRepositories.IMessageRepository _messageRepo;
        private readonly IObservationParser _parser;

        /// <summary>
        /// Stores the injected dependencies without checks, so a null argument surfaces only when a
        /// method that uses it runs.
        /// </summary>
        public TSGDataPackager(CALLAREL.VesselProfileRepositories.IVesselProfileRepository vesselRepo,
                                IReferenceDataSources referenceDS,
                                CALLAREL.DataManagerRepositories.IMessageRepository messageRepo, IObservationParser parser)
        {
            _vesselRepo = vesselRepo;
            _refDS = referenceDS;
            _messageRepo = messageRepo;
            _parser = parser;
        }

        /// <summary>
        /// Builds the AOML meta data record with information from profile.
        /// </summary>
        public Boolean BuildTSGVesselDataString(StringBuilder metaDataString)
        {
            // The profile is read once; its VInfo and Contact sections are each skipped when null.
            var profiles = _vesselRepo.GetProfiles();
            // Each optional field is appended with a leading comma, so the line never ends in a
            // comma, and an empty profile yields just the bare record prefix.
            string newMetaFileData = AOML_METADATA_RECORD;

            // Example: with call sign and name set and a null IMO number, the line is the prefix
            // followed by ,WMOID:<call sign>,SHIPN:<name>; the WMOID key carries the call sign
            // value.
            if (profiles.VInfo != null)
            {
                //prefix commas always.
                if (profiles.VInfo.CallSign != null
                    && profiles.VInfo.CallSign.Length > 0)
                    newMetaFileData += $",WMOID:{profiles.VInfo.CallSign}";
                if (profiles.VInfo.Name != null
                    && profiles.VInfo.Name.Length > 0)
                    newMetaFileData += $",SHIPN:{profiles.VInfo.Name}";
                // IMONumber is only null-checked, not length-checked, so any non-null value is
                // written through ToString.
                if (profiles.VInfo.IMONumber != null)
                    newMetaFileData += $",IMONO:{profiles.VInfo.IMONumber.ToString()}";
            }
            if (profiles.Contact != null)
            {
                // The primary point of contact's phone is captured once and reused for both
                // technicians, so TECP and TECAP, when written, carry the same number.
                string primaryPhone = string.Empty;
                if (profiles.Contact.PrimaryPOC.Phone != null)
                {
                    if (profiles.Contact.PrimaryPOC.Phone.Length > 0)
                        primaryPhone = profiles.Contact.PrimaryPOC.Phone;
                }

                // Technician1 fields use the TEC keys and Technician2 fields the TECA keys; a
                // phone key is written only inside a technician block, so with no technicians no
                // phone appears.
                if (profiles.Contact.Technician1 != null)
                {
                    if (profiles.Contact.Technician1.Name != null
                        && profiles.Contact.Technician1.Name.Length > 0)
                        newMetaFileData += $",TEC:{profiles.Contact.Technician1.Name}";
                    if (profiles.Contact.Technician1.EMail != null
                        && profiles.Contact.Technician1.EMail.Length > 0)
                        newMetaFileData += $",TECM:{profiles.Contact.Technician1.EMail}";
                    if (primaryPhone.Length > 0)
                        newMetaFileData += $",TECP:{primaryPhone}";
                }
                if (profiles.Contact.Technician2 != null)
                {
                    if (profiles.Contact.Technician2.Name != null
                        && profiles.Contact.Technician2.Name.Length > 0)
                        newMetaFileData += $",TECA:{profiles.Contact.Technician2.Name}";
                    if (profiles.Contact.Technician2.EMail != null
                        && profiles.Contact.Technician2.EMail.Length > 0)
                        newMetaFileData += $",TECAM:{profiles.Contact.Technician2.EMail}";
                    if (primaryPhone.Length > 0)
                        newMetaFileData += $",TECAP:{primaryPhone}";
                }
            }

            // AppendLine adds the line terminator, so further records can follow in the same
            // builder; the method returns true on every path that reaches here.
            metaDataString.AppendLine(newMetaFileData);
            return true;
        }

        /// <summary>
        /// Builds the AOML data records for the given day from the "active" configurations.
        /// </summary>
        public Boolean BuildTSGSensorDataString(StringBuilder packagedData, List<DeviceConfigurationModel> activeConfigs, DateTime day)
        {
            // An exception escaping any step is logged and reported as false; lines already
            // appended to packagedData before the failure remain in it.
            try
            {
                // Becomes true once any configuration produces data lines, and then stays true.
                bool ok = false;
                // One context serves the SBE45 and SBE38 queries of every configuration and is
                // disposed when the loop ends.
                using (callarelEntities context = new callarelEntities())
                {
                    StringBuilder metadata = new StringBuilder();
                    //build up instrument details i.e. "$AOML001" from each configuration model date range.
                    for (int i = 0; i < activeConfigs.Count(); ++i)
                    {
                        // The builder is reused for each configuration, so it is cleared and
                        // restarted with the metadata prefix; without this, instrument fields from
                        // an earlier configuration would carry over.
                        metadata.Clear();
                        metadata.Append(AOML_METADATA_RECORD);
                        DeviceConfigurationModel curDevConfig = activeConfigs[i];
                        // The window starts at the configuration's release time, raised to day
                        // when the release came earlier; for example, a configuration released two
                        // days before day starts its window at day itself.
                        DateTime? curConfigStartTime = activeConfigs[i].ReleaseTimestamp;
                        if (curConfigStartTime < day)
                            curConfigStartTime = day;
                        //ends at either or end of day today (i.e. day parameter) or the time of the next deployment stating (sans 1 second).
                        DateTime curConfigEndTime = i == (activeConfigs.Count - 1)
                            ? day.AddDays(1).AddSeconds(-1) : activeConfigs[i + 1].ReleaseTimestamp.Value.AddSeconds(-1);

                        // The getters append to metadata in call order, so the instrument line
                        // lists SBE45 fields, then SBE38 (EXT), then SST; the GNSS getter adds
                        // none.
                        var sbe45Messages = GetSBEMessages(context, curDevConfig, curConfigStartTime.Value, curConfigEndTime, metadata);
                        if (sbe45Messages.Count == 0)
                        {
                            //no sbe 45 means no data. the TSG package can't be created.
                            continue;
                        }
                        var sbe38Messages = GetSbe38Messages(context, curDevConfig, curConfigStartTime.Value, curConfigEndTime, metadata);
                        var sstMessages = getSstMessages(context, curDevConfig, curConfigStartTime.Value, curConfigEndTime, metadata);
                        var gnssMessages = getGnssMessages(context, curDevConfig, curConfigStartTime.Value, curConfigEndTime, metadata);

                        // The instrument line is written before its data lines, so each block of
                        // $AOML002 lines is preceded by the record for its own configuration.
                        packagedData.AppendLine(metadata.ToString());
                        // A later configuration that fails does not reset ok.
                        if (TsgAoml002Package(packagedData, curDevConfig, sbe45Messages, sbe38Messages, sstMessages, gnssMessages) || ok)
                            ok = true;
                    }
                    return ok;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error building TSG AOML002 sensor data. Check TSG Message Definitions and Data Definitions.");
                return false;
            }
        }

        /// <summary>
        /// This builds TSG sensor info from the current CFE configuration.
        /// </summary>
        /// <param name="curDevConfig">The current device configuration.</param>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <param name="instrumentData">Instrument info from the installed TSG.</param>
        private List<message> GetSBEMessages(callarelEntities context, DeviceConfigurationModel curDevConfig, DateTime startDate, DateTime endDate, StringBuilder instrumentData)
        {
            // data holds every SBE45 message in the window; out_msgs holds the thinned subset
            // returned to the caller.
            List<message> data = new List<message>();
            List<message> out_msgs = new List<message>();
            // Selects installed devices of the SBE45 type whose manufacturer and model match the
            // TSG constants, and takes the first message definition of each one's installed sensor
            // interface. The query is lazy, so it is re-run each time it is counted, enumerated or
            // asked for its first item below.
            var tsgMessages = curDevConfig.ConfigModels.Values.Where(m => m is StandardPhysicalDeviceModel
                                                                    && m is IInstallableConfigModel
                                                                    && (m as IInstallableConfigModel).IsInstalled)
                                .Cast<StandardPhysicalDeviceModel>()
                                .Where(d => d.Type.SelectedRefModel.ID == (int)Constants.DeviceType.Sbe45
                                         && d.Manufacturer.SelectedRefModel.ID == (int)Constants.Manufacturer.Sea_Bird_Electronics_Inc
                                         && d.ModelNo.SelectedRefModel.ID == (int)Constants.Manufacturer_Model.TSG)
                                    .Select(pd => ((pd.CurrentlyInstalledModel as SensorInterfaceModel).MessageDefinitions).First());
            // Falls back to the same device type with model SBE45 when no TSG-model device is
            // installed.
            if (tsgMessages == null || tsgMessages.Count() == 0)
            {
                tsgMessages = curDevConfig.ConfigModels.Values.Where(m => m is StandardPhysicalDeviceModel
                                                                                 && m is IInstallableConfigModel
                                                                                 && (m as IInstallableConfigModel).IsInstalled)
                                            .Cast<StandardPhysicalDeviceModel>()
                                            .Where(d => d.Type.SelectedRefModel.ID == (int)Constants.DeviceType.Sbe45
                                                     && d.Manufacturer.SelectedRefModel.ID == (int)Constants.Manufacturer.Sea_Bird_Electronics_Inc
                                                     && d.ModelNo.SelectedRefModel.ID == (int)Constants.Manufacturer_Model.SBE45)
                                                .Select(pd => ((pd.CurrentlyInstalledModel as SensorInterfaceModel).MessageDefinitions).First());
            }
            // Among the candidates, picks the definition whose timestamp field, flagged as a
            // reference source for its category, has the lowest ReferenceOrderInCat; definitions
            // without such a field cannot win this pass.
            MessageDefinitionModel mdModel = null;
            int MinOrder = Int32.MaxValue;
            foreach (var md in tsgMessages)
            {
                int? refOrder = md.DataFieldDefinitions.Where(dd => dd.Category.SelectedRefModel.ID == (int)Constants.DataCategory.Timestamp
                                                            && dd.IsIncludedAsRefDataSourceForCat).FirstOrDefault()?.ReferenceOrderInCat;
                if (refOrder != null && refOrder < MinOrder)
                {
                    MinOrder = (int)refOrder;
                    mdModel = md;
                }
            }
            // When there are candidates but none has a flagged timestamp field, the first
            // candidate is used.
            if (mdModel == null && tsgMessages.Any())
                mdModel = tsgMessages.First();

            if (mdModel != null)
            {
                // The messages are sorted by timestamp because the thinning loop below relies on
                // ascending order.
                data = context.get_messages(mdModel.ID.ToString(), startDate, endDate).OrderBy(t => t.timestamp).ToList();
                // Instrument fields are appended only when the window has messages, which matches
                // the caller skipping configurations with no SBE45 data.
                if (data.Count > 0)
                {
                    // Thins to about one message per 30 seconds: when a message reaches the
                    // threshold, the message before it is kept, and the threshold moves forward 30
                    // s, or to this message's time after a gap over 30 s. Example: times 0, 10,
                    // 20, 30, 40, 65 s keep 0, 20 and 40. The final message is kept only when it
                    // is the sole one.
                    message prevMsg = data[0];
                    DateTime timeThreshold = data[0].timestamp;
                    foreach (message msg in data)
                    {
                        //if on or after the next qualifying timestamp
                        if (msg.timestamp >= timeThreshold)
                        {
                            out_msgs.Add(prevMsg);
                            timeThreshold = (msg.timestamp - timeThreshold).TotalSeconds > 30 ?
                                            msg.timestamp : timeThreshold.AddSeconds(30);
                        }
                        prevMsg = msg;
                    }
                    //last message is the result of the config. get the attached DCL.
                    PhysicalDeviceModel com = (mdModel.Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy)?.RelatedConfigModel as IInstallableConfigModel)?.CurrentlyInstalledModel as PhysicalDeviceModel;
                    instrumentData.Append(string.Format(",{0}:{1}", "TSGMOD", com.ModelNo.SelectedRefModel.Name));
                    instrumentData.Append(string.Format(",{0}:{1}", "TSGSN", com.SerialNo));
                    // DCAL is skipped for devices marked as not calibrated or lacking a
                    // calibration; ToShortDateString follows the current culture, so the date
                    // format depends on the host's regional settings.
                    if(!com.IsNoCalibration && com.LatestDeviceCalibration != null)
                        instrumentData.Append(string.Format(",{0}:{1}", "DCAL", com.LatestDeviceCalibration.CalibrationDate.ToShortDateString()));
                }
            }
            return out_msgs;
        }

        /// <summary>
        /// Returns every SBE38 message in the window, in query order and without thinning, and
        /// appends the EXT instrument fields; the packager later picks the latest message at or
        /// before each SBE45 sample.
        /// </summary>
        private List<message> GetSbe38Messages(callarelEntities context, DeviceConfigurationModel curDevConfig,
                                                DateTime startDate, DateTime endDate, StringBuilder instrumentData)
        {
            List<message> data = new List<message>();
            // Only installed devices whose type and model both match SBE38 qualify; unlike the
            // SBE45 lookup, there is no fallback model.
            var tsgMessages = curDevConfig.ConfigModels.Values.Where(m => m is StandardPhysicalDeviceModel
                                                                    && m is IInstallableConfigModel
                                                                    && (m as IInstallableConfigModel).IsInstalled)
                                .Cast<StandardPhysicalDeviceModel>()
                                .Where(pd => pd.Type.SelectedRefModel.ID == (int)Constants.DeviceType.Sbe38
                                        && pd.Manufacturer.SelectedRefModel.ID == (int)Constants.Manufacturer.Sea_Bird_Electronics_Inc
                                        && pd.ModelNo.SelectedRefModel.ID == (int)Constants.Manufacturer_Model.SBE38)
                                    .Select(pd => ((pd.CurrentlyInstalledModel as SensorInterfaceModel).MessageDefinitions).First());
            // Same choice rule as the SBE45 getter: the lowest reference order of a flagged
            // timestamp field wins, otherwise the first candidate is used.
            MessageDefinitionModel mdModel = null;
            int MinOrder = Int32.MaxValue;
            foreach (var md in tsgMessages)
            {
                int? refOrder = md.DataFieldDefinitions.Where(dd => dd.Category.SelectedRefModel.ID == (int)Constants.DataCategory.Timestamp
                                                            && dd.IsIncludedAsRefDataSourceForCat).FirstOrDefault()?.ReferenceOrderInCat;
                if (refOrder != null && refOrder < MinOrder)
                {
                    MinOrder = (int)refOrder;
                    mdModel = md;
                }
            }
            if (mdModel == null && tsgMessages.Any())
                mdModel = tsgMessages.First();

            if (mdModel != null)
            {
                data = context.get_messages(mdModel.ID.ToString(), startDate, endDate).ToList();
                //last message is the result of the config. get the attached DCL.
                PhysicalDeviceModel dcl = (mdModel.Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy)?.RelatedConfigModel as IInstallableConfigModel)?.CurrentlyInstalledModel as PhysicalDeviceModel;
                // These fields are appended whenever a definition is found, even if the window
                // holds no SBE38 messages; the model is the fixed text SBE 38, not the device's
                // model name.
                instrumentData.Append(string.Format(",{0}:{1}", "EXTMOD", "SBE 38"));
                instrumentData.Append(string.Format(",{0}:{1}", "EXTSN", dcl.SerialNo));
                // DCAL fields are appended only when IsNoCalibration is false and a calibration exists.
                if (!dcl.IsNoCalibration && dcl.LatestDeviceCalibration != null && dcl.LatestDeviceCalibration.CalibrationDate.ToShortDateString().Length > 0)
                    instrumentData.Append(string.Format(",{0}:{1}", "EXTDCAL", dcl.LatestDeviceCalibration.CalibrationDate.ToShortDateString()));
            }
            return data;
        }

        /// <summary>
        /// Supplies position data as the repository's reference messages for the Latitude category
        /// in the window, and appends no instrument fields.
        /// </summary>
        private List<message> getGnssMessages(callarelEntities context, DeviceConfigurationModel curDevConfig, DateTime startDate, DateTime endDate, StringBuilder instrumentData)
        {
            List<message> data = new List<message>(_messageRepo.GetReferenceMessagesForCat((int)Constants.DataCategory.Latitude, startDate, endDate));
            return data;
        }

        /// <summary>
        /// Returns the repository's reference messages for the sea surface temperature category in
        /// the window and, when a backing device can be traced, appends SSTMOD, SSTSN and SSTDCAL.
        /// </summary>
        private List<message> getSstMessages(callarelEntities context, DeviceConfigurationModel curDevConfig, DateTime startDate, DateTime endDate, StringBuilder instrumentData)
        {
            List<message> data = new List<message>(_messageRepo.GetReferenceMessagesForCat((int)Constants.DataCategory.Sea_Sur_Temperature, startDate, endDate));
            // With no SST messages nothing is appended, so the instrument line carries no SST
            // fields.
            if (data.Count == 0)
                return data;
            // The category's reference data field comes from the reference data sources, not from
            // curDevConfig.
            DataFieldDefinitionModel sstDF = _refDS.CategoryReferenceDataField[(int)Constants.DataCategory.Sea_Sur_Temperature];
            if (sstDF == null)
            {
                _logger.Info("The Device Configuration has no Sea Surface Temperature data field(s).  The TSG package won't contain values from Sea surface temp.");
                return data;
            }
            // Traces the field to its owning message definition, then to that definition's owning
            // com interface and the device installed on it.
            var mdModel = sstDF.Relationships.Where(m => m.Type == RelationshipType.OwnedBy)
            .Select(md => md.RelatedConfigModel as MessageDefinitionModel).First();
            PhysicalDeviceModel sstPd = (mdModel.Relationships.Find(x => x.Type == RelationshipType.OwnedBy).RelatedConfigModel as ComInterfaceModel).CurrentlyInstalledModel as PhysicalDeviceModel;
            // A missing device drops only the SST instrument fields; the messages are still
            // returned and used for data lines.
            if (sstPd == null)
            {
                _logger.Warn($"Warning: No physical device found for Sea Surface Data Field.  DataField ID: {sstDF.ID}");
                return data;
            }
            instrumentData.Append(string.Format(",{0}:{1}", "SSTMOD", sstPd.ModelNo.SelectedRefModel.Name));
            instrumentData.Append(string.Format(",{0}:{1}", "SSTSN", sstPd.SerialNo));
            // The calibration date is added only for calibrated devices with a recorded
            // calibration.
            if (!sstPd.IsNoCalibration && sstPd.LatestDeviceCalibration != null && sstPd.LatestDeviceCalibration.CalibrationDate.ToShortDateString().Length > 0)
                instrumentData.Append(string.Format(",{0}:{1}", "SSTDCAL", sstPd.LatestDeviceCalibration.CalibrationDate.ToShortDateString()));

            return data;
        }

        /// <summary>
        /// AOML02 packaging format.
        /// </summary>
        private Boolean TsgAoml002Package(StringBuilder packagedData, DeviceConfigurationModel devCfg, List<message> sbe45Messages,
                                            List<message> sbe38Messages, List<message> sstMessages, List<message> gnssMessages)
        {
            // Writes one $AOML002 line per SBE45 message, in list order; an exception stops the
            // loop, keeps the lines already written and returns false.
            try
            {
                // With no SBE45 messages no lines are written and the result is false.
                if (sbe45Messages.Count == 0)
                {
                    _logger.Error("Error: No messages from TSG found.'.  Check if TSG exists and installed to Sensor Interface correctly in CFE.");
                    return false;
                }

                for (int i = 0; i < sbe45Messages.Count; ++i)
                {
                    // Each line begins with the sample time as YMD:yyyyMMdd and HMS:HHmmss
                    // (24-hour), followed by the position, SBE45 INT/SAL/COND, EXT and SST groups,
                    // in that order.
                    message curMsg = sbe45Messages[i];
                    // build up data portion of record, i.e. "$AOML002"
                    string data = $"{AOML_DATA_RECORD},{AOML_DESIGNATOR_YMD}:{curMsg.timestamp.ToString("yyyyMMdd")},{AOML_DESIGNATOR_HMS}:{curMsg.timestamp.ToString("HHmmss")}";
                    // query for the closest GPS record by timestamp prior to SBE45 timestamp.
                    if (gnssMessages.Count > 0)
                    {
                        // Takes the latest GNSS message at or before the SBE45 time and passes
                        // null when none precedes it; if the GNSS list is empty, the position
                        // group is left out rather than written blank.
                        message closestGnssMsg = gnssMessages.Where(m => m.timestamp <= curMsg.timestamp).OrderByDescending(t => t.timestamp).FirstOrDefault();
                        data += BuildLatLonDataString(devCfg, closestGnssMsg);
                    }
                    // The SBE45 group is present on every line.
                    data += BuildSbe45DataString(devCfg, curMsg);

                    // Query for the closest EXT messages by timestamp prior to SBE45 timestamp, all messages should be available by now.
                    if (sbe38Messages.Count > 0)
                    {
                        // With SBE38 messages but none before this sample, EXT is written with an
                        // empty value; with no SBE38 messages at all, EXT is left out.
                        var closestExtMsg = sbe38Messages.Where(m => m.timestamp <= curMsg.timestamp).OrderByDescending(m => m.timestamp).FirstOrDefault();
                        data += BuildTemperatureDataString(devCfg, closestExtMsg, AOML_DESIGNATOR_EXT, (int)Constants.DataCategory.EXT_Temperature);
                    }
                    if (sstMessages.Count > 0)
                    {
                        // Query for the closest SST messages by timestamp prior to SBE45 timestamp, all data should be available at this point.
                        var closestSstMsg = sstMessages.Where(m => m.timestamp <= curMsg.timestamp).OrderByDescending(m => m.timestamp).FirstOrDefault();
                        // SST follows the same rule and uses the sea surface temperature category
                        // to find its value field.
                        data += BuildTemperatureDataString(devCfg, closestSstMsg, AOML_DESIGNATOR_SST, (int)Constants.DataCategory.Sea_Sur_Temperature);
                    }

                    packagedData.AppendLine(data);
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error building TSG AOML002 package data.");
                return false;
            }
        }

        /// <summary>
        /// Returns one ,designator:value pair for a temperature message, with an empty value when
        /// the message is null or its definition lacks a field of the category. Any exception, such
        /// as a definition that is not a FixedMessageDefModel or no observation for the field, is
        /// logged and returns an empty string, so the designator is dropped from the line.
        /// </summary>
        private string BuildTemperatureDataString(DeviceConfigurationModel devCfg, message curMsg, string designator, int df_type_id)
        {
            try
            {
                if (curMsg == null)
                    return $",{designator}:{string.Empty}";
                string newData = string.Empty;
                var msgDef = devCfg.ConfigModels[curMsg.message_definition_id] as FixedMessageDefModel;
                var observations = _parser.Parse(curMsg).ToList();
                // The first data field of the requested category selects the observation whose
                // source id matches it, and that observation's value string is written as parsed.
                var curDF = msgDef.DataFieldDefinitions.Where(d => d.Category.SelectedRefModel.ID == df_type_id).FirstOrDefault();

                newData += string.Format(",{0}:{1}", designator, (curDF != null) ? observations.First(o => o.Source.Id == curDF.ID).AsValueString : string.Empty);
                return newData;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error to retrieve temperature value from messages.");
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the INT, SAL and COND pairs for one SBE45 message, taken from the Hull_Tmp_Int,
        /// SBE45_Salinity and Conductivity category fields; a null message gives all three with
        /// empty values.
        /// </summary>
        private string BuildSbe45DataString(DeviceConfigurationModel devCfg, message curMsg)
        {
            try
            {
                if (curMsg == null)
                    return $",{AOML_DESIGNATOR_INT}:{string.Empty},{AOML_DESIGNATOR_SAL}:{string.Empty},{AOML_DESIGNATOR_COND}:{string.Empty}";
                string newData = string.Empty;
                var msgDef = devCfg.ConfigModels[curMsg.message_definition_id] as FixedMessageDefModel;
                var observations = _parser.Parse(curMsg).ToList();
                // Each category is resolved on its own, so a definition lacking one of them leaves
                // only that value empty.
                var curDF = msgDef.DataFieldDefinitions.Where(d => d.Category.SelectedRefModel.ID == (int)Constants.DataCategory.Hull_Tmp_Int).FirstOrDefault();

                newData += string.Format(",{0}:{1}", AOML_DESIGNATOR_INT, (curDF != null) ? observations.First(o => o.Source.Id == curDF.ID).AsValueString : string.Empty);

                curDF = msgDef.DataFieldDefinitions.Where(d => d.Category.SelectedRefModel.ID == (int)Constants.DataCategory.SBE45_Salinity).FirstOrDefault();
                newData += string.Format(",{0}:{1}", AOML_DESIGNATOR_SAL, (curDF != null) ? observations.First(o => o.Source.Id == curDF.ID).AsValueString : string.Empty);

                curDF = msgDef.DataFieldDefinitions.Where(d => d.Category.SelectedRefModel.ID == (int)Constants.DataCategory.Conductivity).FirstOrDefault();
                newData += string.Format(",{0}:{1}", AOML_DESIGNATOR_COND, (curDF != null) ? observations.First(o => o.Source.Id == curDF.ID).AsValueString : string.Empty);

                return newData;
            }
            catch (Exception ex)
            {
                // An exception in any of the three lookups discards all three pairs, not just the
                // one that failed.
                _logger.Error(ex, "Error to build SAL, COND and TMP from SBE-45 messages. (buildSbe45DataString)");
                return string.Empty;
            }
        }
    }
}
