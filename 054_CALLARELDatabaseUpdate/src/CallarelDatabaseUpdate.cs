using System;
using System.IO;

namespace CALLAREL.DatabaseUpdate
{
    /// <summary>
    /// The database update runner's log: each message goes to the console and, once the CALLAREL
    /// folder is known, is appended as a line to the given log file.
    /// </summary>
    public static class CallarelDatabaseUpdate
    {
        public static void LogMessage(string logFile, string message)
        {
            Console.WriteLine(message);
            if (!string.IsNullOrEmpty(logFile))
                File.AppendAllText(logFile, message + Environment.NewLine);
        }
    }
}
