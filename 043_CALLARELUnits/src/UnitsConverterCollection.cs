namespace CALLAREL.Units
{
    /// <summary>
    /// The unit IDs UnitsConversion converts between: each value is the units_id of the unit row,
    /// and each member name is that row's units_name with every character that is not a letter
    /// replaced by '_' ("pound (force) per square inch" -> pound__force__per_square_inch).
    /// Temperature IDs are fixed by the derived calculations (046 Contract.cs Units). Other rows
    /// that code names by ID and that are not converted here: 1 Other, 2 None, 4 degree.
    /// </summary>
    public enum UnitsConverterCollection
    {
        //Speed
        kilometer_per_hour = 5,
        knot = 6,
        meter_per_second = 7,
        centimeter_per_second = 8,
        meter_per_minute = 9,
        foot_per_second = 10,
        foot_per_minute = 11,
        //Temperature
        degree_celsius = 14,
        degree_fahrenheit = 15,
        degree_rankine = 16,
        kelvin = 34,
        //Pressure
        bar = 17,
        millibar = 18,
        decibar = 19,
        hectopascal = 20,
        kilopascal = 21,
        pound__force__per_square_inch = 22,
        //Conductivity
        millisiemens_per_centimeter = 23,
        siemens_per_meter = 24,
        microsiemens_per_centimeter = 25,
        //Precipitation Rate
        millimeter_per_hour = 26,
        inch_per_hour = 27,
    }
}
