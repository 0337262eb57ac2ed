using NLog;
using NLog.LayoutRenderers;
using CALLAREL.LORRAZO.DAL;
using System;
using System.Linq;
using System.Text;

namespace CALLAREL.Tracing
{
    /// <summary>
    /// Registered as ${current-shipid}; writes the caller's ship ID if the event carries one,
    /// otherwise the process-wide one.
    /// </summary>
    [LayoutRenderer("current-shipid")]
    public class CurrentShipLayoutRenderer : LayoutRenderer
    {
        public const string CallingShipIdPropertyName = "CallingShipID";

        /// <summary>
        /// Zero means "not resolved yet", so lookup is retried on every Append until a nonzero ID
        /// is found.
        /// </summary>
        private static int _shipID = 0;

        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            try
            {
                //This should only be loaded once. If you are updating the CurrentShip app_setting and need to restart
                // the app-pool, you will need to nullify the _shipID or your updated value will never get pulled.
                if (_shipID == 0)
                {
                    // The environment variable takes precedence over the stored setting; an
                    // unparsable value falls through to the database.
                    string envOverrideCurrentShipID = Environment.GetEnvironmentVariable("DevCurrentShipID");
                    if (envOverrideCurrentShipID != null && int.TryParse(envOverrideCurrentShipID, out int devShipID))
                    {
                        _shipID = devShipID;
                    }
                    else
                    {
                        // If the setting is missing or not an integer, _shipID stays 0 and the
                        // database is queried again on the next log call.
                        using (callarelEntities entities = new callarelEntities())
                        {
                            if (int.TryParse(entities.app_settings.Find("CurrentShipID")?.setting_value, out int processShipID))
                            {
                                _shipID = processShipID;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                //Don't let failure to dermine current ship-id cause core log functionality to fail.
            }

            // The property value must be a boxed int, and this cast sits outside the try block.
            if(logEvent.Properties.ContainsKey(CallingShipIdPropertyName))
                builder.Append((int)logEvent.Properties[CallingShipIdPropertyName]);
            else
                builder.Append(_shipID);
        }
    }
}
