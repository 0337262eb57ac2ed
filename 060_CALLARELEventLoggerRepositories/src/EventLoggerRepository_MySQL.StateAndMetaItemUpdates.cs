namespace CALLAREL.EventLoggerRepositories
{
    using NLog;
    using RENVARIA.Common.Extensions;
    using CALLAREL.LORRAZO.DAL;
    using CALLAREL.ElroDor.Interfaces;
    using CALLAREL.CFEModel.Models;
    using CALLAREL.Common.Interfaces;
    using CALLAREL.TemplateManagerModel.ViewModels.Events;
    using System;
    using System.Linq;
    using System.Runtime.Caching;
    using System.Xml.Linq;

    public partial class EventLoggerRepository_MySQL : IEventLoggerRepository, IDisposable, ICleanupData
    {
        /// <summary>
        /// Returns false only when an exception was caught. A skipped older state and an unknown
        /// event both return true.
        /// </summary>
        public bool SetEventState(System.Guid eventID, XDocument state, bool onlyIfLater = false)
        {
            try
            {
                using (var ctx = new callarelEntities())
                {
                    // retrieve the event's data store record via its ID
                    var evt = ctx.event_data_store.FirstOrDefault(curEvent => curEvent.event_id == eventID);
                    // An unknown event ID counts as handled rather than failed, so the caller gets
                    // true and nothing is written.
                    if (evt == null)
                    {
                        _logger.Warn("Call to SetEventState made for eventID {0}, but no event found by that ID", eventID);
                        return true;
                    }

                    // If an event state is sent to us, we normally want to save it, but if the caller sets onlyIfLater
                    // and the sent state reflects an earlier state than what we already have in the database, the
                    // newer state in the database is kept and the sent state is skipped.
                    if (onlyIfLater && !string.IsNullOrEmpty(evt.current_vm_state))
                    {
                        // get the timestamp of the sent state -- if this timestamp is earlier than the timestamp of the state already
                        // in the database we will skip saving the sent state
                        var timeToCheck = DateTime.Parse(state.Root.Attribute("serialized-time-utc").Value);

                        // get the timestamp of the state already saved in the database
                        var latestVMState = XDocument.Parse(evt.current_vm_state);
                        var latestTime = DateTime.Parse(latestVMState.Root.Attribute("serialized-time-utc").Value);
                        
                        // if the sent state occurred earlier than the state already saved in the database, then DO NOT SAVE IT!
                        if (latestTime > timeToCheck)
                        {
                            _logger.Debug(string.Format("SetEventState: Sent event state for Event ID {0} has an earlier timestamp than the state in the database -- not saving to the database.", eventID));
                            return true;
                        }
                    }

                    // now we can proceed to save the event state to the database
                    _logger.Debug(string.Format("SetEventState: Saving the sent event state for Event ID {0} to the event_data_store table in the database.", eventID));
                    evt.current_vm_state = state.ToString();
                    ctx.SaveChanges();
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to SetEventState made for eventID {0}", eventID);
                return false;
            }
        }

        public DeviceConfigurationModel GetCurrentDeviceConfiguration()
        {
            // The lock makes concurrent callers wait while one of them reads the repository.
            // Without it, each caller that found the cache empty would fetch and store its own
            // copy.
            lock (_cacheLockDevCfg)
            {
                var cache = MemoryCache.Default;
                var cacheName = "GetCurrentDeviceConfiguration";

                // Check cache for the desired model
                var mdlCached = cache[cacheName] as DeviceConfigurationModel;
                if (mdlCached == null)
                {
                    mdlCached = _cfgRepo.CurrentDeviceConfiguration;
                    // A null configuration is never cached, so every call goes to the repository
                    // until it returns a model.
                    if (mdlCached != null)
                    {
                        var policy = new CacheItemPolicy();
                        // The expiry is absolute, so reads do not extend it. A model cached at
                        // 12:00:00 is read again from the repository on the first call after
                        // 12:00:10.
                        policy.AbsoluteExpiration = DateTime.UtcNow.AddSeconds(10.0);
                        cache.Set(cacheName, mdlCached, policy);
                    }
                }

                return mdlCached;
            }
        }

        public bool UpdateMetaItem(System.Guid eventID, System.Guid metaitemID, System.DateTime timestamp, string value)
        {
            _logger.Trace("Call to UpdateMetaItem made for event ID {0}", eventID);
            try
            {
                using (var ctx = new callarelEntities())
                {
                    // Every call inserts a new row, so each measured value is kept as its own
                    // timestamped record rather than replacing an earlier one.
                    ctx.event_metaitem_value.Add(new event_metaitem_value { event_id = eventID, event_metaitem_id = metaitemID, timestamp = timestamp, value = value });
                    ctx.SaveChanges();
                }
            }
            catch (Exception excp)
            {
                _logger.Error(excp, "Error in call to UpdateMetaItem made for eventID {0}", eventID);
                return false;
            }

            return true;
        }
        public bool UpdateSummaryMetaItem(System.Guid eventID, System.Guid metaitemID, 
		    System.DateTime timestamp, string value, bool isInit = false)
        {
            _logger.Trace("Call to UpdateSummaryMetaItem made for event ID {0}", eventID);
            try
            {
                using (var ctx = new callarelEntities())
                {
                    // Query for the existing metaitem value, if any, and update that if possible, or else add the value otherwise

                    if (!isInit)
                    {
                        // The row of this event's metaitem: the same template's other events
                        // share its metaitem IDs.
                        var metaitemValue = ctx.event_metaitem_value.FirstOrDefault(curMI => curMI.event_metaitem_id == metaitemID && curMI.event_id == eventID);
                        if (metaitemValue != null)
                        {
                            metaitemValue.timestamp = timestamp;
                            metaitemValue.value = value;
                            ctx.SaveChanges();
                            return true;
                        }
                    }

                    ctx.event_metaitem_value.Add(new event_metaitem_value { event_id = eventID, event_metaitem_id = metaitemID, timestamp = timestamp, value = value });
                    ctx.SaveChanges();
                }
            }
            catch (Exception excp)
            {
                _logger.Error(excp, "Error in call to UpdateSummaryMetaItem made for eventID {0}", eventID);
                return false;
            }

            return true;
        }

        public bool UpdateSummaryMetaItemSource(System.Guid eventID, SummaryMetaItemViewModel vm,
            System.DateTime timestamp, string value, System.Guid sourceID, int sourceIndex)
        {
            _logger.Trace("Call to UpdateSummaryMetaItemSource made for event ID {0}", eventID);
            try
            {
                using (var ctx = new callarelEntities())
                {
                    // query for the event_metaitem_value that corresponds to this metaitem and associated with this event   
                    var metaitemValue = ctx.event_metaitem_value.FirstOrDefault(curMIV => curMIV.event_metaitem_id == vm.ID && curMIV.event_id == eventID);
                    var metaitemValueID = metaitemValue.event_metaitem_value_id;

                    ctx.event_metaitem_summary_source.Add(
                        new event_metaitem_summary_source
                        {
                            event_metaitem_value_id = metaitemValueID,
                            source_id = sourceID,
                            source_index = (short)sourceIndex,
                            timestamp = timestamp,
                            value = value
                        });
                    ctx.SaveChanges();
                }
            }
            catch (Exception excp)
            {
                _logger.Error(excp, "Error in call to UpdateSummaryMetaItem made for eventID {0}", eventID);
                return false;
            }

            return true;
        }
    }
}
