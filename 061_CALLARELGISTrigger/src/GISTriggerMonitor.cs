/*
 * Watches one ship's position and speed-over-ground observations against a single GIS trigger
 * definition. It runs the definition's actions when the ship crosses a radius boundary, or when it
 * is judged to have arrived at or departed from a port. Callers feed observations through
 * SetCurrentPosition and SetCurrentSog. Each of these drops samples that come too soon after the
 * last kept one or are out of range, then caches the rest in time-sorted dictionaries trimmed to
 * DataCacheTime minutes. Boundary crossings are decided from positions alone, with a margin check
 * that can span several points, while port events combine cached positions with average speed over
 * consecutive time windows. Both paths end in triggerAction.
 */
using NLog;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.FileRepository;
using CALLAREL.GISTriggerModel;
using CALLAREL.Parsing.Observations;
using CALLAREL.Spatial;
using CALLAREL.TriggerActionModel;
using CALLAREL.TriggerActionRepositories;
using CALLAREL.TriggerActions;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CALLAREL.GISTrigger
{
    /// <summary>
    /// All tuning values are read once in the constructor, so changing app settings later has no
    /// effect on an existing instance.
    /// </summary>
    public class GISTriggerMonitor
    {
        private Logger _logger = LogManager.GetCurrentClassLogger();
        private DataDisseminationProvider _ddProvider;
        private EventProvider _eventProvider;
        private ICallarelFileRepository _fileRepository;
        private MarkCruiseLegActionRepository _markCruiseLegActionRepository;
        private ResilientServiceClient.IServiceNoAuth _serviceNoAuth;
        
        public GISTriggerMonitor(GISTriggerDefinition triggerDefinition, DataDisseminationProvider ddProvider, 
            EventProvider eventProvider, ICallarelFileRepository fileRepository, MarkCruiseLegActionRepository markCruiseLegActionRepository,
            ResilientServiceClient.IServiceNoAuth serviceNoAuth)
        {
            TriggerDefinition = triggerDefinition;

            // Both caches are keyed by observation timestamp, so Last() is the newest sample and
            // First() the oldest; adding a second entry with the same timestamp would make Add
            // throw.
            RecentPositions = new SortedDictionary<DateTime, PositionStatus>() { };
            RecentSogs = new SortedDictionary<DateTime, DoubleObservation>() { };

            // Each setting falls back to its default when missing or empty, and a present value
            // that doesn't parse throws here. DownsampleRate is in seconds and DataCacheTime in
            // minutes, while the margins are compared against Distance results and SOG averages.
            DownsampleRate = String.IsNullOrEmpty(ConfigurationManager.AppSettings["GISTrigger.DownsampleRate"]) ?
                30 : int.Parse(ConfigurationManager.AppSettings["GISTrigger.DownsampleRate"]);
            DataCacheTime = String.IsNullOrEmpty(ConfigurationManager.AppSettings["GISTrigger.DataCacheTime"]) ?
                60 : int.Parse(ConfigurationManager.AppSettings["GISTrigger.DataCacheTime"]);
            BoundaryCrossingMargin = String.IsNullOrEmpty(ConfigurationManager.AppSettings["GISTrigger.BoundaryCrossingMargin"]) ?
                0.25f : float.Parse(ConfigurationManager.AppSettings["GISTrigger.BoundaryCrossingMargin"]);
            PortMargin = String.IsNullOrEmpty(ConfigurationManager.AppSettings["GISTrigger.PortMargin"]) ?
                5.0 : double.Parse(ConfigurationManager.AppSettings["GISTrigger.PortMargin"]);
            StaticMargin = String.IsNullOrEmpty(ConfigurationManager.AppSettings["GISTrigger.StaticMargin"]) ?
                0.5 : double.Parse(ConfigurationManager.AppSettings["GISTrigger.StaticMargin"]);
            DynamicMargin = String.IsNullOrEmpty(ConfigurationManager.AppSettings["GISTrigger.DynamicMargin"]) ?
                1.0 : double.Parse(ConfigurationManager.AppSettings["GISTrigger.DynamicMargin"]);
            // The four window settings are whole minutes. With the defaults, a departure needs 30
            // minutes at dock followed by 10 minutes underway, and an arrival needs 30 minutes
            // underway followed by 10 minutes at dock.
            BeenAtDockTime = String.IsNullOrEmpty(ConfigurationManager.AppSettings["GISTrigger.BeenAtDockTime"]) ?
                new TimeSpan(0, 30, 0) : new TimeSpan(0, int.Parse(ConfigurationManager.AppSettings["GISTrigger.BeenAtDockTime"]), 0);
            DynamicDepartureTime = String.IsNullOrEmpty(ConfigurationManager.AppSettings["GISTrigger.DynamicDepartureTime"]) ?
                new TimeSpan(0, 10, 0) : new TimeSpan(0, int.Parse(ConfigurationManager.AppSettings["GISTrigger.DynamicDepartureTime"]), 0);
            DynamicArrivalTime = String.IsNullOrEmpty(ConfigurationManager.AppSettings["GISTrigger.DynamicArrivalTime"]) ?
                new TimeSpan(0, 30, 0) : new TimeSpan(0, int.Parse(ConfigurationManager.AppSettings["GISTrigger.DynamicArrivalTime"]), 0);
            ArrivedAtDockTime = String.IsNullOrEmpty(ConfigurationManager.AppSettings["GISTrigger.ArrivedAtDockTime"]) ?
                new TimeSpan(0, 10, 0) : new TimeSpan(0, int.Parse(ConfigurationManager.AppSettings["GISTrigger.ArrivedAtDockTime"]), 0);

            // Types 2 and 5 measure from the reference port and type 3 from a fixed point. Any
            // other type leaves ReferencePoint null here, and SetCurrentPosition sets it to the
            // nearest port for types 1 and 4.
            if (triggerDefinition.TriggerType.ID == 2 || triggerDefinition.TriggerType.ID == 5)
            {
                ReferencePoint = triggerDefinition.ReferencePort?.GeographicLocation;
            }
            if (triggerDefinition.TriggerType.ID == 3)
            {
                ReferencePoint = triggerDefinition.ReferencePoint?.Point;
            }

            _ddProvider = ddProvider;
            _eventProvider = eventProvider;
            _fileRepository = fileRepository;
            _markCruiseLegActionRepository = markCruiseLegActionRepository;
            _serviceNoAuth = serviceNoAuth;
        }

        public GISTriggerDefinition TriggerDefinition { get; private set; }

        /// <summary>
        /// Takes the highest timestamp key, so this is the newest kept point, or null before any
        /// point has been accepted.
        /// </summary>
        public PositionStatus LatestPosition
        {
            get
            {
                return RecentPositions.Count == 0 ?  null : RecentPositions.Last().Value;
            }
        }

        /// <summary>
        /// Same rule as LatestPosition, applied to the SOG cache.
        /// </summary>
        public DoubleObservation LatestSog
        {
            get
            {
                return RecentSogs.Count == 0 ? null : RecentSogs.Last().Value;
            }
        }

        public SortedDictionary<DateTime, PositionStatus> RecentPositions { get; }

        public SortedDictionary<DateTime, DoubleObservation> RecentSogs { get; }

        /// <summary>
        /// Centre of the trigger radius and of the PortMargin check in beenSittingAtDock; for types
        /// 1 and 4 it is reassigned on every accepted point.
        /// </summary>
        public GeographicPoint ReferencePoint { get; private set; }

        public int DataCacheTime { get; private set; }

        public int DownsampleRate { get; private set; }

        public float BoundaryCrossingMargin { get; private set; }

        public double PortMargin { get; private set; }
        public double StaticMargin { get; private set; }

        public double DynamicMargin { get; private set; }

        public TimeSpan BeenAtDockTime { get; private set; }

        public TimeSpan DynamicDepartureTime { get; private set; }

        public TimeSpan DynamicArrivalTime { get; private set; }

        public TimeSpan ArrivedAtDockTime { get; private set; }

        /// <summary>
        /// Set when a new point's side of the radius differs from the previous point's. It is
        /// cleared only once a point lies at least BoundaryCrossingMargin from the boundary, so a
        /// crossing can be confirmed several points after it happened.
        /// </summary>
        private bool _boundaryCrossAwaitingValidation = false;
        /// <summary>
        /// UTC wall-clock times of the last departure and arrival that ran actions; MinValue lets
        /// the first of each fire with no cooldown.
        /// </summary>
        private DateTime _portDepartureTriggered = DateTime.MinValue;
        private DateTime _portArrivalTriggered = DateTime.MinValue;

        /// <summary>
        /// Token source of the most recently started MarkCruiseLegAction, replaced each time
        /// another one starts.
        /// </summary>
        private CancellationTokenSource _ctsMarkCruiseLegAction;

        public void SetCurrentPosition(GeographicPointObservation position)
        {
            try
            {
                if (position == null) return;

                // With DownsampleRate 30, a point 20 s after the newest cached point returns here.
                // Points older than the newest also return, because their difference is negative.
                // Cached keys therefore only grow, and Add below meets no duplicates while the
                // rate is positive.
                if (LatestPosition != null && position.Timestamp.Subtract(LatestPosition.Position.Timestamp).TotalSeconds < DownsampleRate) return;

                // Rejects missing or NaN coordinates and double.MinValue coordinates. It also
                // rejects a jump of more than 10 distance units within 10 minutes of the last kept
                // point.
                if (position.Value == null || position.Value.Latitude == double.MinValue || position.Value.Longitude == double.MinValue ||
                    double.IsNaN(position.Value.Latitude) || double.IsNaN(position.Value.Longitude) ||
                    (LatestPosition != null && position.Timestamp.Subtract(LatestPosition.Position.Timestamp) < new TimeSpan(0, 10, 0) && position.Value.Distance(LatestPosition.Position.Value) > 10))
                {
                    _logger.Warn($"Disregarding erroneous downsampled geo point for Trigger Def {TriggerDefinition.TriggerName}({TriggerDefinition.ID}): " +
                       $"Current Lat {position.Value?.Latitude}, Current Lon {position.Value?.Longitude}, Timestamp {position.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}, " +
                       $"Previous Lat {LatestPosition?.Position?.Value?.Latitude}, Previous Lon {LatestPosition?.Position?.Value?.Longitude}, Timestamp {LatestPosition?.Position?.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}, " +
                       $"Reference Point Lat {ReferencePoint?.Latitude}, Reference Point Lon {ReferencePoint?.Longitude}, " +
                       $"Source {position.Source}");
                    return;
                }
                _logger.Info($"Downsampled geo point for Trigger Def {TriggerDefinition.TriggerName}({TriggerDefinition.ID}): Lat {position.Value.Latitude}, " +
                    $"Lon {position.Value.Longitude}, Timestamp {position.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}, " +
                    $"Reference Point Lat {ReferencePoint?.Latitude}, Reference Point Lon {ReferencePoint?.Longitude}, " +
                    $"Source {position.Source}");

                PortModel nearestPort = null;
                // For types 1 and 4 the reference moves with the ship: each accepted point
                // re-targets the nearest port, so the radius is always drawn around whichever port
                // is closest now.
                if (TriggerDefinition.TriggerType.ID == 1 || TriggerDefinition.TriggerType.ID == 4)
                {
                    nearestPort = getClosestPort(position.Value);
                    ReferencePoint = nearestPort.GeographicLocation;
                    _logger.Info($"Closest port for Trigger Def {TriggerDefinition.TriggerName}({TriggerDefinition.ID}): " +
                        $"{nearestPort.Name}({nearestPort.ID}), Lat {ReferencePoint.Latitude}, Lon {ReferencePoint.Longitude}");
                }

                // A positive diff means the point is beyond the radius and maps to status 1,
                // otherwise 0. For example, radius 5 and distance 5.1 give diff 0.1, status 1 and
                // MilesFromBoundary 0.1.
                var distance = position.Value.Distance(ReferencePoint);
                var diff = distance - TriggerDefinition.RadiusNauticalMiles;
                BoundaryStatus locationStatus = (BoundaryStatus)(diff > 0 ? 1 : 0);
                _logger.Info($"Trigger Definition: {TriggerDefinition.TriggerName}, Type: {TriggerDefinition.TriggerType.Name}, Miles from Reference: {distance}, Boundary Radius: {TriggerDefinition.RadiusNauticalMiles}, Miles from Boundary {Math.Abs(diff)}, LocationStatus {locationStatus}");

                var positionStatus = new PositionStatus()
                {
                    Position = position,
                    MilesFromRefPoint = distance,
                    MilesFromBoundary = Math.Abs(diff),
                    LocationStatus = locationStatus
                };

                // Runs before the Add below, so LatestPosition is still the previous point here.
                if (LatestPosition != null && positionStatus.LocationStatus != LatestPosition.LocationStatus)
                {
                    _boundaryCrossAwaitingValidation = true;
                    _logger.Info($"Boundary crossing on Trigger Def {TriggerDefinition.TriggerName}({TriggerDefinition.ID}) awaiting margin check.  Current LocationStatus {positionStatus.LocationStatus}, Last LocationStatus {LatestPosition.LocationStatus}");
                }

                // After this Add, LatestPosition returns this point; the direction checks further
                // down depend on that.
                RecentPositions.Add(positionStatus.Position.Timestamp, positionStatus);

                bool triggerBoundaryCrossed = false;
                if (_boundaryCrossAwaitingValidation)
                {
                    // With margin 0.25, the 5.1 example stays pending, and a later point at 5.3
                    // (0.3 from the boundary) confirms it. If the ship goes back across before
                    // that, the flag stays set, and a point far enough on the other side confirms
                    // a crossing in that direction instead.
                    triggerBoundaryCrossed = positionStatus.MilesFromBoundary >= BoundaryCrossingMargin;
                    var marginString = triggerBoundaryCrossed ?  $"Triggering Boundary Crossed on Trigger Def {TriggerDefinition.ID}" :
                        $"Not Triggering Boundary Crossed on Trigger Def {TriggerDefinition.ID}";
                    _logger.Info($"Current Miles from Boundary {positionStatus.MilesFromBoundary}, Boundary Crossing Margin {BoundaryCrossingMargin}:  {marginString}");
                }
                if (triggerBoundaryCrossed)
                {
                    _boundaryCrossAwaitingValidation = false;
                    // The flag is cleared even when the definition is inactive or has no actions,
                    // so a confirmed crossing is consumed either way.
                    if (TriggerDefinition.Actions != null && TriggerDefinition.IsActive)
                    {
                        _logger.Info($"{TriggerDefinition.TriggerType.Name} Trigger Def {TriggerDefinition.ID} is enabled and triggering on point: Lat {position.Value.Latitude}, " +
                            $"Lon {position.Value.Longitude}, Timestamp {position.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}, " +
                            $"Source {position.Source}");

                        foreach (TriggerActionWithDirection action in TriggerDefinition.Actions)
                        {
                            var portName = "";
                            int? portId = null;
                            // Picks the label and port ID passed to the action. Type 3 gets a
                            // coordinate string and no ID, types 2 and 5 get the reference port,
                            // and other types get the nearest port, reusing the lookup from above
                            // when one was made.
                            switch (TriggerDefinition.TriggerType.ID)
                            {
                                case 3:
                                    portName = $": Lat {TriggerDefinition.ReferencePoint.Point.Latitude}, Lon {TriggerDefinition.ReferencePoint.Point.Longitude}";
                                    break;
                                case 2:
                                case 5:
                                    portName = TriggerDefinition.ReferencePort?.Name;
                                    portId = TriggerDefinition.ReferencePort?.ID;
                                    break;
                                default:
                                    var tempPort = nearestPort ?? getClosestPort(position.Value);
                                    portName = tempPort?.Name;
                                    portId = tempPort?.ID;
                                    break;
                            }
                            // LatestPosition is the current point here, so "Approaching" means the
                            // ship now lies inside the radius.
                            var portAction = LatestPosition.LocationStatus == BoundaryStatus.Inside ? "Approaching" : "Moving away from";
                            // Direction 3 fires on every confirmed crossing, direction 1 only when
                            // the new point is Inside, and direction 2 only when it is Outside.
                            if (action.TriggerDirection.ID == 3)
                            {
                                triggerAction(action.TriggerAction, portName, portId, portAction, position);
                            }
                            else if (action.TriggerDirection.ID == 1 && LatestPosition.LocationStatus == BoundaryStatus.Inside)
                            {
                                triggerAction(action.TriggerAction, portName, portId, portAction, position);
                            }
                            else if (action.TriggerDirection.ID == 2 && LatestPosition.LocationStatus == BoundaryStatus.Outside)
                            {
                                triggerAction(action.TriggerAction, portName, portId, portAction, position);
                            }

                        }
                    }
                }

                // Drops positions more than DataCacheTime minutes before this point; with 60 and a
                // point at 12:00, keys before 11:00 go. The current point is never removed, so
                // First() in the log below always has an entry.
                var earliestTimestamp = position.Timestamp.Subtract(new TimeSpan(0, DataCacheTime, 0));
                var timestampsToClear = RecentPositions.Where(p => p.Key.CompareTo(earliestTimestamp) < 0).Select(p => p.Key).ToList();
                for (var i = 0; i < timestampsToClear.Count(); i++)
                {
                    RecentPositions.Remove(timestampsToClear[i]);
                }
                _logger.Debug($"Cleared RecentPositions before {earliestTimestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")} now there are {RecentPositions.Count} " +
                    $"cached positions from timestamp {RecentPositions.First().Key.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")} to {RecentPositions.Last().Key.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}");

            }
            catch (Exception ex)
            {
                // A failure at any step, including the nearest-port lookup, is logged here;
                // whatever was already cached before the failure stays cached.
                _logger.Error(ex, "Error encountered in SetCurrentPosition");
            }


        }

        /// <summary>
        /// Unlike SetCurrentPosition, this method has no catch, so exceptions reach the caller.
        /// </summary>
        public void SetCurrentSog(DoubleObservation sog)
        {

            if (sog == null) return;

            // Same downsampling rule as for positions, applied against the newest cached SOG.
            if (LatestSog != null && sog.Timestamp.Subtract(LatestSog.Timestamp).TotalSeconds < DownsampleRate) return;

            // Speeds that are NaN, negative or above 30 are discarded without being cached.
            if (double.IsNaN(sog.Value) || sog.Value < 0 || sog.Value > 30)
            {
                _logger.Warn($"Disregarding erroneous downsampled sog for Trigger Def {TriggerDefinition.TriggerName}({TriggerDefinition.ID}): {sog.AsValueString}, Timestamp {sog.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}, Source {sog.Source}");
                return;
            }
            _logger.Info($"Downsampled SOG for Trigger Def {TriggerDefinition.TriggerName}({TriggerDefinition.ID}): {sog.AsValueString}, Timestamp {sog.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}, Source {sog.Source}");

            // Cached before the port checks, so the averages below include this value and
            // RecentSogs is never empty when those checks call First().
            RecentSogs.Add(sog.Timestamp, sog);

            GeographicPointObservation triggerPoint = null;
            PortModel port = null;
            var portStatus = PortStatus.None;
            var portAction = "";

            // After a triggered departure, arrival is blocked for BeenAtDockTime plus
            // DynamicDepartureTime. After a triggered arrival, departure is blocked for
            // DynamicArrivalTime plus ArrivedAtDockTime. With the defaults both cooldowns are 40
            // minutes, and both compare against the current UTC clock rather than observation
            // timestamps.
            var canArrive = DateTime.UtcNow.CompareTo(_portDepartureTriggered.Add(BeenAtDockTime).Add(DynamicDepartureTime)) > 0;
            var canDepart = DateTime.UtcNow.CompareTo(_portArrivalTriggered.Add(DynamicArrivalTime).Add(ArrivedAtDockTime)) > 0;

            // Departure is tested first, and arrival is checked only when departure is blocked or
            // not detected, so one SOG sample yields at most one port event.
            if (canDepart && departedPort(sog, out triggerPoint, out port))
            {
                _logger.Info($"Ship {TriggerDefinition.ShipID} found to have departed port {port.Name}({port.ID})");
                portStatus = PortStatus.Departed;
                portAction = "Departing from";
            }
            else if (canArrive && arrivedPort(sog, out triggerPoint, out port))
            {
                _logger.Info($"Ship {TriggerDefinition.ShipID} found to have arrived port {port.Name}({port.ID})");
                portStatus = PortStatus.Arrived;
                portAction = "Arriving at";
            }

            if(portStatus != PortStatus.None)
            {
                if (TriggerDefinition.Actions != null && TriggerDefinition.IsActive)
                {
                    _logger.Info($"{TriggerDefinition.TriggerType.Name} Trigger Def {TriggerDefinition.ID} is enabled and triggering as {portAction} " +
                        $"port {port.Name}({port.ID}). Current SOG: {LatestSog.AsValueString}, Point: Lat {triggerPoint.Value.Latitude}, " +
                        $"Lon {triggerPoint.Value.Longitude}, Timestamp {triggerPoint.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}," +
                        $" Source {triggerPoint.Source}");

                    // Cooldown times are recorded only when actions actually run, so an inactive
                    // definition never starts a cooldown.
                    if (portStatus == PortStatus.Arrived) _portArrivalTriggered = DateTime.UtcNow;
                    else if(portStatus == PortStatus.Departed) _portDepartureTriggered = DateTime.UtcNow;

                    foreach (TriggerActionWithDirection action in TriggerDefinition.Actions)
                    {
                        // For type 5, a detected port that differs from the reference port is
                        // logged as an error for each action.
                        if (TriggerDefinition.TriggerType.ID == 5 && port?.ID != TriggerDefinition.ReferencePort?.ID)
                        {
                            _logger.Error("Trigger Def is Arrive/Depart Specific Port, but reference port and trigger port do not match: ReferencePort " +
                                $"{TriggerDefinition.ReferencePort?.Name}({TriggerDefinition.ReferencePort?.ID}), " +
                                $"Trigger Port {port?.Name}({port?.ID})");
                        }
                        // Direction 3 fires on any port event, direction 1 only on arrival, and
                        // direction 2 only on departure.
                        if(action.TriggerDirection.ID == 3)
                        {
                            triggerAction(action.TriggerAction, port.Name, port.ID, portAction, triggerPoint);
                        }
                        else if(action.TriggerDirection.ID == 1 && portStatus == PortStatus.Arrived)
                        {
                            triggerAction(action.TriggerAction, port.Name, port.ID, portAction, triggerPoint);
                        }
                        else if (action.TriggerDirection.ID == 2 && portStatus == PortStatus.Departed)
                        {
                            triggerAction(action.TriggerAction, port.Name, port.ID, portAction, triggerPoint);
                        }
                    }
                }
            }

            // Same DataCacheTime trimming as for positions. The cache span must cover the
            // detection windows (40 minutes with the defaults), or the coverage checks in
            // beenSittingAtDock and beenUnderway keep returning false.
            var earliestTimestamp = sog.Timestamp.Subtract(new TimeSpan(0, DataCacheTime, 0));
            var timestampsToClear = RecentSogs.Where(s => s.Key.CompareTo(earliestTimestamp) < 0).Select(s => s.Key).ToList();
            for (var i = 0; i < timestampsToClear.Count(); i++)
            {
                RecentSogs.Remove(timestampsToClear[i]);
            }
            _logger.Debug($"Cleared RecentSogs before {earliestTimestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")} now there are {RecentSogs.Count} " +
                $"cached SOGs from timestamp {RecentSogs.First().Key.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")} to {RecentSogs.Last().Key.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}");
        }

        /// <summary>
        /// Copies the port label, ID, action text and triggering point onto a new TriggerAction
        /// built from the shared providers, then executes it.
        /// </summary>
        private async Task<bool> triggerAction(BaseTriggerActionModel triggerActionModel, string portName, int? portID, string portAction, GeographicPointObservation geographicPoint)
        {
            var triggerAction = new TriggerAction(triggerActionModel, _ddProvider, _eventProvider, _fileRepository, _markCruiseLegActionRepository, _serviceNoAuth)
            {
                PortAction = portAction,
                PortName = portName,
                PortID = portID,
                GeographicPoint = geographicPoint
            };
            _logger.Info($"Executing trigger action {triggerAction.Model.ActionName}({triggerAction.Model.ID}), Type {triggerAction.Model.TriggerActionType.Name}, " +
                $"PortAction {triggerAction.PortAction}, PortName {triggerAction.PortName}, PortID {triggerAction.PortID}");

            // Only MarkCruiseLegAction receives a token. An earlier one whose token is still live
            // is cancelled first, so a newer event supersedes an older run.
            if (triggerActionModel is MarkCruiseLegAction)
            {
                if (_ctsMarkCruiseLegAction != null && !_ctsMarkCruiseLegAction.IsCancellationRequested)
                {
                    _logger.Warn("Cancelling running MarkCruiseLegAction.");
                    try
                    {
                        _ctsMarkCruiseLegAction.Cancel();
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Error encountered cancelling running MarkCruiseLegAction.");
                    }
                }
                _ctsMarkCruiseLegAction = new CancellationTokenSource();
                return await triggerAction.ExecuteAction(_ctsMarkCruiseLegAction.Token);
            }
            return await triggerAction.ExecuteAction();
        }

        /// <summary>
        /// Orders every port in ReferenceModel by distance to the point and takes the first; since
        /// OrderBy is stable, ties keep enumeration order.
        /// </summary>
        private PortModel getClosestPort(GeographicPoint point)
        {
            return ReferenceModel.Instance.Ports.Values.OrderBy(p => point.Distance(p.GeographicLocation)).First();
        }

        /// <summary>
        /// Returns true when, as of asOf, the last cached position is within PortMargin of
        /// ReferencePoint and the average SOG over (asOf − motionlessTime, asOf] is at most
        /// StaticMargin. The port returned is the one nearest that position, which can differ from
        /// ReferencePoint for types 2, 3 and 5.
        /// </summary>
        private bool beenSittingAtDock(DateTime asOf, TimeSpan motionlessTime, out PortModel port)
        {
            port = null;
            _logger.Debug($"Checking whether ship {TriggerDefinition.ShipID} has been sitting at a dock as of: {asOf.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}");
            // Positions at or before asOf; the last of them is the ship's location at that moment.
            var pos = RecentPositions.Where(p => p.Key.CompareTo(asOf) <= 0);
            if (pos.Count() == 0) return false;
            var lastPoint = pos.Last().Value.Position.Value;
            if (lastPoint == null)
            {
                _logger.Debug($"No positions found as of the time requested:  {asOf.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}");
                return false;
            }
            var distance = lastPoint.Distance(ReferencePoint);
            if (distance > PortMargin) return false;

            _logger.Debug($"Ship {TriggerDefinition.ShipID} found to be within the PortMargin radius of the nearest port as of: {asOf.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}");
            var cacheStart = asOf.Subtract(motionlessTime);
            // The SOG history must reach back to the window start. For example, asOf 12:00 with 30
            // minutes needs a cached SOG at or before 11:30, so nothing can be detected until
            // enough history has accumulated.
            if (RecentSogs.First().Key.CompareTo(cacheStart) > 0)
            {
                _logger.Debug($"Motionless time range requested (" +
                    $"{cacheStart.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")} " +
                    $"to {asOf.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}) is not covered by SOG values yet.  " +
                    $"First SOG timestamp {RecentSogs.First().Key.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}, " +
                    $"last SOG timestamp {RecentSogs.Last().Key.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}");
                return false;
            }

            // The window excludes its start and includes asOf, matching beenUnderway so adjacent
            // windows don't share a sample.
            var sogs = RecentSogs.Where(s => s.Key.CompareTo(cacheStart) > 0 && s.Key.CompareTo(asOf) <= 0);
            if (!sogs.Any()) return false;

            var averageSOG = sogs.Select(s => s.Value.Value).Average();
            _logger.Debug($"Average SOG over time range requested ({cacheStart.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")} to " +
                $"{asOf.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}) is {averageSOG}.  StaticMargin is {StaticMargin}.  " +
                $"There are {sogs.Count()} cached SOG values in that timeframe: " +
                $"starting timestamp is {sogs.First().Key.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")} and " +
                $"ending timestamp is {sogs.Last().Key.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}");

            // With the default StaticMargin of 0.5, an average of 0.3 counts as sitting at dock
            // and 0.6 does not.
            if (averageSOG > StaticMargin) return false;
            
            port = getClosestPort(lastPoint);
            _logger.Debug($"Ship {TriggerDefinition.ShipID} found to be sitting at dock in {port.Name}({port.ID}) as of {asOf.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}.");
            return true;
            
        }

        /// <summary>
        /// Returns true when SOG history covers (asOf − underwayTime, asOf] and the average there
        /// is at least DynamicMargin (default 1.0). Unlike beenSittingAtDock, it never looks at
        /// position.
        /// </summary>
        private bool beenUnderway(DateTime asOf, TimeSpan underwayTime)
        {
            _logger.Debug($"Checking whether ship {TriggerDefinition.ShipID} has been underway as of: {asOf.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}");

            var cacheStart = asOf.Subtract(underwayTime);
            if (RecentSogs.First().Key.CompareTo(cacheStart) > 0)
            {
                _logger.Debug($"Underway time range requested (" +
                    $"{cacheStart.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")} " +
                    $"to {asOf.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}) is not covered by SOG values yet.  " +
                    $"First SOG timestamp {RecentSogs.First().Key.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}, " +
                    $"last SOG timestamp {RecentSogs.Last().Key.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}");
                return false;
            }

            var sogs = RecentSogs.Where(s => s.Key.CompareTo(cacheStart) > 0 && s.Key.CompareTo(asOf) <= 0);
            if (!sogs.Any()) return false;

            var averageSOG = sogs.Select(s => s.Value.Value).Average();
            _logger.Debug($"Average SOG over time range requested ({cacheStart.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")} to " +
                $"{asOf.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}) is {averageSOG}.  DynamicMargin is {DynamicMargin}.  " +
                $"There are {sogs.Count()} cached SOG values in that timeframe: " +
                $"starting timestamp is {sogs.First().Key.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")} and " +
                $"ending timestamp is {sogs.Last().Key.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}");

            var underway = averageSOG >= DynamicMargin;
            _logger.Debug($"Ship {TriggerDefinition.ShipID} found to be {(underway ? "" : "not")} underway as of {asOf.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")}.");
            return underway;
        }

        /// <summary>
        /// The dock window ends DynamicDepartureTime before the current SOG, and the underway
        /// window runs from there to the current SOG. With the defaults and a SOG at 12:40, the
        /// ship must be at dock through (12:00, 12:30] and underway through (12:30, 12:40].
        /// </summary>
        private bool departedPort(DoubleObservation currentSog, out GeographicPointObservation triggerPoint, out PortModel port)
        {
            _logger.Debug($"Checking whether ship {TriggerDefinition.ShipID} has departed a port.");
            triggerPoint = null;
            port = null;
            var arrivalEligibilityTime = currentSog.Timestamp;
            var holdingAtPortTime = arrivalEligibilityTime.Subtract(DynamicDepartureTime);
            if (!(beenSittingAtDock(holdingAtPortTime, BeenAtDockTime, out port)))
            {
                return false;
            }
            else {
                var travellingTime = beenUnderway(arrivalEligibilityTime, DynamicDepartureTime);
                // The trigger point is the newest cached position, not one matched to the SOG
                // timestamp.
                if (travellingTime) triggerPoint = LatestPosition.Position;
                return travellingTime;
            }         
        }

        /// <summary>
        /// Mirror of departedPort: with the defaults and a SOG at 12:40, the ship must be underway
        /// through (12:00, 12:30] and then at dock through (12:30, 12:40]. The port comes from the
        /// dock check.
        /// </summary>
        private bool arrivedPort(DoubleObservation currentSog, out GeographicPointObservation triggerPoint, out PortModel port)
        {
            _logger.Debug($"Checking whether ship {TriggerDefinition.ShipID} has arrived in a port.");
            triggerPoint = null;
            port = null;
            var travellingTime = currentSog.Timestamp;
            var arrivalEligibilityTime = travellingTime.Subtract(ArrivedAtDockTime);
            if (!beenUnderway(arrivalEligibilityTime, DynamicArrivalTime))
            {
                return false;
            }
            else
            {
                var isHolding = beenSittingAtDock(travellingTime, ArrivedAtDockTime, out port); ;
                // As in departedPort, the newest cached position becomes the trigger point.
                if (isHolding) triggerPoint = LatestPosition.Position;
                return isHolding;
            }                
        }
    }
}
