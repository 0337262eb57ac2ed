/*
 * Forwards Json.NET serializer trace messages to NLog, turning each into a log event under a
 * logger named for this class and mapping System.Diagnostics trace levels to NLog levels.
 */
using Newtonsoft.Json.Serialization;
using NLog;
using System;
using System.Diagnostics;

namespace CALLAREL.Tracing
{
  public class NLogTraceWriter : ITraceWriter
  {
    private static readonly NLog.Logger Logger = LogManager.GetLogger(nameof(NLogTraceWriter));

    /// <summary>
    /// Verbose lets Json.NET pass every trace message on, so NLog's own rules do the filtering.
    /// </summary>
    public TraceLevel LevelFilter => TraceLevel.Verbose;

    public void Trace(TraceLevel level, string message, Exception ex)
    {
      var logEvent = new LogEventInfo
      {
        Message = message,
        Level = GetLogLevel(level),
        Exception = ex,
      };

      Logger.Log(logEvent);
    }

    private LogLevel GetLogLevel(TraceLevel level)
    {
      switch (level)
      {
        case TraceLevel.Error:
          return LogLevel.Error;
        case TraceLevel.Warning:
          return LogLevel.Warn;
        case TraceLevel.Info:
          return LogLevel.Info;
        case TraceLevel.Off:
          return LogLevel.Off;
        // Verbose lands here and is logged at Trace.
        default:
          return LogLevel.Trace;
      }
    }
  }
}
