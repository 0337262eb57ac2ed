/*
 * Converts measurement values between pairs of integer unit IDs through a table of one-way
 * converters built once per instance. The constructor fills a dictionary keyed by (source,
 * destination) pairs, each mapped to a nested class that applies a fixed formula. Convert builds a
 * key from its arguments, looks it up and runs the matching formula. Lookup works by value because
 * the key type overrides Equals and GetHashCode. An unregistered pair throws
 * ConversionNotSupportedException, or, when the caller suppresses that, the input comes back
 * unchanged.
 */
using CALLAREL.Exceptions;
using System;
using System.Collections.Generic;

namespace CALLAREL.Units
{
    public class UnitsConversion
    {
        /// <summary>
        /// Nautical miles in one kilometre; the km/h, m/s, cm/s and m/min converters bring their
        /// value to a per-hour rate and then multiply by this.
        /// </summary>
        private const double NauticalMilePerKilometer = 0.539956803;
        /// <summary>
        /// Feet in one nautical mile; the foot-based speed converters divide feet per hour by this
        /// to get knots.
        /// </summary>
        private const double FeetPerNauticalMile = 6076.11549;
        /// <summary>
        /// Millimetres in one inch, used as the divisor by the precipitation-rate converter.
        /// </summary>
        private const double MillimeterPerInch = 25.4;

        #region private variables declaration

        /// <summary>
        /// Maps each supported (source, destination) pair to its converter. It is assigned only in
        /// the constructor, and each pair is listed in one direction only, so a reverse request
        /// such as knot to kilometer_per_hour finds no entry.
        /// </summary>
        private Dictionary<UnitsConvertorKey, IUnitsConverter> _convertors;

        #endregion

        #region Constructor

        public UnitsConversion()
        {

            // The collection initializer calls Add for each entry, so listing the same pair twice
            // throws ArgumentException when the object is built. The key's IDs, not the
            // converter's SourceUnitsID and DestUnitsID properties, decide which converter a
            // lookup returns, so the two must be kept in step when an entry is added.
            _convertors = new Dictionary<UnitsConvertorKey, IUnitsConverter>()
            {
                //KM/H
                {new UnitsConvertorKey((int) UnitsConverterCollection.kilometer_per_hour, (int) UnitsConverterCollection.knot), new kilometer_per_hour_to_knot()},
                //m/s
                {new UnitsConvertorKey((int) UnitsConverterCollection.meter_per_second, (int) UnitsConverterCollection.knot), new meter_per_second_to_knot()},
                //cm/s
                {new UnitsConvertorKey((int) UnitsConverterCollection.centimeter_per_second, (int) UnitsConverterCollection.knot), new centimeter_per_second_to_knot()},
                //m/min
                {new UnitsConvertorKey((int) UnitsConverterCollection.meter_per_minute, (int) UnitsConverterCollection.knot), new meter_per_minute_to_knot()},
                //ft/s
                {new UnitsConvertorKey((int) UnitsConverterCollection.foot_per_second, (int) UnitsConverterCollection.knot), new foot_per_second_to_knot()},
                //ft/min
                {new UnitsConvertorKey((int) UnitsConverterCollection.foot_per_minute, (int) UnitsConverterCollection.knot), new foot_per_minute_to_knot()},
                //Temperature
                {new UnitsConvertorKey((int) UnitsConverterCollection.degree_fahrenheit, (int) UnitsConverterCollection.degree_celsius), new degree_fahrenheit_to_degree_celsius()},
                {new UnitsConvertorKey((int) UnitsConverterCollection.degree_rankine, (int) UnitsConverterCollection.degree_celsius), new degree_rankine_to_degree_celsius()},
                {new UnitsConvertorKey((int) UnitsConverterCollection.kelvin, (int) UnitsConverterCollection.degree_celsius), new kelvin_to_degree_celsius()},
                {new UnitsConvertorKey((int) UnitsConverterCollection.degree_celsius, (int) UnitsConverterCollection.degree_fahrenheit), new degree_celsius_to_degree_fahrenheit()},
                {new UnitsConvertorKey((int) UnitsConverterCollection.degree_rankine, (int) UnitsConverterCollection.degree_fahrenheit), new degree_rankine_to_degree_fahrenheit()},
                {new UnitsConvertorKey((int) UnitsConverterCollection.kelvin, (int) UnitsConverterCollection.degree_fahrenheit), new kelvin_to_degree_fahrenheit()},
                //Pressure
                {new UnitsConvertorKey((int) UnitsConverterCollection.bar, (int) UnitsConverterCollection.millibar), new bar_to_millibar()},
                {new UnitsConvertorKey((int) UnitsConverterCollection.decibar, (int) UnitsConverterCollection.millibar), new decibar_to_millibar()},
                {new UnitsConvertorKey((int) UnitsConverterCollection.hectopascal, (int) UnitsConverterCollection.millibar), new hectopascal_to_millibar()},
                {new UnitsConvertorKey((int) UnitsConverterCollection.kilopascal, (int) UnitsConverterCollection.millibar), new kilopascal_to_millibar()},
                {new UnitsConvertorKey((int) UnitsConverterCollection.pound__force__per_square_inch, (int) UnitsConverterCollection.millibar), new pound_per_inch_squared_to_millibar()},
                //Conductivity
                {new UnitsConvertorKey((int) UnitsConverterCollection.millisiemens_per_centimeter, (int) UnitsConverterCollection.siemens_per_meter), new millisiemens_per_centimeter_to_siemens_per_meter()},
                {new UnitsConvertorKey((int) UnitsConverterCollection.microsiemens_per_centimeter, (int) UnitsConverterCollection.siemens_per_meter), new microsiemens_per_centimeter_to_siemens_per_meter()},
                {new UnitsConvertorKey((int) UnitsConverterCollection.microsiemens_per_centimeter, (int) UnitsConverterCollection.millisiemens_per_centimeter), new microsiemens_per_centimeter_to_millisiemens_per_centimeter()},
                {new UnitsConvertorKey((int) UnitsConverterCollection.siemens_per_meter, (int) UnitsConverterCollection.millisiemens_per_centimeter), new siemens_per_meter_to_millisiemens_per_centimeter()},
                //Precipitation Rate
                {new UnitsConvertorKey((int) UnitsConverterCollection.millimeter_per_hour, (int) UnitsConverterCollection.inch_per_hour), new millimeter_per_hour_to_inch_per_hour()},
            };

        }

        #endregion

        #region public methods

        /// <summary>
        /// Looks up the converter for the pair and applies it. With suppressNotSupportedException
        /// true, an unlisted pair such as knot to meter_per_second returns value exactly as passed
        /// in; with the default false it throws instead.
        /// </summary>
        public double Convert(int sourceUnitsID, int destUnitsID, double value, bool suppressNotSupportedException = false)
        {
            // A fresh key object is built on each call; it matches a stored key only through the
            // value-based Equals and GetHashCode overrides below.
            var key = new UnitsConvertorKey(sourceUnitsID, destUnitsID);

            // TryGetValue does the hash lookup and the fetch in one step, so a missing pair falls
            // through to the exception or pass-through branches.
            if (_convertors.TryGetValue(key, out IUnitsConverter converter))
                return converter.Convert(value);
            else if (!suppressNotSupportedException)
                throw new ConversionNotSupportedException($"Conversion from UnitsID {sourceUnitsID} to UnitsID {destUnitsID} is not supported at this time.");
            else
                return value;
        }

        #endregion

        #region UnitsConvertor utility

        /// <summary>
        /// Dictionary key holding a source and destination unit ID. Because it is a reference type,
        /// every new key built in Convert would miss the entries created in the constructor without
        /// its Equals and GetHashCode overrides.
        /// </summary>
        private class UnitsConvertorKey
        {

            #region public methods

            public UnitsConvertorKey(int sourceUnitsID, int destUnitsID)
            {
                SourceUnitsID = sourceUnitsID;
                DestUnitsID = destUnitsID;
            }

            /// <summary>
            /// Private setters fix the IDs after construction, which keeps a key's hash stable
            /// while it sits in the dictionary.
            /// </summary>
            public int SourceUnitsID { get; private set; }
            public int DestUnitsID { get; private set; }

            /// <summary>
            /// Two keys are equal when both IDs match. Anything that is not a UnitsConvertorKey,
            /// including null, gives false at the first test.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is UnitsConvertorKey))
                    return false;
                else if (ReferenceEquals(this, obj))
                    return true;
                else if (this == null || obj == null)
                    return false;
                else
                    return (SourceUnitsID.Equals((obj as UnitsConvertorKey).SourceUnitsID) & DestUnitsID.Equals((obj as UnitsConvertorKey).DestUnitsID));
            }

            /// <summary>
            /// XOR of the two ID hashes, which for int are the values themselves. A pair and its
            /// swapped pair hash alike, such as (3, 5) and (5, 3) both giving 6, and Equals then
            /// tells them apart.
            /// </summary>
            public override int GetHashCode()
            {
                if (this == null)
                    return 0;
                else
                {
                    var res = SourceUnitsID.GetHashCode();
                    var res2 = DestUnitsID.GetHashCode();
                    return (res ^ res2);
                }
            }

            #endregion

        }

        #endregion

        #region Wind Velocity Converter

        /// <summary>
        /// Multiplies km/h by nautical miles per kilometre: 100 km/h gives 53.9956803 knots.
        /// </summary>
        private class kilometer_per_hour_to_knot : IUnitsConverter
        {

            #region public methods        

            /// <summary>
            /// These IDs restate the constructor's key for this converter; the lookup in Convert
            /// does not read them.
            /// </summary>
            public int SourceUnitsID { get { return (int)UnitsConverterCollection.kilometer_per_hour; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.knot; } }

            public double Convert(double kilometer_per_hour_value)
            {
                return kilometer_per_hour_value * UnitsConversion.NauticalMilePerKilometer;
            }

            #endregion

        }

        /// <summary>
        /// Scales m/s to metres per hour (×3600), applies nautical miles per kilometre, then
        /// divides by 1000 metres per kilometre: 10 m/s gives 36000 × 0.539956803 / 1000 ≈ 19.438
        /// knots.
        /// </summary>
        private class meter_per_second_to_knot : IUnitsConverter
        {

            #region public methods

            public int SourceUnitsID { get { return (int)UnitsConverterCollection.meter_per_second; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.knot; } }

            public double Convert(double meter_per_second)
            {
                return meter_per_second * 3600 * UnitsConversion.NauticalMilePerKilometer / 1000;
            }

            #endregion

        }

        /// <summary>
        /// Same route as the m/s converter, but divides by 100000 centimetres per kilometre: 100
        /// cm/s gives 360000 × 0.539956803 / 100000 ≈ 1.944 knots.
        /// </summary>
        private class centimeter_per_second_to_knot : IUnitsConverter
        {

            #region public methods

            public int SourceUnitsID { get { return (int)UnitsConverterCollection.centimeter_per_second; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.knot; } }

            public double Convert(double centimeter_per_second)
            {
                return centimeter_per_second * 3600 * UnitsConversion.NauticalMilePerKilometer / 100000;
            }

            #endregion

        }

        /// <summary>
        /// Multiplies by 60 minutes per hour, then converts metres per hour to knots: 60 m/min
        /// gives 3600 m/h, about 1.944 knots.
        /// </summary>
        private class meter_per_minute_to_knot : IUnitsConverter
        {

            #region public methods

            public int SourceUnitsID { get { return (int)UnitsConverterCollection.meter_per_minute; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.knot; } }

            public double Convert(double meter_per_minute)
            {
                return meter_per_minute * 60 * UnitsConversion.NauticalMilePerKilometer / 1000;
            }

            #endregion

        }

        /// <summary>
        /// Feet per hour divided by feet per nautical mile: 10 ft/s gives 36000 / 6076.11549 ≈
        /// 5.925 knots.
        /// </summary>
        private class foot_per_second_to_knot : IUnitsConverter
        {

            #region public methods

            public int SourceUnitsID { get { return (int)UnitsConverterCollection.foot_per_second; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.knot; } }

            public double Convert(double foot_per_second)
            {
                return foot_per_second * 3600 / UnitsConversion.FeetPerNauticalMile;
            }

            #endregion

        }

        /// <summary>
        /// Feet per minute times 60, divided by feet per nautical mile: 100 ft/min gives 6000 /
        /// 6076.11549 ≈ 0.987 knots.
        /// </summary>
        private class foot_per_minute_to_knot : IUnitsConverter
        {

            #region public methods

            public int SourceUnitsID { get { return (int)UnitsConverterCollection.foot_per_minute; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.knot; } }

            public double Convert(double foot_per_minute)
            {
                return foot_per_minute * 60 / UnitsConversion.FeetPerNauticalMile;
            }

            #endregion

        }

        #endregion

        #region Temperature Converter

        /// <summary>
        /// Removes the 32-degree offset and scales by 5/9. The input is already a double, so the
        /// division is not integer division: 212 °F gives 180 × 5 / 9 = 100 °C.
        /// </summary>
        private class degree_fahrenheit_to_degree_celsius : IUnitsConverter
        {

            #region public methods

            public int SourceUnitsID { get { return (int)UnitsConverterCollection.degree_fahrenheit; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.degree_celsius; } }

            public double Convert(double degree_fahrenheit_value)
            {
                return (degree_fahrenheit_value - 32) * 5 / 9;
            }

            #endregion

        }

        /// <summary>
        /// Rankine uses Fahrenheit-sized degrees counted from absolute zero, so 491.67 is
        /// subtracted before the 5/9 scale: 671.67 °R gives 100 °C.
        /// </summary>
        private class degree_rankine_to_degree_celsius : IUnitsConverter
        {

            #region public methods

            public int SourceUnitsID { get { return (int)UnitsConverterCollection.degree_rankine; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.degree_celsius; } }

            public double Convert(double degree_rankine_value)
            {
                return (degree_rankine_value - 491.67) * 5 / 9;
            }

            #endregion

        }

        /// <summary>
        /// Only an offset shift, since kelvin and Celsius degrees are the same size: 300 K gives
        /// 26.85 °C.
        /// </summary>
        private class kelvin_to_degree_celsius : IUnitsConverter
        {

            #region public methods

            public int SourceUnitsID { get { return (int)UnitsConverterCollection.kelvin; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.degree_celsius; } }

            public double Convert(double kelvin_value)
            {
                return kelvin_value - 273.15;
            }

            #endregion

        }

        /// <summary>
        /// Scales by 9/5 and then adds 32: 100 °C gives 180 + 32 = 212 °F.
        /// </summary>
        private class degree_celsius_to_degree_fahrenheit : IUnitsConverter
        {

            #region public methods

            public int SourceUnitsID { get { return (int)UnitsConverterCollection.degree_celsius; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.degree_fahrenheit; } }

            public double Convert(double degree_celsius_value)
            {
                return (degree_celsius_value * 9 / 5) + 32;
            }

            #endregion

        }

        /// <summary>
        /// Only an offset shift, since Rankine and Fahrenheit degrees are the same size: 491.67 °R
        /// gives 32 °F.
        /// </summary>
        private class degree_rankine_to_degree_fahrenheit : IUnitsConverter
        {

            #region public methods

            public int SourceUnitsID { get { return (int)UnitsConverterCollection.degree_rankine; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.degree_fahrenheit; } }

            public double Convert(double degree_rankine_value)
            {
                return degree_rankine_value - 459.67;
            }
            #endregion

        }

        /// <summary>
        /// Goes through Celsius inline, subtracting 273.15 and then applying the
        /// Celsius-to-Fahrenheit formula: 373.15 K gives 100 °C and then 212 °F.
        /// </summary>
        private class kelvin_to_degree_fahrenheit : IUnitsConverter
        {

            #region public methods

            public int SourceUnitsID { get { return (int)UnitsConverterCollection.kelvin; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.degree_fahrenheit; } }

            public double Convert(double kelvin_value)
            {
                return ((kelvin_value - 273.15) * 9 / 5) + 32;
            }

            #endregion

        }

        #endregion

        #region Pressure Converter

        /// <summary>
        /// One bar is 1000 millibar: 1.013 bar gives 1013 mbar.
        /// </summary>
        private class bar_to_millibar : IUnitsConverter
        {

            #region public methods

            public int SourceUnitsID { get { return (int)UnitsConverterCollection.bar; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.millibar; } }

            public double Convert(double bar)
            {
                return bar * 1000;
            }

            #endregion

        }

        /// <summary>
        /// One decibar is 100 millibar: 10 dbar gives 1000 mbar.
        /// </summary>
        private class decibar_to_millibar : IUnitsConverter
        {

            #region public methods

            public int SourceUnitsID { get { return (int)UnitsConverterCollection.decibar; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.millibar; } }

            public double Convert(double decibar)
            {
                return decibar * 100;
            }

            #endregion

        }

        /// <summary>
        /// Hectopascal and millibar are the same size, so the value is returned unchanged. The
        /// entry exists so that Convert accepts this pair instead of rejecting it.
        /// </summary>
        private class hectopascal_to_millibar : IUnitsConverter
        {

            #region public methods

            public int SourceUnitsID { get { return (int)UnitsConverterCollection.hectopascal; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.millibar; } }

            public double Convert(double hectopascal)
            {
                return hectopascal;
            }

            #endregion

        }

        /// <summary>
        /// One kilopascal is 10 millibar: 101.3 kPa gives 1013 mbar.
        /// </summary>
        private class kilopascal_to_millibar : IUnitsConverter
        {

            #region public methods

            public int SourceUnitsID { get { return (int)UnitsConverterCollection.kilopascal; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.millibar; } }

            public double Convert(double kilopascal)
            {
                return kilopascal * 10;
            }

            #endregion

        }

        /// <summary>
        /// Multiplies by millibar per psi: 14.7 psi gives about 1013.53 mbar.
        /// </summary>
        private class pound_per_inch_squared_to_millibar : IUnitsConverter
        {

            #region public methods

            public int SourceUnitsID { get { return (int)UnitsConverterCollection.pound__force__per_square_inch; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.millibar; } }

            public double Convert(double pound_per_inch_squared)
            {
                return pound_per_inch_squared * 68.9475729318;
            }

            #endregion

        }

        #endregion

        #region Conductivity Converter

        /// <summary>
        /// 1 mS/cm equals 0.1 S/m, so the value is divided by 10: 50 mS/cm gives 5 S/m.
        /// </summary>
        private class millisiemens_per_centimeter_to_siemens_per_meter : IUnitsConverter
        {

            #region public methods
            public int SourceUnitsID { get { return (int)UnitsConverterCollection.millisiemens_per_centimeter; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.siemens_per_meter; } }

            public double Convert(double millisiemens_per_centimeter_value)
            {
                return millisiemens_per_centimeter_value / 10;
            }

            #endregion

        }

        /// <summary>
        /// 1 µS/cm equals 0.0001 S/m, so the value is divided by 10000: 500 µS/cm gives 0.05 S/m.
        /// </summary>
        private class microsiemens_per_centimeter_to_siemens_per_meter : IUnitsConverter
        {

            #region public methods

            public int SourceUnitsID { get { return (int)UnitsConverterCollection.microsiemens_per_centimeter; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.siemens_per_meter; } }

            public double Convert(double microsiemens_per_centimeter_value)
            {
                return microsiemens_per_centimeter_value / 10000;
            }

            #endregion

        }

        /// <summary>
        /// Divides by 1000 micro units per milli unit: 500 µS/cm gives 0.5 mS/cm.
        /// </summary>
        private class microsiemens_per_centimeter_to_millisiemens_per_centimeter : IUnitsConverter
        {

            #region public methods

            public int SourceUnitsID { get { return (int)UnitsConverterCollection.microsiemens_per_centimeter; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.millisiemens_per_centimeter; } }

            public double Convert(double microsiemens_per_centimeter_value)
            {
                return microsiemens_per_centimeter_value / 1000;
            }

            #endregion

        }

        /// <summary>
        /// Inverse of the millisiemens-to-siemens converter: 5 S/m gives 50 mS/cm.
        /// </summary>
        private class siemens_per_meter_to_millisiemens_per_centimeter : IUnitsConverter
        {

            #region public methods

            public int SourceUnitsID { get { return (int)UnitsConverterCollection.siemens_per_meter; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.millisiemens_per_centimeter; } }

            public double Convert(double siemens_per_meter_value)
            {
                return siemens_per_meter_value * 10;
            }

            #endregion

        }

        #endregion

        #region Precipitation Rate Converter

        /// <summary>
        /// Divides by millimetres per inch: 25.4 mm/h gives 1 in/h, and 10 mm/h gives about 0.394
        /// in/h.
        /// </summary>
        private class millimeter_per_hour_to_inch_per_hour : IUnitsConverter
        {

            #region public methods

            public int SourceUnitsID { get { return (int)UnitsConverterCollection.millimeter_per_hour; } }
            public int DestUnitsID { get { return (int)UnitsConverterCollection.inch_per_hour; } }

            public double Convert(double millimeter_per_hour)
            {
                return millimeter_per_hour / UnitsConversion.MillimeterPerInch;
            }

            #endregion

        }

        #endregion

    }
}
