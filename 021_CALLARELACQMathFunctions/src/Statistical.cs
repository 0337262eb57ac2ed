namespace CALLAREL.ACQ.MathFunctions {
    using System;
    using System.Linq;
    using NLog;
    using CALLAREL.ACQModel.DataFields;
    using CALLAREL.Parsing.Observations;
    using RENVARIA.Common.Extensions;

    /// <summary>
    /// Statistics over DataFieldSeries readings. Skewness, Kurtosis and PearsonCorrelation take the
    /// mean and standard deviation as observations, so callers compute Average and
    /// StandardDeviation first and pass them in.
    /// </summary>
    public class Statistical {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used only by SeaLevelPressure, together with Ra, so z must be in metres and t in kelvin.
        /// </summary>
        private const double g = 9.81; // [m/s^2]
        private const double Ra = 287.05; // [J/(kg*K)]

        /// <summary>
        /// This method calculates the average of a value series.
        /// </summary>
        /// <param name="series">The query Collection.</param>
        /// <returns>
        /// The average of a value series.
        /// </returns>
        public double Average(DataFieldSeries series) {
            // An empty series gives NaN instead of averaging over nothing.
            return series.IsEmpty ? double.NaN : series.Average(item => item.CurrentValue.Value);
        }

        /// <summary>
        /// This method calculates the average of a vector series.
        /// </summary>
        /// <param name="vectorseries">The query Collection.</param>
        /// <returns>
        /// The average of a vector series.
        /// </returns>
        public static Vector VectorAverage(VectorSeries vectorseries) {
            Vector average = vectorseries.Average();
            return average;
        }

        /// <summary>
        /// This method calculates the average of a polar data field series.
        /// </summary>
        /// <param name="series">The query Collection.</param>
        /// <returns>
        /// The average of a polar data field series.
        /// </returns>
        public double PolarAverage(PolarDataFieldSeries series) {
            return series.Average();
        }

        /// <summary>
        /// This method calculates the standard deviation of the query value series.
        /// </summary>
        /// <param name="average"></param>
        /// <param name="series">The query Collection.</param>
        /// <returns>
        /// The standard deviation.
        /// </returns>
        public double StandardDeviation(DoubleObservation average, DataFieldSeries series) {
            // Population deviation: the sum is divided by N, not N - 1. Example: readings 1 and 3
            // with mean 2 give (1 + 1) / 2 = 1, so the result is 1. An empty series gives 0 / 0,
            // which is NaN.
            var standardDeviation = series.ToArray().Select(item => item.CurrentValue.Value - average.Value).Select(x => x * x).Sum();
            return Math.Sqrt(standardDeviation / series.Count);
        }

        /// <summary>
        /// This method calculates the skewness of the value series.
        /// </summary>
        /// <param name="average"></param>
        /// <param name="standardDeviation"></param>
        /// <param name="series">The query Collection.</param>
        /// <returns>
        /// The skewness of the value series.
        /// </returns>
        public double Skewness(DoubleObservation average, DoubleObservation standardDeviation, DataFieldSeries series) {
            // Third central moment over sigma cubed, divided by N and scaled by (N - 1) / N. The
            // power of 1.0 leaves that factor unchanged, e.g. 0.75 for N = 4. A constant series
            // has sigma 0 and gives NaN.
            double initialAverage = series.ToArray().Select(item => item.CurrentValue.Value - average.Value)
                .Select(x => x * x * x).Sum();
            return initialAverage / Math.Pow(standardDeviation.Value, 3.0) *
                   Math.Pow((series.Count - 1.0) / series.Count, 1.0) /
                   series.Count;
        }

        /// <summary>
        /// Excess kurtosis: the fourth moment over sigma^4 divided by N, minus 3, so normally
        /// distributed readings give about 0. Pass the population sigma from StandardDeviation to
        /// keep the scaling consistent.
        /// </summary>
        public double Kurtosis(DoubleObservation average, DoubleObservation standardDeviation, DataFieldSeries series) {
            double tmp = series.ToArray()
                               .Select(item => item.CurrentValue.Value - average.Value)
                               .Select(x => x * x * x * x)
                               .Sum();

            return tmp / Math.Pow(standardDeviation.Value, 4.0) / series.Count - 3;
        }

        private static bool Match(DateTime date1, DateTime date2) {
            return Math.Abs((date1 - date2).Seconds) < 10000;
        }

        /// <summary>
        /// Floors the ticks to a multiple of roundTicks and keeps Kind. For example,
        /// TimeSpan.TicksPerSecond drops the sub-second part. roundTicks must not be zero.
        /// </summary>
        private static DateTime Trim(DateTime date, long roundTicks) {
            return new DateTime(date.Ticks - date.Ticks % roundTicks, date.Kind);
        }

        /// <summary>
        /// This method calculates the pressure reduced to sea level.
        /// </summary>
        /// <param name="pz"> Pressure at sensor [Pa] </param>
        /// <param name="t"> Temperature [K] </param>
        /// <param name="z"> Height of pressure sensor [m] </param>
        /// <returns>
        /// The sea level pressure.
        /// </returns>
        public double SeaLevelPressure(double pz, double t, double z) {
            // Isothermal column: p0 = pz * exp(g z / (Ra T)). Example: z = 10 m and T = 288.15 K
            // give a factor of about 1.001187, so 100000 Pa becomes about 100119 Pa. A t of 0
            // gives infinity.
            return pz * Math.Exp(g * z / Ra / t);
        }

        /// <summary>
        /// This method calculates the <paramref name="m"/> times <paramref name="x"/> plus <paramref name="b"/>.
        /// </summary>
        /// <param name="m">The slope.</param>
        /// <param name="x">The x value.</param>
        /// <param name="b">The y intercept.</param>
        /// <returns>
        /// The linear equation.
        /// </returns>
        public double LinearEquation(double m, double x, double b) {
            return m * x + b;
        }

        /// <summary>
        /// This method calculates the Pearson correlation.
        /// </summary>
        /// <param name="series1">The first query Collection.</param>
        /// <param name="average1"></param>
        /// <param name="series2">The second query Collection.</param>
        /// <param name="average2"></param>
        /// <returns>
        /// The Pearson correlation.
        /// </returns>
        public double PearsonCorrelation(DataFieldSeries series1, DoubleObservation average1, DataFieldSeries series2, DoubleObservation average2) {
            // Samples are paired by timestamp truncated to the whole second. A sample with no
            // partner drops out. Several samples in the same second pair in every combination. The
            // averages come from the caller and are not recomputed over the pairs.
            var dataFields1 = series1.ToArray();
            var dataFields2 = series2.ToArray();

            try {
                var xyValues = (from x in dataFields1
                                join y in dataFields2
                                    on x.CurrentValue.Timestamp.TruncateToSecondStart() equals
                                        y.CurrentValue.Timestamp.TruncateToSecondStart()
                                select new {
                                                covarianceXY = (x.CurrentValue.Value - average1.Value) * (y.CurrentValue.Value - average2.Value),
                                                varianceX = (x.CurrentValue.Value - average1.Value) * (x.CurrentValue.Value - average1.Value),
                                                varianceY = (y.CurrentValue.Value - average2.Value) * (y.CurrentValue.Value - average2.Value),
                                                timeStamp = y.CurrentValue.Timestamp.TruncateToSecondStart()
                                          }
                               ).ToArray();

                // With no pairs, or a constant series, the division is 0 / 0 and gives NaN. Any
                // exception also ends in NaN.
                double result = xyValues.Sum(xy => xy.covarianceXY) / Math.Sqrt(xyValues.Sum(x => x.varianceX) * xyValues.Sum(y => y.varianceY));
                return result;
            }
            catch (Exception) {
                return double.NaN;
            }
        }

        /// <summary>
        /// This method calculates the time stamp of a series of times.
        /// </summary>
        /// <param name="defaultTime">The default time of the time stamp.</param>
        /// <param name="timeStamps">The query Collection.</param>
        /// <returns>
        /// The time stamp of a series of times.
        /// </returns>
        protected DateTime GetTimeStamp(DateTime defaultTime, params DateTime[] timeStamps) {
            // Returns the latest of defaultTime and timeStamps, and defaultTime when none are
            // given. The comparison uses ticks only and ignores Kind.
            var timeStamp = defaultTime;
            foreach (var time in timeStamps) {
                if (time > timeStamp) {
                    timeStamp = time;
                }
            }
            return timeStamp;
        }

        /// <summary>
        /// This method calculates the true wind vector between heading (if not missing) and cog.
        /// </summary>
        /// <param name="sog">The speed over the ground.</param>
        /// <param name="cog">The course over the ground.</param>
        /// <param name="heading">The heading.</param>
        /// <param name="relativeWindSpeed">The relative wind speed.</param>
        /// <param name="relativeWindDirection">The relative wind direction.</param>
        /// <param name="zeroLineReference">The zero line reference.</param>
        /// <returns>
        /// The true wind vector.
        /// </returns>
        public static Vector TrueWind(double sog, double cog, double heading, double relativeWindSpeed, double relativeWindDirection, double zeroLineReference) {
            // Adds the wind vector rebuilt from the relative reading to the ship's velocity
            // vector. All angles are in degrees, and 57.29577951308232 is 180 / pi. The result
            // direction is the compass direction the wind comes from, in [0, 360).
            Vector result = new Vector();
            try {
                // Compass course (clockwise from north) becomes a math angle (counter-clockwise
                // from east).
                double cogS = 90 - cog;
                double windSpeedMeasure = heading + relativeWindDirection + zeroLineReference;
                // 270 - d turns a "from" bearing d into the math angle of the "to" vector.
                double windAngle = 270 - windSpeedMeasure;
                double xp1 = relativeWindSpeed * Math.Cos(windAngle / 57.29577951308232);
                xp1 = xp1 + sog * Math.Cos(cogS / 57.29577951308232);
                double yp1 = relativeWindSpeed * Math.Sin(windAngle / 57.29577951308232);
                yp1 = (yp1 + sog * Math.Sin(cogS / 57.29577951308232));
                result.Magnitude = Math.Sqrt(xp1 * xp1 + yp1 * yp1);

                bool nominalOrientation = false;

                // Avoids an unstable angle when x is near zero. Positive y gives 90 and negative y
                // gives 270. A calm gives 270, which the next step turns into 0 and flags so it is
                // not folded.
                if (Math.Abs(xp1) > 0.00001) {
                    result.Direction = Math.Atan2(yp1, xp1) * (180.0 / Math.PI);
                } else {
                    if (Math.Abs(yp1) > 0.00001) {
                        result.Direction = 180.0 - 90.0 * yp1 / Math.Abs(yp1);
                    } else {
                        result.Direction = 270.0;
                        nominalOrientation = true;
                    }
                }
                // Math angle back to a compass "from" bearing. Example: a wind blowing toward east
                // (0) becomes 270, i.e. from the west.
                result.Direction = 270.0 - result.Direction;

                // Vector wind to nominal zero line reference
                if (!nominalOrientation) {
                    // Folds into [0, 360). Examples: 450 becomes 90, -30 becomes 330, -390 becomes
                    // 330, and 360 becomes 0.
                    double n = Math.Truncate(result.Direction / 360.0);
                    if (n >= 1.0) {
                        result.Direction -= n * 360.0;
                    } else if (result.Direction < 0.0) {
                        result.Direction -= (n - 1) * 360.0;
                    }
                }
            } catch (Exception ex) {
                Logger.Error(ex);
                // Both fields become NaN, so callers see a failed calculation instead of a partial
                // result.
                result.Direction = result.Magnitude = double.NaN;
            }
            return result;
        }

        public double Min(DataFieldSeries series) {
            return series.Min(m => m.CurrentValue.Value);
        }

        public double Max(DataFieldSeries series) {
            return series.Max(m => m.CurrentValue.Value);
        }

        public double RankineToKelvin(double temperature) {
            return temperature * 5.0 / 9.0;
        }

        public double FahrenheitToKelvin(double temperature) {
            // Example: 212 F gives 373.15 K.
            return ((temperature - 32.0) * 5.0 / 9.0) + 273.15;
        }

        public double CelsiusToKelvin(double temperature) {
            return temperature + 273.15;
        }

        public double RankineToFahrenheit(double temperature) {
            return temperature - 459.67;
        }

        public double CelsiusToFahrenheit(double temperature) {
            return (temperature * 9.0 / 5.0) + 32.0;
        }

        public double KelvinToFahrenheit(double temperature) {
            // Example: 273.15 K gives 32 F.
            return (temperature * 9.0 / 5.0) - 459.67;
        }

        /// <summary>
        /// Temperature is in F and humidity in percent (0 to 100), matching the 80 F threshold.
        /// Example: 90 F and 50 % give 91.05 from the simple formula, then about 94.6 from the
        /// regression.
        /// </summary>
        public double HeatIndex(double temperature, double relativeHumidity) {

            // The simple formula is used first; the Rothfusz regression applies when its result is 80 F or above

            double heatIndex = 0.5 * (temperature + 61.0 + ((temperature - 68.0) * 1.2)+ (relativeHumidity*0.094));

            if (heatIndex >= 80) {
                heatIndex = -42.379 +
                    (2.04901523 * temperature) +
                    (10.14333127 * relativeHumidity) -
                    (0.22475541 * temperature * relativeHumidity) -
                    (6.83783e-3 * temperature * temperature) -
                    (5.481717e-2 * relativeHumidity * relativeHumidity) +
                    (1.22874e-3 * temperature * temperature * relativeHumidity) +
                    (8.5282e-4 * temperature * relativeHumidity * relativeHumidity) -
                    (1.99e-6 * temperature * temperature * relativeHumidity * relativeHumidity);


                // The 80 to 112 F range keeps |T - 95| at or below 17, so the square root argument
                // never goes negative.
                if (relativeHumidity < 13 && temperature >= 80 && temperature <= 112) {
                    double ADJUSTMENT = ((13 - relativeHumidity) / 4) * Math.Sqrt((17 - Math.Abs(temperature - 95)) / 17);
                    heatIndex = heatIndex - ADJUSTMENT; 
                }
                else if (relativeHumidity > 85 && temperature >= 80 && temperature <= 87) {
                    double ADJUSTMENT = ((relativeHumidity-85) / 10) * ((87 - temperature) / 5 ); 
                    heatIndex = heatIndex + ADJUSTMENT; 
                }
            }

            return heatIndex;
        }
    }
}
