/*
 * Reads and maintains global metadata items, their option values and the current selection stored
 * through the callarelEntities context, and reads values recorded in the XML results of finished
 * events. Every method opens its own short-lived context, logs a trace line on entry, and turns
 * any exception into a logged error plus a fallback result (default, null, empty or false) instead
 * of throwing. Option selection is a per-value flag: SetGlobalMetaItemOptionAsSelected and
 * UpdateGlobalMetaItem rewrite these flags, GetGlobalMetaItem and GetGlobalMetaItems read them
 * back. GetEventDataCached keeps event result documents in the process-wide MemoryCache for ten
 * seconds, guarded by _cacheLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Xml.Linq;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.Common.Interfaces;
using CALLAREL.TemplateManagerModel.ViewModels;
using NLog;

namespace CALLAREL.EventLoggerRepositories
{
    public partial class EventLoggerRepository_MySQL : IEventLoggerRepository, IDisposable, ICleanupData
    {
        /// <summary>
        /// Looks only at the most recently ended event of the template, not at earlier events.
        /// defaultValue is used only when the template has no ended event; if that event has no
        /// matching MetaItem, or anything throws, the result is default(T).
        /// </summary>
        public T GetLastValueOfMetaItem<T>(Guid templateID, Guid miID, string defaultValue)
        {
            _logger.Trace("Call to GetLastValueOfMetaItem made for templateID {0}", templateID);

            var miID_str = miID.ToString();

            try
            {
                using (var ctx = new callarelEntities())
                {
                    //Get latest event of this template where its ended and order by most recent ended 
                    var curRecentEvent =
                        ctx.event_data_store.Where(
                            curEvent => curEvent.template_id == templateID && curEvent.ended.HasValue)
                            .OrderByDescending(curEvent => curEvent.ended).FirstOrDefault();

                    // Example: with T = int and defaultValue "5", a template with no ended events
                    // yields 5; a null defaultValue yields 0.
                    if (curRecentEvent == null)
                        return defaultValue != null ? (T)Convert.ChangeType(defaultValue, typeof(T)) : default(T);

                    // Only the first "EventData" element is searched; any further ones are
                    // ignored.
                    var resultElements = getEventResultElements(curRecentEvent.event_id, "EventData");

                    var result = resultElements.FirstOrDefault();

                    if (result != null)
                    {
                        // The attribute is compared with miID_str, the Guid's ToString form, so
                        // the XML must hold the id in that exact lowercase, hyphenated form. When
                        // the same MetaItem was logged several times, the entry with the latest
                        // parsed timestamp wins.
                        var firstResult = result
                            .Descendants("MetaItem").Where(curMI => curMI.Attribute("metaitem-id").Value == miID_str)
                            .Select(curMI => new { Timestamp = curMI.Attribute("timestamp").Value.ParseXmlDateTimeString(), Val = curMI.Value })
                            .OrderByDescending(curMI => curMI.Timestamp).FirstOrDefault();

                        if (firstResult != null)
                            return (T)Convert.ChangeType(firstResult.Val, typeof(T));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to GetLastValueOfMetaItem made for templateID {0}", templateID);
            }

            return default(T);
        }

        public GlobalMetaItem GetGlobalMetaItem(Guid gmiID)
        {
            _logger.Trace("Call to GetGlobalMetaItem made for GMI ID: " + gmiID);

            try
            {
                using (var ctx = new callarelEntities())
                {
                    // The projection copies only scalar fields and the datatype name; the selected
                    // value is added by a second query below.
                    var result =
                        ctx.event_global_metadata_item.Include("event_global_metadata_datatype")
                            .Include("event_global_metadata_value")
                            .Where(curGMI => curGMI.event_global_metadata_item_id == gmiID)
                            .Select(curGMI => new GlobalMetaItem()
                            {
                                Description = curGMI.metadata_item_description,
                                ID = curGMI.event_global_metadata_item_id,
                                Name = curGMI.metadata_item_name,
                                TypeOfMI = curGMI.event_global_metadata_datatype.datatype_name
                            })
                            .FirstOrDefault();


                    if (result != null)
                    {
                        // Only the first value flagged is_current_selection is taken; if none is
                        // flagged, SelectedValue stays unset.
                        var curSelection =
                            ctx.event_global_metadata_value.Where(
                                v => v.event_global_metadata_item_id == result.ID && v.is_current_selection).FirstOrDefault();

                        if (curSelection != null)
                            result.SelectedValue = new DTObj<Guid>()
                            {
                                ID = curSelection.event_global_metadata_value_id,
                                Name = curSelection.metadata_value
                            };
                    }
                    return result;
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to GetGlobalMetaItem");
            }

            // Reached only after an exception; an unknown ID already returns null from inside the
            // try.
            return null;
        }

        public IEnumerable<GlobalMetaItem> GetGlobalMetaItems()
        {
            _logger.Trace("Call to GetGlobalMetaItems made");

            try
            {
                using (var ctx = new callarelEntities())
                {
                    // ToList materializes the sorted list before the loop, so each item can then
                    // run its own selection query on the same context.
                    var result =
                        ctx.event_global_metadata_item.Include("event_global_metadata_datatype")
                            .Include("event_global_metadata_value")
                            .OrderBy(curGMI => curGMI.metadata_item_name)
                            .Select(curGMI => new GlobalMetaItem()
                            {
                                Description = curGMI.metadata_item_description,
                                ID = curGMI.event_global_metadata_item_id,
                                Name = curGMI.metadata_item_name,
                                TypeOfMI = curGMI.event_global_metadata_datatype.datatype_name
                            }).ToList();

                    // One extra query per item: n items cost n + 1 round trips.
                    foreach (var curGMI in result)
                    {
                        var curSelection =
                            ctx.event_global_metadata_value.Where(
                                v => v.event_global_metadata_item_id == curGMI.ID && v.is_current_selection).FirstOrDefault();

                        if (curSelection != null)
                            curGMI.SelectedValue = new DTObj<Guid>()
                            {
                                ID = curSelection.event_global_metadata_value_id,
                                Name = curSelection.metadata_value
                            };
                    }

                    return result;
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to GetGlobalMetaItems");
            }

            return Enumerable.Empty<GlobalMetaItem>();
        }

        public IList<T> GetGlobalMetaItemOptions<T>(Guid gmiID)
        {
            _logger.Trace("Call to GetGlobalMetaItemOptions made for Global MetaItem ID {0}", gmiID);

            try
            {
                using (var ctx = new callarelEntities())
                {
                    // Values are fetched as strings and converted in memory, since
                    // Convert.ChangeType cannot be translated into a database query.
                    var result =
                        ctx.event_global_metadata_value.Where(curGMIVal => curGMIVal.event_global_metadata_item_id == gmiID)
                            .Select(curVal => curVal.metadata_value).ToList();

                    // Sorting after conversion gives the order of T, not of the text: for T = int
                    // the values "10" and "9" come back as 9, 10, while string order would put
                    // "10" first. A value that cannot convert throws and the method returns an
                    // empty list.
                    return result.Select(curGMIVal => (T)Convert.ChangeType(curGMIVal, typeof(T))).OrderBy(item => item).ToList();
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to GetGlobalMetaItemOptions for Global MetaItem ID {0}", gmiID);
            }

            return Enumerable.Empty<T>().ToList();
        }

        public IEnumerable<DTObj<int>> GetGlobalMetaItemTypes()
        {
            _logger.Trace("Call to GetGlobalMetaItemTypes made");

            try
            {
                using (var ctx = new callarelEntities())
                {
                    var result =
                        ctx.event_global_metadata_datatype.Select(
                            gmiType => new DTObj<int>()
                            {
                                ID = gmiType.event_global_metadata_datatype_id,
                                Name = gmiType.datatype_name
                            }).ToList();

                    return result;
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to GetGlobalMetaItemTypes");
            }

            return Enumerable.Empty<DTObj<int>>().ToList();
        }

        /// <summary>
        /// Returns false for a blank name, a name already in use, an unknown datatype ID or any
        /// exception; true only after the row is saved.
        /// </summary>
        public bool AddGlobalMetaItem(int gmiTypeID, string name, string description = null)
        {
            _logger.Trace("Call to AddGlobalMetaItem made with typeID: {0} for a GMI named '{1}'", gmiTypeID, name);

            try
            {
                using (var ctx = new callarelEntities())
                {
                    if (string.IsNullOrWhiteSpace(name)) return false;

                    //If there's an existing GMI with the same name, don't allow the operation
                    if (ctx.event_global_metadata_item.Any(curGMI => curGMI.metadata_item_name.ToLower() == name.ToLower()))
                        return false;

                    // The datatype must already exist; the new item stores only its ID.
                    if (!ctx.event_global_metadata_datatype.Any(curGMD => curGMD.event_global_metadata_datatype_id == gmiTypeID)) return false;

                    // The key is generated here as a new Guid, so the caller cannot learn the new
                    // item's ID from this method.
                    ctx.event_global_metadata_item.Add(new event_global_metadata_item()
                    {
                        event_global_metadata_item_id = Guid.NewGuid(),
                        event_global_metadata_datatype_id = gmiTypeID,
                        metadata_item_name = name,
                        metadata_item_description = description
                    });

                    ctx.SaveChanges();

                    return true;
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to AddGlobalMetaItem");
            }

            return false;
        }

        public bool DeleteGlobalMetaItem(Guid gmiID)
        {
            _logger.Trace("Call to DeleteGlobalMetaItem made for GMI ID {0}", gmiID);

            try
            {
                using (var ctx = new callarelEntities())
                {
                    // First throws when no item has this ID, and the catch then turns that into a
                    // false result.
                    var result =
                        ctx.event_global_metadata_item.Include("event_global_metadata_value")
                            .Where(curGMI => curGMI.event_global_metadata_item_id == gmiID)
                            .First();

                    if (result == null) return false;

                    //Remove child values first
                    if (result.event_global_metadata_value.Any())
                        ctx.event_global_metadata_value.RemoveRange(result.event_global_metadata_value);

                    ctx.event_global_metadata_item.Remove(result);

                    ctx.SaveChanges();

                    return true;
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to DeleteGlobalMetaItem");
            }

            return false;
        }

        /// <summary>
        /// Duplicate names are refused using a case-insensitive, current-culture comparison against
        /// the values already stored for the item; an unknown gmiID makes First throw and the
        /// method return false.
        /// </summary>
        public bool AddGlobalMetaItemOption(Guid gmiID, string name, bool markAsSelected = false)
        {
            _logger.Trace("Call to AddGlobalMetaItemOption made for GMI ID {0} with option '{1}'", gmiID, name);

            try
            {
                using (var ctx = new callarelEntities())
                {
                    var gmi =
                        ctx.event_global_metadata_item.Include("event_global_metadata_value")
                            .Where(curGMI => curGMI.event_global_metadata_item_id == gmiID)
                            .First();

                    if (gmi.event_global_metadata_value.Any(curGMIV => string.Equals(name, curGMIV.metadata_value, StringComparison.CurrentCultureIgnoreCase))) return false;

                    ctx.event_global_metadata_value.Add(new event_global_metadata_value()
                    {
                        event_global_metadata_item_id = gmi.event_global_metadata_item_id,
                        metadata_value = name
                    });

                    // The new value is saved and the context disposed before selection, so the
                    // separate call below can find it by name in its own context.
                    ctx.SaveChanges();
                }

                // The bool returned by the selection call is not checked; this method returns true
                // once the option is saved, whether or not marking it succeeded.
                if (markAsSelected)
                    SetGlobalMetaItemOptionAsSelected(gmiID, name);

                return true;

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to AddGlobalMetaItemOption");
            }

            return false;
        }

        public bool DeleteGlobalMetaItemOption(Guid gmiID, string name)
        {
            _logger.Trace("Call to DeleteGlobalMetaItemOption made for GMI ID {0} with option '{1}'", gmiID, name);

            try
            {
                using (var ctx = new callarelEntities())
                {
                    var gmi =
                        ctx.event_global_metadata_item.Include("event_global_metadata_value")
                            .Where(curGMI => curGMI.event_global_metadata_item_id == gmiID)
                            .First();

                    // The match ignores case, so deleting "north" removes a stored "North"; when
                    // nothing matches the method returns false.
                    var gmiOptionVal = gmi.event_global_metadata_value
                        .FirstOrDefault(curGMIV => string.Equals(name, curGMIV.metadata_value, StringComparison.CurrentCultureIgnoreCase));

                    if (gmiOptionVal == null) return false;

                    ctx.event_global_metadata_value.Remove(gmiOptionVal);

                    ctx.SaveChanges();

                    return true;
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to DeleteGlobalMetaItemOption");
            }

            return false;
        }

        public bool SetGlobalMetaItemOptionAsSelected(Guid gmiID, string name)
        {
            _logger.Trace("Call to SetGlobalMetaItemOptionAsSelected made for GMI ID {0} with option '{1}'", gmiID, name);

            try
            {
                using (var ctx = new callarelEntities())
                {
                    var gmi =
                        ctx.event_global_metadata_item.Include("event_global_metadata_value")
                            .Where(curGMI => curGMI.event_global_metadata_item_id == gmiID)
                            .First();

                    var gmiOptionVal = gmi.event_global_metadata_value
                        .FirstOrDefault(curGMIV => string.Equals(name, curGMIV.metadata_value, StringComparison.CurrentCultureIgnoreCase));

                    if (gmiOptionVal == null) return false;

                    // Every currently flagged value is cleared before the chosen one is set, and a
                    // single SaveChanges stores both changes, which leaves at most one selected
                    // value for the item.
                    foreach (var v in gmi.event_global_metadata_value.Where(v => v.is_current_selection))
                        v.is_current_selection = false;

                    gmiOptionVal.is_current_selection = true;

                    ctx.SaveChanges();

                    return true;
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to SetGlobalMetaItemOptionAsSelected");
            }

            return false;
        }

        /// <summary>
        /// Replaces the item's name, description and whole option set, and sets the flag on the
        /// option that equals selectedOption. A null options list means no options, so all existing
        /// values are removed.
        /// </summary>
        public bool UpdateGlobalMetaItem(Guid gmiID, string name, string description, IList<string> options, string selectedOption = null)
        {
            _logger.Trace("Call to UpdateGlobalMetaItem made for GMI ID {0} for option '{1}'", gmiID);

            decimal v;

            try
            {
                using (var ctx = new callarelEntities())
                {
                    var gmi =
                        ctx.event_global_metadata_item
                            .Include("event_global_metadata_value")
                                .Include("event_global_metadata_datatype")
                            .Where(g => g.event_global_metadata_item_id == gmiID)
                            .FirstOrDefault();

                    if (gmi == null) return false;

                    gmi.metadata_item_name = name;
                    gmi.metadata_item_description = description;

                    // Blank or whitespace-only options are dropped, so an empty string can never
                    // be a stored option.
                    if (options == null) options = new List<string>();

                    //Remove empty options
                    options = options.Where(op => !string.IsNullOrWhiteSpace(op)).ToList();

                    //Build totally new set of values
                    switch (gmi.event_global_metadata_datatype.datatype_name)
                    {
                        case "integer":
                            // Each option is parsed as double and rounded with Math.Round's
                            // default to-even rule, then duplicates are dropped: "3.7" and "4"
                            // both become "4" and are kept once, and "2.5" becomes "2".
                            options =
                                options
                                    .Select(op => Convert.ToInt32(Math.Round(Convert.ToDouble(op))))
                                    .Distinct()
                                    .Select(op => op.ToString()).ToList();

                            // The selection is rounded the same way, so "3.6" selects "4"; an
                            // unparseable or null selection becomes "", which matches no stored
                            // option and leaves none selected.
                            selectedOption = decimal.TryParse(selectedOption, out v) ? Convert.ToInt64(Math.Round(v)).ToString() : "";
                            break;
                        case "decimal":
                            // decimal.Parse uses the current culture; values that are numerically
                            // equal, such as "1.5" and "1.50", count as duplicates and only the
                            // first one's text is kept.
                            options =
                                options.Select(op => decimal.Parse(op))
                                    .Distinct()
                                    .Select(op => op.ToString()).ToList();

                            // The selection goes through the same decimal round trip, so it
                            // matches an option written in the same form as that option.
                            selectedOption = decimal.TryParse(selectedOption, out v) ? v.ToString() : "";
                            break;
                        default:
                            break;
                    }

                    //Add options that don't yet exist
                    var existingOptions = gmi.event_global_metadata_value.Select(o => o.metadata_value);
                    // The difference uses exact, case-sensitive string equality, and ToList takes
                    // a snapshot before the context changes. Example: stored {"A", "B"} and
                    // options {"B", "C"} add "C" here and remove "A" in the next loop.
                    foreach (var newOption in options.Except(existingOptions).ToList())
                    {
                        ctx.event_global_metadata_value.Add(new event_global_metadata_value()
                        {
                            event_global_metadata_value_id = Guid.NewGuid(),
                            event_global_metadata_item_id = gmi.event_global_metadata_item_id,
                            metadata_value = newOption
                        });
                    }

                    //Remove values that don't exist anymore
                    foreach (var curOptionToRemove in existingOptions.Except(options).ToList())
                    {
                        // The value to remove is found by the same exact text, so "a" would not
                        // remove a stored "A".
                        ctx.event_global_metadata_value.Remove(gmi.event_global_metadata_value.First(o => o.metadata_value == curOptionToRemove));
                    }
                    // Saving the added and removed values first matters because the query below
                    // reads from the database: it must see the new values and no longer return the
                    // removed ones.
                    ctx.SaveChanges();

                    foreach (var curGMI in ctx.event_global_metadata_value.Where(o => o.event_global_metadata_item_id == gmi.event_global_metadata_item_id))
                    {
                        // Every remaining value is reset, so exactly the values equal to
                        // selectedOption are flagged, and none when it is "".
                        curGMI.is_current_selection = curGMI.metadata_value == selectedOption;
                    }

                    // This second save stores only the selection flags; the option changes were
                    // already stored by the save above.
                    ctx.SaveChanges();

                    return true;


                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to UpdateGlobalMetaItem");
            }

            return false;
        }

        /// <summary>
        /// Returns the parsed result document for an event, or null when the event row or its
        /// result file is absent, or on error.
        /// </summary>
        public XDocument GetEventDataCached(Guid eventID)
        {
            try
            {
                // The lock serializes cache checks and loads, so concurrent callers for the same
                // event wait for one load instead of reading the file twice.
                lock (_cacheLock)
                {
                    var cache = MemoryCache.Default;
                    // One cache entry per event ID, in the MemoryCache shared by the whole
                    // process.
                    var cacheKey = string.Format("GetEventDataCached_{0}", eventID);

                    // Callers within the cache window receive the same XDocument instance, so
                    // changes one caller makes to it are seen by the others.
                    XDocument result = cache[cacheKey] as XDocument;

                    if (result == null)
                    {
                        using (var ctx = new callarelEntities())
                        {
                            // Validate the passed in event ID
                            var thisEvent = ctx.event_data_store.FirstOrDefault(curEvent => curEvent.event_id == eventID);
                            // The event must exist in event_data_store and have a result file; if
                            // either is missing, null is returned and nothing is cached.
                            if (thisEvent == null || !eventResultXmlFileExists(eventID, false))
                            {
                                _logger.Warn("Call to GetEventDataCached made for eventID {0}, but no event data for that ID", eventID);
                                return null;
                            }

                            result = getEventResultXmlDoc(eventID);
                        }

                        // Only non-null documents are cached, so a failed load is retried on the
                        // next call.
                        if (result != null)
                        {
                            CacheItemPolicy policy = new CacheItemPolicy();
                            // Absolute expiry: an entry is dropped ten seconds after it was
                            // stored, however often it is read, so later changes to the result
                            // file show up within that time.
                            policy.AbsoluteExpiration = DateTime.UtcNow.AddSeconds(10);

                            cache.Set(cacheKey, result, policy);
                        }
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to GetEventTemplate made for eventID {0}", eventID);
            }

            return null;
        }
    }
}
