using NLog;
using NLog.LayoutRenderers;
using CALLAREL.LORRAZO.DAL;
using System;
using System.IO;
using System.Text;

namespace CALLAREL.Tracing
{
    /// <summary>
    /// Registered as ${callarel-logs}; writes the Logs folder under the DefaultCALLARELFolder app
    /// setting, the folder the Scheduler's SystemLogMaint task cleans. Until the setting can be
    /// read it writes the Logs folder beside the program.
    /// </summary>
    [LayoutRenderer("callarel-logs")]
    public class CallarelLogsLayoutRenderer : LayoutRenderer
    {
        private static string _callarelFolder;

        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            try
            {
                if (_callarelFolder == null)
                    using (callarelEntities entities = new callarelEntities())
                        _callarelFolder = entities.app_settings.Find("DefaultCALLARELFolder")?.setting_value;
            }
            catch (Exception)
            {
                // As for the ship ID: a failed lookup must not stop the logging.
            }
            builder.Append(Path.Combine(_callarelFolder ?? AppDomain.CurrentDomain.BaseDirectory, "Logs"));
        }
    }
}
