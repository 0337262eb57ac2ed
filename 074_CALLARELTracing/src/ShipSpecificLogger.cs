using System;
using System.Globalization;
using NLog;

namespace CALLAREL.Tracing
{
  public static class ShipSpecificLogger
  {
    /// <summary>
    /// Logs the message with the level
    /// </summary>
    /// <param name="message"></param>
    /// <param name="level"></param>
    /// <param name="logger">
    /// A properly initialized logger with a name:
    /// private static readonly Logger Logger = LogManager.GetLogger(nameof(AISDecoder));
    /// </param>
    public static void Log(string message, LogLevel level, Logger logger)
    {
      // Passes 0 as the ship ID; because the property is always set, the renderer prints 0 here,
      // not the process-wide ship ID.
      Log(null, message, 0, level, logger);
    }

    /// <summary>
    /// Logs the exception and message with the level
    /// </summary>
    /// <param name="exception"></param>
    /// <param name="message"></param>
    /// <param name="level"></param>
    /// <param name="logger">
    /// A properly initialized logger with a name:
    /// private static readonly Logger Logger = LogManager.GetLogger(nameof(AISDecoder));
    /// </param>
    public static void Log(System.Exception exception, string message, LogLevel level, Logger logger)
    {
      Log(exception, message, 0, level, logger);
    }

    /// <summary>
    /// Logs the message with the ship id and level
    /// </summary>
    /// <param name="message"></param>
    /// <param name="callingShipID"></param>
    /// <param name="level"></param>
    /// <param name="logger">
    /// A properly initialized logger with a name:
    /// private static readonly Logger Logger = LogManager.GetLogger(nameof(AISDecoder));
    /// </param>
    public static void Log(string message, int callingShipID, LogLevel level, Logger logger)
    {
      Log(null, message, callingShipID, level, logger);
    }

    /// <summary>
    /// Logs the exception and message with the ship id and level
    /// </summary>
    /// <param name="exception"></param>
    /// <param name="message"></param>
    /// <param name="callingShipID"></param>
    /// <param name="level"></param>
    /// <param name="logger">
    /// A properly initialized logger with a name:
    /// private static readonly Logger Logger = LogManager.GetLogger(nameof(AISDecoder));
    /// </param>
    public static void Log(Exception exception, string message, int callingShipID, LogLevel level, Logger logger)
    {
      // Builds the event by hand so the ship ID can travel as an event property read by
      // CurrentShipLayoutRenderer.
      LogEventInfo le = null;
      if (exception == null)
      {
        le = new LogEventInfo(level, logger.Name, message);
      }
      else
      {
        // Empty parameter array: the message is passed with no format arguments.
        le = new LogEventInfo(level, logger.Name, CultureInfo.CurrentCulture, message, new object[0], exception);
      }

      // Always set, even when 0, so the layout renderer uses this value instead of the
      // process-wide ship ID.
      le.Properties[CurrentShipLayoutRenderer.CallingShipIdPropertyName] = callingShipID;

      // Log(le) keeps the event's properties and exception; logger.Fatal(le) and the like would log le.ToString() instead.
      if (level == LogLevel.Fatal)
        logger.Log(le);
      else if(level == LogLevel.Error)
        logger.Log(le);
      else if(level == LogLevel.Warn)
        logger.Log(le);
      else if(level == LogLevel.Info)
        logger.Log(le);
      else if(level == LogLevel.Debug)
        logger.Log(le);
      else if(level == LogLevel.Trace)
        logger.Log(le);
      else
        logger.Error($"LogLevel sent to {nameof(ShipSpecificLogger)} ({level}) not recognized.  Sent message:  {message}");
    }
  }
}
