/*
 * Builds a copy of a log entry with a newly formatted message and fresh UTC timestamps, keeping
 * the original's source and user identity.
 */
using CALLAREL.EventModel.WCF;
using System;

namespace CALLAREL.EventLogger
{
  public static class EventLoggerExtensions
  {
    public static DiagnosticsLogEntry Clone(this DiagnosticsLogEntry dle, string updatedMessage, params object[] msgArgs)
    {
      lock (dle)
      {
        // The participant is rebuilt from the original's details, not shared, and UserInfo and its
        // Details must be non-null.
        DiagnosticsLogEntry dle2 = new DiagnosticsLogEntry()
        {
          Message = string.Format(updatedMessage, msgArgs),
          Source = dle.Source,
          TimeStamp = DateTime.UtcNow,
          UserInfo = new Participant(new JoinEventMessage()
          {
            EventID = dle.UserInfo.Details.EventID,
            ComputerName = dle.UserInfo.Details.ComputerName,
            Timestamp = DateTime.UtcNow,
            UserID = dle.UserInfo.Details.UserID,
            UserName = dle.UserInfo.Details.UserName
          }, dle.UserInfo.AccessLevel)
        };
        return dle2;
      }
    }
  }
}
