/*
 * Base for the message packagers. It takes a snapshot of the latest observation for every sensor
 * component and holds the factory that maps each packaging format to a packager. Each packager
 * calls GetCurrentSensorValuesForMessage once, then looks up sensor components by ID in the
 * returned dictionary while generating other values itself.
 */
using NLog;
using CALLAREL.Parsing.Observations;
using static CALLAREL.TemplateManagerModel.ViewModels.CustomMessageViewModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALLAREL.DataDisseminator.CustomMessages.Packagers
{
    public abstract class PackagerBase : ICustomMessagePackager
    {
        public abstract string PackageMessage(List<BaseCustomMessageComponent> components);

        protected Dictionary<Guid,Tuple<DateTime,string>> GetCurrentSensorValuesForMessage(List<BaseCustomMessageComponent> components)
        {
            // Maps each component ID to the observation timestamp and its display string; a
            // repeated ID keeps the last entry written.
            Dictionary<Guid, Tuple<DateTime,string>> values = new Dictionary<Guid, Tuple<DateTime,string>>();
            List<SensorCustomMessageComponent> sensors = components.Where(c => c is SensorCustomMessageComponent).Cast<SensorCustomMessageComponent>().ToList();
            foreach (var s in sensors)
            {
                // Without a sensor hub the loop stops, and the dictionary gets no entries for the
                // remaining sensors.
                if (Disseminator.SensorDataHub == null)
                    break;
                Observation obs = Disseminator.SensorDataHub.GetLatestObservation(s.SourceID);
                string strVal = "-Unknown-";
                if (obs != null)
                    strVal = obs.AsValueString;
                // Lat/lon reformatting applies only to coordinate observations that yielded a
                // value. A format not listed keeps the observation's AsValueString.
                if (s is LatLonSensorCustomMessageComponent latLonComp && obs is CoordinateObservation llObs && strVal != "-Unknown-")
                {
                    switch (latLonComp.LatLonFormat)
                    {
                        case LatLonSensorCustomMessageComponent.FormatTypes.exact:
                            // Exact uses the raw received text and falls back to "-Unknown-" when
                            // none was kept.
                            strVal = llObs.OriginalValue ?? "-Unknown-";
                            break;
                        case LatLonSensorCustomMessageComponent.FormatTypes.DecimalDeg:
                            strVal = llObs.Value.ToDD().ToString();
                            break;
                        case LatLonSensorCustomMessageComponent.FormatTypes.DegDecMin:
                            strVal = llObs.Value.ToNMEAString();
                            break;
                        case LatLonSensorCustomMessageComponent.FormatTypes.DegMinSec:
                            strVal = llObs.Value.ToDDMS().ToString();
                            break;
                    }
                }
                // A missing observation yields DateTime.MinValue paired with "-Unknown-", which
                // packagers include as a placeholder value.
                values[s.ID] = new Tuple<DateTime, string>(obs?.Timestamp ?? DateTime.MinValue, strVal);
            }

            return values;
        }

        internal static ICustomMessagePackager GenMessagePackager(PackagingFormats format)
        {
            switch (format)
            {
                case PackagingFormats.Exact:
                    return new ExactPackager();
                case PackagingFormats.CommaDelimited:
                    return new DelimitedPackager(',');
                case PackagingFormats.TabDelimited:
                    return new DelimitedPackager('\t');
                case PackagingFormats.JSON:
                    return new JsonPackager();
                case PackagingFormats.XML:
                    return new XmlPackager();
                default:
                    // Unknown formats return null rather than throwing, so callers must check the
                    // result.
                    return null;
            }
        }
    }
}
