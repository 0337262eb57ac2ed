/*
 * Maps a data field definition to NetCDF units text, and a value type to the CLR type used to
 * store it.
 */
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using System;


namespace CALLAREL.Parsing
{
    public static class NetCdfVariableUtils
    {
        public static string GetUnits(DataFieldDefinitionModel definition)
        {
            string catRef = definition.Category.SelectedRefModel.Name;
            // Category names are matched exactly and case-sensitively; the four listed categories
            // get fixed units regardless of the field's own units.
            switch(catRef)
            {
                case "Time":
                return "ticks";
                case "Datetime":
                return "seconds since 1970-01-01 00:00:00 0:00";
                case "Latitude":
                return "degrees_north";
                case "Longitude":
                return "degrees_east";
                default:
                //Some the units's aren't netcdf accepted, in those cases just check for the value of symbol
                UnitsModel units = definition.Units.SelectedRefModel as UnitsModel;
                // Units named "Other" have no usable symbol, so the free-text EffectiveValue is
                // written instead.
                if(units.Name == "Other")
                {
                    return definition.Units.EffectiveValue;
                }
                else return units.Symbol;
            }
        }
        public static Type GetStorageType(ValueType valueType)
        {
            switch(valueType)
            {
                case ValueType.Integer:
                return typeof(int);
                case ValueType.Long:
                return typeof(long);
                case ValueType.Double:
                return typeof(double);
                case ValueType.String:
                return typeof(string);
                // DateTime and TimeSpan values are stored as 64-bit integers rather than as their
                // own CLR types.
                case ValueType.DateTime:
                return typeof(long);
                case ValueType.TimeSpan:
                return typeof(long);
                case ValueType.Coordinate:
                return typeof(double);
                default:
                // Any enum value not listed here raises an ArgumentException.
                throw new ArgumentException("valueType");
            }
        }
    }
}
