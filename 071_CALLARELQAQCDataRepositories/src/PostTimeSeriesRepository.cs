using MySql.Data.MySqlClient;
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.QAQCDefinitionRepositories.Interfaces;
using CALLAREL.QAQCModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Caching;
using System.Threading.Tasks;

namespace CALLAREL.QAQCDataRepositories
{
    public class PostTimeSeriesRepository : Interfaces.IPostTimeSeriesRepository
    {
        private readonly IDeviceConfigurationRepository _cfgRepo;
        private readonly IObservationParser _parser;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private static object _devCfgLock = new object();
        private static object _msgForDayLock = new object();
        private static object _dfValuesForDayLock = new object();

        public PostTimeSeriesRepository(IDeviceConfigurationRepository cfgRepo, IAppSettingsRepository appSettingsRepo, IQAQCDefinitionRepository qaqcRepository, IObservationParser parser)
        {
            _cfgRepo = cfgRepo;
            _parser = parser;
        }

        /// <summary>
        /// Subsamples all data for the specified range/data field. <see cref="GetSubSampledDataForDay(DateTime, Guid, int)"/> is used to break the work into smaller pieces.
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <param name="dfdId"></param>
        /// <param name="intervalInSeconds"></param>
        /// <returns></returns>
        public async Task<List<DataFieldSamplePoint<decimal>>> GetSubSampledDataForDataFieldAsync(DateTime startDate, DateTime endDate, Guid dfdId, int intervalInSeconds = 60)
        {
            List<DataFieldSamplePoint<decimal>> dataset = new List<DataFieldSamplePoint<decimal>>();
            // The end date is inclusive, and each day is fetched one after another rather than in
            // parallel.
            for (DateTime curDate = startDate; curDate <= endDate; curDate = curDate.AddDays(1))
            {
                dataset.AddRange(await GetSubSampledDataForDayAsync(curDate, dfdId, intervalInSeconds));
            }
            return dataset;
        }

        /// <summary>
        /// Subsamples all data for the specified day.  Decimation happens based on the value of <paramref name="intervalInSeconds"/>.
        /// </summary>
        /// <param name="day"></param>
        /// <param name="dfdId"></param>
        /// <param name="intervalInSeconds">The decimation factor.</param>
        /// <returns></returns>
        public Task<List<DataFieldSamplePoint<decimal>>> GetSubSampledDataForDayAsync(DateTime day, Guid dfdId, int intervalInSeconds = 60)
        {
            return Task.Run(() => GetSubSampledDataForDay(day, dfdId, intervalInSeconds));
        }


        /// <summary>
        /// Subsamples all data for the specified day.  Decimation happens based on the value of <paramref name="intervalInSeconds"/>.
        /// </summary>
        /// <param name="day"></param>
        /// <param name="dfdId"></param>
        /// <param name="intervalInSeconds">The decimation factor.</param>
        /// <returns></returns>
        public List<DataFieldSamplePoint<decimal>> GetSubSampledDataForDay(DateTime day, Guid dfdId, int intervalInSeconds = 60)
        {
            _logger.Trace("Call to GetSubSampledDataForDay made for {0} against data field definition ID {1} with decimation factor of {2} seconds", day, dfdId, intervalInSeconds);
            List<DataFieldSamplePoint<decimal>> data = new List<DataFieldSamplePoint<decimal>>();
            // A zero interval would never advance the loop below.
            if (intervalInSeconds <= 0)
                return data;

            List<DecimalObservation> dataFieldValues = GetDataFieldValuesForDay(day, dfdId);

            // Each bucket is centred on its timestamp and spans half an interval either side. With
            // 60 seconds, the first point is 00:00:30 and covers 00:00:00 up to but excluding
            // 00:01:00. With an odd interval, such as 61, the extra second falls on the upper
            // side of each bucket.
            for (DateTime curTimestamp = day.Date.AddSeconds((intervalInSeconds / 2));
                 curTimestamp < day.Date.AddDays(1); curTimestamp = curTimestamp.AddSeconds(intervalInSeconds))
            {
                List<DecimalObservation> datapointSet = dataFieldValues
                                                        .Where(o => o.Timestamp >= curTimestamp.AddSeconds(-1 * (intervalInSeconds / 2))
                                                                 && o.Timestamp < curTimestamp.AddSeconds(intervalInSeconds - (intervalInSeconds / 2)))
                                                                .ToList();

                // Empty buckets still produce a point, with Avg, Min and Max set to zero, so every
                // day yields the same fixed count of points. At 60 seconds that is 1440.
                if (datapointSet.Any())
                    data.Add(new DataFieldSamplePoint<decimal>()
                    {
                        Timestamp = curTimestamp,
                        Avg = Convert.ToDecimal(datapointSet.Select(o => o.Value).Average()),
                        Min = Convert.ToDecimal(datapointSet.Select(o => o.Value).Min()),
                        Max = Convert.ToDecimal(datapointSet.Select(o => o.Value).Max())
                    });
                else
                    data.Add(new DataFieldSamplePoint<decimal>()
                    {
                        Timestamp = curTimestamp,
                        Avg = 0,
                        Min = 0,
                        Max = 0
                    });

            }
            return data;
        }

        /// <summary>
        /// Calculates the values of the data field definition for the specified day.
        /// </summary>
        /// <param name="day">The day to calculate the values for.</param>
        /// <param name="dfdId">The ID of the data field definition to calculate.</param>
        /// <returns>A <see cref="List{DecimalObservation}"/> with the <see cref="DecimalObservation.Value">values</see>, <see cref="DecimalObservation.Timestamp">timestamps</see>, and <see cref="DecimalObservation.Source">source (<see cref="SourceId"/>s</see> of the data field definition over the specified day.</returns>
        public List<DecimalObservation> GetDataFieldValuesForDay(DateTime day, Guid dfdId)
        {
            _logger.Trace("Call to GetDataFieldValuesForDay made for {0} against data field definition ID {1}", day, dfdId);
            // One static lock spans the cache check, the load and the Set across all instances.
            // Concurrent callers asking for the same day and field therefore load it once, but
            // requests for different keys also wait on each other.
            lock (_dfValuesForDayLock)
            {
                var cache = MemoryCache.Default;
                // The key uses the DateTime's string form, so it depends on the current culture.
                // It is separate from the Ticks-based key used for messages.
                var key = $"getDataFieldValuesForDay{day.Date}_{dfdId}";
                List<DecimalObservation> dataFieldValues = cache[key] as List<DecimalObservation>;
                if (dataFieldValues == null)
                {
                    dataFieldValues = new List<DecimalObservation>();
                    try
                    {
                        Guid msgDefId = getMessageDefForDFDId(dfdId, day);
                        List<Observation<string>> messages = getMessagesForDay(day, msgDefId);
                        Stopwatch sw = new Stopwatch();
                        ConcurrentBag<Observation> dfValues = new ConcurrentBag<Observation>();
                        // Setups are walked newest first, so each one claims the messages at or
                        // after its release time. Those messages are then removed, and the next
                        // older setup only sees what came earlier. Each message is therefore
                        // decoded with the setup in force when it arrived. Changing the order
                        // would let an older setup claim newer messages.
                        foreach (var curCfg in getDevConfigsForDay(day).OrderByDescending(dc => dc.ReleaseTimestamp))
                        {
                            List<Observation<string>> thisReleaseMessages = messages.Where(m => m.Timestamp >= curCfg.ReleaseTimestamp).ToList();
                            // Except compares by equality and also drops duplicates, so identical
                            // message observations collapse to one.
                            messages = messages.Except(thisReleaseMessages).ToList();
                            // The cast yields null when the setup entry for the message definition
                            // is not a MessageDefinitionModel, and the indexer throws when the
                            // definition is absent. Either way the catch below handles it.
                            MessageParser parser = MessageParser.Create(curCfg.ConfigModels[msgDefId] as MessageDefinitionModel);
                            // First throws when this setup has no parser for the field, and the
                            // catch below then turns the whole day into an empty, uncached result.
                            IDataFieldParser dfParser = parser.DataFieldParsers.First(df => df.Source.Id == dfdId);

                            foreach (Observation<string> msg in thisReleaseMessages)
                            {
                                Observation curParsedValue;
                                if (dfParser.TryParse(msg as MessageObservation, out curParsedValue) && curParsedValue != null)
                                    dfValues.Add(curParsedValue);
                            }
                        }
                        // A "NaN" value is stored as 0, so it pulls the averages down instead of
                        // being skipped. Timestamps are marked UTC without conversion, which
                        // assumes the stored times are already UTC.
                        dataFieldValues = dfValues.OrderBy(ob => ob.Timestamp).Select(o => new DecimalObservation(o.Source, DateTime.SpecifyKind(o.Timestamp, DateTimeKind.Utc), o.AsValueString == "NaN" ? 0 : decimal.Parse(o.AsValueString))).ToList();
                        // Empty results are not cached, so a day with no data is queried again on
                        // every call.
                        if (dataFieldValues != null && dataFieldValues.Any())
                        {
                            var cacheItemPolicy = new CacheItemPolicy
                            {
                                AbsoluteExpiration = DateTime.UtcNow.AddMinutes(10),
                            };
                            cache.Set(key, dataFieldValues, cacheItemPolicy);
                        }
                    }
                    catch (Exception exc)
                    {
                        _logger.Error(exc, "Error in call to GetDataFieldValuesForDay made for {0} against data definition ID {1}", day, dfdId);
                    }
                }
                return dataFieldValues;
            }
        }

        /// <summary>
        /// Returns the messages for the specified day.  Results are cached for 10 minutes for <paramref name="msgDefId"/> and <paramref name="day"/> combination.
        /// </summary>
        /// <param name="day"></param>
        /// <param name="msgDefId"></param>
        /// <returns></returns>
        private List<Observation<string>> getMessagesForDay(DateTime day, Guid msgDefId)
        {
            _logger.Trace("Call to GetMessagesForDay made for {0} against message definition ID {1}", day, msgDefId);
            lock (_msgForDayLock)
            {
                ObjectCache cache = MemoryCache.Default;
                var cacheItemPolicy = new CacheItemPolicy
                {
                    AbsoluteExpiration = DateTime.UtcNow.AddMinutes(10)
                };
                var key = $"getMessagesForDay_{day.Date.Ticks}_{msgDefId}";

                List<Observation<string>> messages = cache.Get(key) as List<Observation<string>>;
                if (messages == null)
                {
                    messages = new List<Observation<string>>();
                    try
                    {
                        using (callarelEntities context = new callarelEntities())
                        {
                            messages.AddRange(
                                context.get_messages_for_day(day, msgDefId.ToString(), true)
                                       .Select(msg => new MessageObservation(SourceIdFactory.Message(msgDefId, ""), msg)));
                        }

                    }
                    catch (Exception exc)
                    {
                        _logger.Error(exc, "Error in call to GetMessagesForDay made for {0} against message definition ID {1}", day, msgDefId);
                    }
                    // Empty lists, including those left empty after a database failure, are not
                    // cached, so the next call retries the query.
                    if (messages != null && messages.Any())
                    {
                        cache.Set(key, messages, cacheItemPolicy);
                    }
                }
                return messages;
            }
        }

        /// <summary>
        /// Returns the message definition id associated with the specified data field definition on the designated day.
        /// </summary>
        /// <param name="dfdID"></param>
        /// <param name="day"></param>
        /// <returns></returns>
        private Guid getMessageDefForDFDId(Guid dfdID, DateTime day)
        {
            day = day.Date;
            foreach (DeviceConfigurationModel cfg in getDevConfigsForDay(day))
            {
                if (cfg.ConfigModels.ContainsKey(dfdID))
                {
                    var mdef = cfg.ConfigModels[dfdID] as DataFieldDefinitionModel;
                    if (mdef == null)
                        return Guid.Empty;
                    // Only the first setup in the day's list that contains the field decides the
                    // result, and that list is ordered newest release first. This throws when no
                    // Definition relationship exists, because FirstOrDefault returns null before
                    // .ID is read.
                    return mdef.Relationships.FirstOrDefault(msg => msg.Type == RelationshipType.OwnedBy).RelatedConfigModel.ID;
                }
            }
            // Guid.Empty is returned when no setup for the day knows the field. The caller then
            // looks up messages and setups under that id.
            return Guid.Empty;
        }

        /// <summary>
        /// Returns a list of the <see cref="DeviceConfigurationModel">device configurations</see> active as of <paramref name="day"/>.
        /// </summary>
        /// <param name="day"></param>
        /// <returns></returns>
        private List<DeviceConfigurationModel> getDevConfigsForDay(DateTime day)
        {

            day = day.Date;
            lock (_devCfgLock)
            {
                ObjectCache cache = MemoryCache.Default;

                // The key holds only the date, so all callers and data fields share one list of
                // setups per day.
                string key = string.Format("getDevConfigsForDay_{0}", day.Date);

                List<DeviceConfigurationModel> cfgs = cache[key] as List<DeviceConfigurationModel>;
                if (cfgs == null)
                {

                    // Releases are read up to the end of the day, so setups released during the
                    // day are included.
                    DateTime cutoffDate = day.AddDays(1);
                    cfgs = new List<DeviceConfigurationModel>();
                    using (callarelEntities context = new callarelEntities())
                    {
                        // Get the configuation release id and timestamp for every configuration that was active before the end of the designated day ordered by release timestamp desc
                        List<configuration_xml_release> releases = context.configuration_xml_release.Where(c => c.release_timestamp < cutoffDate).OrderByDescending(c => c.release_timestamp).ToList();
                        var releaseData = releases.Select(r => new { xml_release_id = r.xml_release_id, release_timestamp = r.release_timestamp }).ToList();
                        // Releases come newest first, so the first one released before the day
                        // starts is the setup in force at midnight. It and every newer release
                        // from inside the day are kept, and older ones are dropped. If nothing was
                        // released before the day, every release within the day is kept.
                        int idx = releaseData.FindIndex(r => r.release_timestamp < day);
                        if (idx == -1) idx = releaseData.Count - 1;
                        for (int i = 0; i <= idx; i++)
                        {
                            cfgs.Add(_cfgRepo.GetDeviceConfiguration(releaseData[i].xml_release_id));
                        }
                    }
                    if (cfgs != null && cfgs.Any())
                    {
                        var cacheItemPolicy = new CacheItemPolicy
                        {
                            //8/1/2017 Added 1 minute limit due to unknown results on subsampled data
                            //  requests for current day after new config had been released.
                            AbsoluteExpiration = DateTime.UtcNow.AddMinutes(1),
                        };
                        // Past days get a one-hour sliding expiry, since no new release can change
                        // them. The current UTC day keeps the one-minute absolute expiry, so a
                        // release made today is picked up quickly.
                        if (day != DateTime.UtcNow.Date)
                        {
                            cacheItemPolicy = new CacheItemPolicy
                            {
                                SlidingExpiration = TimeSpan.FromHours(1)
                            };
                        }
                        cache.Set(key, cfgs, cacheItemPolicy);

                    }
                }
                return cfgs;
            }
        }

    }
}
