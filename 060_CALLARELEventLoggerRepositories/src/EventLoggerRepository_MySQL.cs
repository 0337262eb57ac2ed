/*
 * Part of a MySQL-backed event logger repository in which every method opens its own
 * callarelEntities context and disposes it before returning. It splits an event's output values
 * into ID-range chunks, builds a zipped event file, reads and writes diagnostics log entries and
 * loads saved event state. Diagnostics are read from the stored event result XML once the event
 * has ended and that file exists, and otherwise from the event_diagnostics_log table. The public
 * methods catch every exception, log it through _logger and return a fallback value: an empty
 * sequence, DateTime.MinValue, false or null.
 */
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using static CALLAREL.EventModel.EventCommon;
using CALLAREL.EventModel.WCF;
using CFE = CALLAREL.LORRAZO.DAL;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CALLAREL.TemplateRespositories;
using CALLAREL.TemplateRepositories;
using RENVARIA.Common.Extensions;
using System.IO.Compression;
using System.Text;
using System.Data.Entity.Validation;

namespace CALLAREL.EventLoggerRepositories
{
  public partial class EventLoggerRepository_MySQL : IEventLoggerRepository, IDisposable, CALLAREL.Common.Interfaces.ICleanupData
  {
    /// <summary>
    /// Chunks are split by row ID, not by position, so StartId and EndId are the first and last
    /// event_output_value_id a chunk covers. Example with IDs 10, 11, 15, 20, 21 and chunkSize 2:
    /// the count is 5 and the chunks are 10–11, 15–20 and 21–21, while i steps 0, 2, 4, 6. Skip is
    /// always 0 and Take is always chunkSize.
    /// </summary>
    private List<OutputDataChunk> getOutputDataChunks(Guid eventId, Guid eventOutputId, int chunkSize)
    {
      using (callarelEntities context = new callarelEntities())
      {
        // The timeout is in seconds and applies to every query on this context, including the one
        // query per chunk in the loop below.
        context.Database.CommandTimeout = 300;  // 5 min
        int totalRecords = context.event_output_value.AsNoTracking().Where(e => e.event_id == eventId && e.event_output_id == eventOutputId).Count();
        // No matching rows gives an empty list, which also keeps First on the next line from
        // failing on an empty set.
        if (totalRecords <= 0) return Enumerable.Empty<OutputDataChunk>().ToList();

        // Get our starting row
        List<OutputDataChunk> xrefs = new List<OutputDataChunk>();
        decimal startId = context.event_output_value.AsNoTracking().Where(e => e.event_id == eventId && e.event_output_id == eventOutputId).OrderBy(e => e.event_output_value_id).Select(e => e.event_output_value_id).First();

        for (int i = 0; i < totalRecords; )
        {
          // calculate xref for this chunk
          decimal endId = context.event_output_value.AsNoTracking().Where(e => e.event_id == eventId && e.event_output_id == eventOutputId && e.event_output_value_id >= startId).OrderBy(e => e.event_output_value_id).Select(e => e.event_output_value_id).Skip(0).Take(chunkSize).Max();
          xrefs.Add(new OutputDataChunk()
          {
            EventId = eventId,
            OutputId = eventOutputId,
            StartId = startId,
            EndId = endId,
            Skip = 0,
            Take = chunkSize
          });
          i += chunkSize;
          // calculate starting ID for next xref
          if (i < totalRecords)
          { startId = context.event_output_value.AsNoTracking().Where(e => e.event_id == eventId && e.event_output_id == eventOutputId && e.event_output_value_id > endId).OrderBy(e => e.event_output_value_id).Select(e => e.event_output_value_id).First(); }
        }
        return xrefs;
      }
    }
    #region Helpers
    private string replaceInvalidFileNameChar(string pathOrFilename)
    {
      // Each invalid character is a split point, so "a:b?c" becomes "a_b_c" and "a<>b" becomes
      // "a__b".
      return string.Join("_", pathOrFilename.Split(Path.GetInvalidFileNameChars()));
    }

    /// <summary>
    /// The template ID comes from the EventTemplate element's id attribute and the name from the
    /// template table. The time comes from the EventResult event-end-time attribute. These lookups
    /// run before the try, so a failure in them reaches the caller rather than returning null.
    /// </summary>
    private byte[] buildEventFile_NetCDF(callarelEntities context, XDocument archivedXML)
    {
      XElement eventTemplateData = archivedXML.Descendants("EventTemplate").FirstOrDefault();
      XElement eventData = archivedXML.Descendants("EventData").FirstOrDefault();
      Guid templateID = Guid.Parse(eventTemplateData.Attribute("id").Value);
      string templateName = context.template.FirstOrDefault((curTpl => curTpl.template_id == templateID)).template_name;
      DateTime createTime = CALLAREL.CFEModel.Models.XmlHelpers.ParseXmlDateTimeString(archivedXML.Element("EventResult").Attribute("event-end-time").Value);
      try
      {
        using (var stream = new MemoryStream())
        {
          // The last argument, true, leaves the memory stream open after the archive is disposed.
          // Disposing the archive writes the zip directory, so ToArray must run after this inner
          // using ends.
          using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true, Encoding.UTF8))
          {
            // The entry name joins the ship name for _shipID, the template name and the end time
            // with underscores. In the format string, T and Z are copied through as literal
            // characters.
            string path = string.Format("{0}_{1}_{2}.nc", ReferenceModel.Instance.Ships[_shipID], templateName, createTime.ToString("yyyyMMddTHHmmssZ"));
            ZipArchiveEntry ncEntry = archive.CreateEntry(path);
            string tmp = "test";
            using (var s = new MemoryStream(System.Text.Encoding.ASCII.GetBytes(tmp)))
            using (var fs = ncEntry.Open())
            { s.CopyTo(fs); }
          }
          return stream.ToArray();
        }
      }
      catch (Exception e)
      {
        _logger.Error(e, "Error building NetCDF event data file!");
      }
      return null;
    }
    #endregion Helpers

    #region Diagnostics Log Messages
    /// <summary>
    /// The level argument works as a minimum severity and defaults to Verbose, which returns every
    /// entry. An unknown event ID logs a warning and returns an empty sequence.
    /// </summary>
    public IEnumerable<DiagnosticsLogEntry> GetDiagnosticsMessages(Guid eventID, EventNotificationLevel lvl = EventNotificationLevel.Verbose)
    {
      IEnumerable<DiagnosticsLogEntry> retValue = Enumerable.Empty<DiagnosticsLogEntry>();
      try
      {
        using (callarelEntities context = new callarelEntities())
        {
          CFE.event_data_store theEvent = context.event_data_store.FirstOrDefault(curEvent => curEvent.event_id == eventID);
          if (theEvent == default(CFE.event_data_store))
          {
            _logger.Warn("Call to GetDiagnosticsMessages made for eventID {0}, but no event found by that ID", eventID);
            return retValue;
          }
          else
          {
            // An event counts as archived only when it has an end time and its result XML file is
            // present. Otherwise the table is read, even for an ended event.
            if (theEvent.ended.HasValue && this.eventResultXmlFileExists(eventID, false))
            {
              // Each entry's fields come from the DiagnosticsLogEntry element's attributes, and
              // its text becomes the Message. Source and access level must parse as the enum names
              // or the whole call falls into the catch.
              retValue =
                this.getEventResultElements(eventID, "DiagnosticsLogEntry")
                  .Select(dle => new DiagnosticsLogEntry()
                  {
                    EventNotificationLevel = dle.Attribute("level").Value,
                    Message = dle.Value,
                    Source = (DiagnosticsLogEntry.EventNotificationSource)Enum.Parse(typeof(DiagnosticsLogEntry.EventNotificationSource), dle.Attribute("source").Value),
                    TimeStamp = CALLAREL.CFEModel.Models.XmlHelpers.ParseXmlDateTimeString(dle.Attribute("timestamp").Value),
                    UserInfo = new Participant(new JoinEventMessage(eventID, dle.Attribute("computer").Value, dle.Attribute("signalr-context-id").Value, dle.Attribute("user-name").Value), (Participant.EventPriviledgeLevel)Enum.Parse(typeof(Participant.EventPriviledgeLevel), dle.Attribute("user-access-level").Value))
                  })
                  .ToList();
              // Filtering is by the level string, and each setting drops the levels below it.
              // Verbose applies no filter.
              if (lvl == EventNotificationLevel.Informative)
              { retValue = retValue.Where(curDLE => curDLE.EventNotificationLevel != EventNotificationLevel.Verbose.ToString()); }
              else if (lvl == EventNotificationLevel.Warnings)
              { retValue = retValue.Where(curDLE => curDLE.EventNotificationLevel != EventNotificationLevel.Verbose.ToString() && curDLE.EventNotificationLevel != EventNotificationLevel.Informative.ToString()); }
              else if (lvl == EventNotificationLevel.Critical)
              { retValue = retValue.Where(curDLE => curDLE.EventNotificationLevel == EventNotificationLevel.Critical.ToString()); }
            }
            else
            {
              // The level filters are added to the IQueryable, so they run in the database. Only
              // the ToList below sends the query.
              IQueryable<CFE.event_diagnostics_log> logs = context.event_diagnostics_log.Where(e => e.event_id == eventID).AsQueryable();
              if (lvl == EventNotificationLevel.Informative)
              { logs = logs.Where(curDLE => curDLE.level != EventNotificationLevel.Verbose.ToString()); }
              else if (lvl == EventNotificationLevel.Warnings)
              { logs = logs.Where(curDLE => curDLE.level != EventNotificationLevel.Verbose.ToString() && curDLE.level != EventNotificationLevel.Informative.ToString()); }
              else if (lvl == EventNotificationLevel.Critical)
              { logs = logs.Where(curDLE => curDLE.level == EventNotificationLevel.Critical.ToString()); }
              // The rows are materialized first because the mapping uses Enum.Parse and object
              // constructors, which run in memory. SpecifyKind marks the stored timestamp as UTC
              // without shifting its value.
              retValue =
                logs.ToList()
                  .Select(curDLE => new DiagnosticsLogEntry()
                  {
                    EventNotificationLevel = curDLE.level,
                    Message = curDLE.message,
                    Source = (DiagnosticsLogEntry.EventNotificationSource)Enum.Parse(typeof(DiagnosticsLogEntry.EventNotificationSource), curDLE.source),
                    TimeStamp = DateTime.SpecifyKind(curDLE.timestamp, DateTimeKind.Utc),
                    UserInfo = new Participant(new JoinEventMessage(curDLE.event_id, curDLE.computer, curDLE.signalr_context_id.ToString(), curDLE.user_name), (Participant.EventPriviledgeLevel)Enum.Parse(typeof(Participant.EventPriviledgeLevel), curDLE.user_access_level))
                  })
                  .ToList();
            }
          }
        }
      }
      catch (Exception e)
      {
        // The exceptions that can occur here are all thrown before retValue is reassigned, so an
        // error returns the initial empty sequence.
        _logger.Error(e, "Error in call to GetDiagnosticsMessages made for eventID {0}", eventID);
      }
      return retValue;
    }

    public DateTime GetTimeOfLastDiagnosticsMessage(Guid eventID)
    {
      DateTime retValue;
      try
      {
        using (callarelEntities context = new callarelEntities())
        {
          // An event with no log rows makes Max fail on the empty set. The catch then returns
          // DateTime.MinValue. Unlike GetDiagnosticsMessages, the result's Kind is not set to UTC.
          retValue = context.event_diagnostics_log.Where(curDLE => curDLE.event_id == eventID).Select(curDLE => curDLE.timestamp).Max();
        }
      }
      catch (Exception e)
      {
        _logger.Error(e, "Error in call to GetTimeOfLastDiagnosticsMessage made for eventID {0}", eventID);
        retValue = DateTime.MinValue;
      }
      return retValue;
    }

    public bool AddDiagnosticsMessages(DiagnosticsLogEntry entry)
    {
      // A single entry goes through the batch path with no event ID and no clearing.
      return this.AddDiagnosticsMessages(new DiagnosticsLogEntry[] { entry });
    }

    /// <summary>
    /// When clearAndThenAddFrom is set, the event's rows with timestamps at or after it are deleted
    /// before the new entries are inserted. Without it, entries are only appended.
    /// </summary>
    public bool AddDiagnosticsMessages(IEnumerable<DiagnosticsLogEntry> logs, Guid? eventID = null, DateTime? clearAndThenAddFrom = null)
    {
      try
      {
        using (callarelEntities context = new callarelEntities())
        {
          if (clearAndThenAddFrom != null)
          {
            if (eventID == null)
            {
              // With no eventID given, the event comes from the first entry. An empty batch then
              // returns false without touching the database.
              DiagnosticsLogEntry template = logs.FirstOrDefault();
              if (template == default(DiagnosticsLogEntry))
              {
                return false;
              }
              else
              {
                eventID = template.EventID;
              }
            }
            context.event_diagnostics_log.RemoveRange(context.event_diagnostics_log.Where(curLog => curLog.event_id == eventID && curLog.timestamp >= clearAndThenAddFrom));
            // The delete is saved on its own, so if the insert below fails, the removed rows stay
            // removed.
            context.SaveChanges();
          }
          // Each row takes its event ID from its own entry, not from the eventID argument.
          // UserInfo.Details.UserID must parse as a Guid, or the call fails and returns false.
          context.event_diagnostics_log.AddRange(logs.Select(curLog => new CFE.event_diagnostics_log() { computer = curLog.UserInfo.Computer, event_id = curLog.EventID, level = curLog.EventNotificationLevel, message = curLog.Message, signalr_context_id = Guid.Parse(curLog.UserInfo.Details.UserID), source = curLog.Source.ToString(), timestamp = curLog.TimeStamp, user_access_level = curLog.UserInfo.AccessLevel.ToString(), user_name = curLog.UserInfo.Username }).ToList());
          context.SaveChanges();
        }
        return true;
      }
      catch (Exception e)
      {
        // When eventID was not passed, and was not filled in from the first entry, the message
        // logs it as empty.
        _logger.Error(e, "Error in call to AddDiagnosticsMessages made for eventID {0}", eventID);
        return false;
      }
    }
    #endregion Diagnostics Log Messages

    #region EventStatePersistenceManager Equivalents

    /// <summary>
    /// The event's current_vm_state text is parsed as XML. Both an unknown event ID and a parse
    /// failure return null, the first with a warning and the second with an error.
    /// </summary>
    public XDocument GetEventState(Guid eventID)
    {
      XDocument retValue = null;
      try
      {
        using (callarelEntities context = new callarelEntities())
        {
          CFE.event_data_store theEvent = context.event_data_store.FirstOrDefault(curEvent => curEvent.event_id == eventID);
          if (theEvent == default(CFE.event_data_store))
          {
            _logger.Warn("Call to GetEventState made for eventID {0}, but no event found by that ID", eventID);
            return retValue;
          }
          else
          { retValue = XDocument.Parse(theEvent.current_vm_state); }
        }
      }
      catch (Exception e)
      {
        _logger.Error(e, "Error in call to GetEventState made for eventID {0}", eventID);
      }
      return retValue;
    }

    #endregion EventStatePersistenceManager Equivalents
  }
}
