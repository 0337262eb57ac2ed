/*
 * Builds historical datasets from stored observation sets for a requested list of fields and a
 * time range. GenerateHistoricalDataSet reads message sets from the observation repository. It
 * then either collects each field's plain readings or, when an interval is given, feeds them to
 * one QuartileObservationFactory per field. Both paths use ParseObservation, which asks the source
 * repository to split a message observation into per-field observations. The source repository is
 * shared by every call, and HandleConfigurationPublish clears its CurrentDevCfg.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using NLog;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor;
using CALLAREL.DataManagerRepositories;
using CALLAREL.Extensions;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.SignalR;

namespace CALLAREL.DataManagerModel
{
    public class DataManager : IDataManager
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used both to parse message observations into field observations and to look up fields by
        /// message id.
        /// </summary>
        private readonly ISourceRepository _sourceRepository;

        private IObservationRepository ObservationRepository { get; set; }

        public DataManager(IObservationRepository obRep, ISourceRepository sRep)
        {
            ObservationRepository = obRep;
            _sourceRepository = sRep;
        }

        public ObservationSet[] GenerateHistoricalDataSet(DatasetRequest req)
        {
            // FieldIds must hold at least one id, since Aggregate with no seed throws on an empty
            // sequence.
            _logger.Info("Creating Historical data set from {0} to {1} for {2}", req.StartTime, req.EndTime, req.FieldIds.Select(x => x.Id.ToString()).Aggregate((y, z) => y + "," + z));
            // SpecifyKind only relabels the request times as UTC and keeps their ticks.
            // GenerateAllHistoricalDataSetCode instead converts its times.
            var utcEndTime = DateTime.SpecifyKind(req.EndTime, DateTimeKind.Utc);
            var utcStartTime = DateTime.SpecifyKind(req.StartTime, DateTimeKind.Utc);
            _logger.Debug("Converted times ({0},{1}) to ({2},{3})", req.StartTime, req.EndTime, utcStartTime, utcEndTime);
            _logger.Debug("Getting dataset from database");
            var messageSets = ObservationRepository.ObservationsFromDatabase(req.FieldIds, utcStartTime, utcEndTime);
            var data = new List<ObservationSet>();

            // A positive Interval selects the boxed quartile path. Zero or a negative value
            // returns the raw filtered readings.
            return (req.Interval > 0) ? GetQuartileObservations(req, data, messageSets).ToArray() : GetDataFieldObservations(req, messageSets).ToArray();
        }

        private List<ObservationSet> GetDataFieldObservations(DatasetRequest req, ObservationSet[] messageSets)
        {
            var fields = new List<ObservationSet>();

            foreach (var messageSet in messageSets)
            {
                var messageObservations = messageSet.Observations.ToArray();
                // Keyed by field source and rebuilt for each message set, so one field seen in two
                // message sets yields two separate ObservationSets.
                var observations = new Dictionary<SourceId, List<DoubleObservation>>();
                foreach (var observation in messageObservations)
                {
                    // Only parsed fields whose source is in the request survive. A message with no
                    // requested field adds nothing.
                    var datafields = ParseObservation(observation).Where(o => req.FieldIds.Contains(o.Source)).ToList();
                    foreach (var datafield in datafields)
                    {
                        List<DoubleObservation> fieldReadings;
                        if (!observations.TryGetValue(datafield.Source, out fieldReadings))
                        {
                            fieldReadings = new List<DoubleObservation>();
                            observations.Add(datafield.Source, fieldReadings);
                        }
                        foreach (var obs in datafield.Observations)
                            try
                            {
                                // Readings whose string form is NaN, Double.MinValue or
                                // Int32.MinValue are left out. A reading that is not a
                                // DoubleObservation throws on the cast, and the catch logs it and
                                // moves on to the next one.
                                if (obs.AsValueString != "NaN" && obs.AsValueString != Double.MinValue.ToString() && obs.AsValueString != Int32.MinValue.ToString())
                                {
                                    fieldReadings.Add((DoubleObservation)obs);
                                }
                            }
                            catch (Exception ex2)
                            {
                                _logger.Error(ex2, "DataManager.GetDataFieldObservations error");
                            }                     
                    }
                }

                // Only message sets that produced at least one requested field are returned.
                // Each matching field gets its own set, labelled with that field.
                foreach (var pair in observations)
                    fields.Add(new ObservationSet(pair.Key, pair.Value));
            }

            return fields;
        }

        private List<ObservationSet> GetQuartileObservations(DatasetRequest request, List<ObservationSet> fields, ObservationSet[] messageSets)
        {
            var data = new List<ObservationSet>();
            foreach (var messageSet in messageSets)
            {
                var messageObservations = messageSet.Observations.ToArray();
                var datafield = _sourceRepository.GetDatafieldIdsFromMessageId(messageSet.Source);
                // Factories are kept per message set and per field, so every returned set covers
                // one field within one message set.
                var quartileFactories = new Dictionary<SourceId, QuartileObservationFactory>();
                foreach (var observation in messageObservations)
                {
                    var fieldObservations = ParseObservation(observation).Where(o => request.FieldIds.Contains(o.Source)).ToList();
                    foreach (var f in fieldObservations)
                    {
                        QuartileObservationFactory quartileFactory;
                        if (!quartileFactories.TryGetValue(f.Source, out quartileFactory))
                        {
                            // The factory is created with the message source and the interval. Its
                            // Source is then set to the field, which labels the resulting set.
                            quartileFactory = new QuartileObservationFactory(messageSet.Source, request.Interval);
                            quartileFactory.Source = f.Source;
                            quartileFactories.Add(f.Source, quartileFactory);
                        }
                        // Only the first observation of each parsed field is boxed. A null or NaN
                        // value is passed on as null.
                        var val = ((DoubleObservation)f.Observations[0])?.Value;
                        if ((val == null) || Double.IsNaN(val.Value)) val = null;
                        var timestamp = ((DoubleObservation)f.Observations.ToList()[0])?.Timestamp;
                        quartileFactory.AppendData(timestamp, val, request.Interval);
                        fields.Add(f);
                    }
                }
                foreach (var quartileFactory in quartileFactories.Values)
                {
                    // Called once per factory, after every reading of the message set has been
                    // appended and before the set is read out.
                    quartileFactory.AddLastBox();
                    data.Add(quartileFactory.GetObservationSet());
                }
            }

            return data;
        }

        public ObservationSet[] GenerateAllHistoricalDataSetCode(DatasetRequest req)
        {
            // Both the start and the end are converted to UTC.
            var utcStartTime = new DateTime(req.StartTime.ToUniversalTime().Ticks, DateTimeKind.Utc);
            var utcEndTime = new DateTime(req.EndTime.ToUniversalTime().Ticks, DateTimeKind.Utc);
            var all = ObservationRepository.ObservationsFromDatabase(utcStartTime, utcEndTime);
            return all;
        }
        /// <summary>
        /// The start and end times are passed through unchanged, with no UTC relabelling or
        /// conversion.
        /// </summary>
        public ObservationSet GetObservations(SourceId id, DateTime start, DateTime end)
        {
            var all = ObservationRepository.ObservationsFromDatabase(id, start, end);
            return all;
        }
        /// <summary>
        /// Returns one ObservationSet per distinct source among the parsed observations. For
        /// example, parsed sources A, B, A give two sets: A with two observations and B with one.
        /// </summary>
        public ObservationSet[] ParseObservation(Observation value)
        {
            var messageObservation = value as MessageObservation;
            // Values that are null, or whose source is not a Message source, give an empty array.
            if (value != null && value.Source.SourceType == SourceType.Message)
            {
                var messageObs = _sourceRepository.ParseObservations(messageObservation);
                if (messageObs.Length > 0)
                    return messageObs.GroupBy(x => x.Source)
                        .Select(
                            source =>
                                new ObservationSet(source.Key,
                                    source.AsEnumerable()))
                        .ToArray();
            }
            return new ObservationSet[] { };
        }

        /// <summary>
        /// Same parsing as ParseObservation, but the observations are returned flat rather than
        /// grouped by source.
        /// </summary>
        public Observation[] ParseMessageObservation(Observation value)
        {
            var messageObservation = value as MessageObservation;
            if (value != null && value.Source.SourceType == SourceType.Message)
            {
                return _sourceRepository.ParseObservations(messageObservation);
            }

            return new Observation[] { };
        }

        /// <summary>
        /// Runs when a configuration is published and drops the repository's current CurrentDevCfg.
        /// </summary>
        public void HandleConfigurationPublish()
        {
            _sourceRepository.CurrentDevCfg = null;
        }
    }
}
