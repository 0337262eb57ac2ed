/*
 * Keeps an in-memory copy of the UDP broadcast messages defined in the dissemination repository,
 * keyed by message ID, and announces each change to it through three events. The constructor reads
 * the current set through Disseminator's static properties and only then subscribes to
 * configuration publishes, so Disseminator.DisseminationRepo and Disseminator.CfgMonitor must be
 * assigned first. After that, each publish re-reads the repository and compares it with the
 * dictionary, raising an Added, Changed or Removed event per affected entry. Dispose unsubscribes
 * from the monitor and empties the dictionary.
 */
using NLog;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataDisseminator;
using CALLAREL.DataDisseminationModel;
using CALLAREL.DataDisseminationRepositories;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.DataManagerModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALLAREL.DataDisseminator
{
    internal class AcqUdpDataReporter : IDisposable
    {
        /// <summary>
        /// Maps each broadcast message ID to its model. Changes are written into the existing model
        /// objects in place, so a subscriber that keeps a model from an Added event sees later name
        /// and port edits on that same instance.
        /// </summary>
        public Dictionary<Guid, ACQUDPBroadcastModel> Broadcasts { get; private set; }

        //  Event we can connect subscribers to
        public EventHandler<ACQUDPBroadcastModel> UdpBroadcastAdded;
        public EventHandler<ACQUDPBroadcastModel> UdpBroadcastChanged;
        /// <summary>
        /// Removal passes only the ID, because the model has already been taken out of the
        /// dictionary when this event is raised.
        /// </summary>
        public EventHandler<Guid> UdpBroadcastRemoved;

        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        internal AcqUdpDataReporter()
        {
            _logger.Debug("Creating ACQ UDP Reporter");

            //  Capture the list of what we currently have set up. Need to do it here before we register for config changes
            //  otherwise we'll end up queueing up extras versions in our own collections and cause problems.
            //  Once we're subscribed to the configuration monitor event, it'll keep these lists up-to-date for us

            //  Get list of id, portnumber from current config
            Broadcasts = new Dictionary<Guid, ACQUDPBroadcastModel>();
            foreach (var bm in Disseminator.DisseminationRepo.GetUDPBroadcastMessages())
            {
                // Dictionary.Add throws if the repository returns the same ID twice, and .Value
                // throws if a message has no port number. Either exception leaves the constructor
                // before it subscribes to publishes.
                Broadcasts.Add(bm.ID, new ACQUDPBroadcastModel()
                {
                    DisplayName = bm.DisplayName,
                    MessageID = bm.ID,
                    Timestamp = DateTime.MinValue,
                    Port = bm.UdpBroadcastPortNo.Value
                });
            }

            //  Handle config changes going forward
            Disseminator.CfgMonitor.OnConfigurationPublished += CfgMonitor_OnConfigurationPublished;
        }

        private void CfgMonitor_OnConfigurationPublished(object sender, PublishedConfigurationArgs e)
        {
            _logger.Info("Configuration publish detected, updating UDP Broadcasts");
            // Locking the dictionary stops two overlapping publish notifications from interleaving
            // their updates. Subscribers to the three events run while this lock is held.
            lock (Broadcasts)
            {
                try
                {
                    // Diff example: with A, B and C held and a publish returning A, C and D, D is
                    // added, A and C are compared field by field, and B is removed.
                    var config = Disseminator.DisseminationRepo.GetUDPBroadcastMessages();

                    ACQUDPBroadcastModel m = null;
                    foreach (var bm in config)
                    {
                        if (!Broadcasts.ContainsKey(bm.ID))
                        {
                            //  New model
                            m = new ACQUDPBroadcastModel()
                            {
                                DisplayName = bm.DisplayName,
                                MessageID = bm.ID,
                                Timestamp = DateTime.MinValue,
                                Port = bm.UdpBroadcastPortNo.Value,
                            };
                            Broadcasts.Add(bm.ID, m);
                            fireUdpBroadcastAdded(m);
                        }
                        else
                        {
                            //  Check for what's changed
                            bool changed = false;
                            // Only DisplayName and Port are compared, and the entry keeps its
                            // Timestamp. At most one Changed event is raised per entry, even when
                            // both fields differ.
                            m = Broadcasts[bm.ID];
                            if (m.DisplayName != bm.DisplayName)
                            {
                                m.DisplayName = bm.DisplayName;
                                changed = true;
                            }
                            if (m.Port != bm.UdpBroadcastPortNo.Value)
                            {
                                m.Port = bm.UdpBroadcastPortNo.Value;
                                changed = true;
                            }
                            if (changed)
                                fireUdpBroadcastChanged(m);
                        }
                    }
                    //  Check for removals
                    foreach (var deadId in Broadcasts.Keys.Except(config.Select(bm => bm.ID)).ToList())
                    {
                        // ToList copies the IDs to remove before the loop starts. That is
                        // why Broadcasts can be changed inside this loop without an enumeration
                        // error.
                        Broadcasts.Remove(deadId);
                        fireUdpBroadcastRemoved(deadId);
                    }
                }
                catch (Exception ex)
                {
                    // An exception, such as a message without a port number, stops the update
                    // partway. Entries already processed keep their new state, and events already
                    // raised are not undone.
                    _logger.Error(ex, "Error handling configuration change!");
                }
            }
            // This message is logged whether or not the update above threw.
            _logger.Debug("UDP Broadcasts updated to reflect new config publish");
        }

        private void fireUdpBroadcastAdded(ACQUDPBroadcastModel model)
        {
            _logger.Info("Adding new ACQ UDP Broadcast model - {0}:{1} ({2})", model.DisplayName, model.Port, model.MessageID );
            UdpBroadcastAdded?.Invoke(this, model);
        }

        private void fireUdpBroadcastChanged(ACQUDPBroadcastModel model)
        {
            _logger.Info("Changing existing ACQ UDP Broadcast model to - {0}:{1} ({2})", model.DisplayName, model.Port, model.MessageID);
            UdpBroadcastChanged?.Invoke(this, model);
        }

        private void fireUdpBroadcastRemoved(Guid id)
        {
            _logger.Info("Removing ACQ UDP Broadcast model - {0}", id);
            UdpBroadcastRemoved?.Invoke(this, id);
        }

        public void Dispose()
        {
            _logger.Trace("Disposing of ACQ UDP Data Manager");
            Disseminator.CfgMonitor.OnConfigurationPublished -= CfgMonitor_OnConfigurationPublished;
            // Unsubscribing first means later publishes no longer reach this object. Clearing the
            // dictionary raises no Removed events.
            Broadcasts.Clear();
        }
    }
}
