/*
 * Holds the shared pieces of the derived calculations: a delegate type that turns named inputs
 * into one number, enums with fixed numeric codes for units, unit types, function categories and
 * calculation functions, the time unit symbols, and the interface for consumers of base and
 * derived messages.
 */
using System;
using System.Collections.Generic;
using CALLAREL.ACQModel.Messages;
using CALLAREL.ACQModel.Messages.Derived;
using CALLAREL.CFEModel.Models;
using NLog;

namespace CALLAREL.ACQ.DerivedCalculations
{
    /// <summary>
    /// Takes input values keyed by name and returns a single double.
    /// </summary>
    public delegate double DerivedType(Dictionary<string, object> input);

    internal enum Units
    {
        DegreeCelsius = 14,
        DegreeFahrenheit = 15,
        DegreeRankine = 16,
        Kelvin = 34
    }

    internal static class UnitsReference
    {
        /// <summary>
        /// VectorSeriesModel compares the units argument against these exact, case-sensitive
        /// symbols to choose hours, minutes or seconds.
        /// </summary>
        public const string Hour = "h";
        public const string Minute = "min";
        public const string Second = "s";
    }

    internal enum UnitsTypes
    {
        Temperature = 26
    }

    internal enum FunctionCategory
    {
        Statisitical = 1,
        Vector = 2,
        StatisiticalSample = 3,
        PolarStatistical = 4,
        PolarStatisticalSample = 5,
        Array = 6
    }

    /// <summary>
    /// Derived data name constants
    /// </summary>
    internal enum CalculationFunction
    {
        AverageTime = 1,
        AverageSample = 2,
        PolarAverageTime = 3,
        PolarAverageSample = 4,
        TrueWind = 5,
        VectorAverageTime = 6,
        VectorAverageSample = 7,
        StandardDeviationTime = 8,
        StandardDeviationSample = 9,
        KurtosisTime = 10,
        KurtosisSample = 11,
        SkewnessTime = 12,
        SkewnessSample = 13,
        PearsonCorrelationTime = 14,
        PearsonCorrelationSample = 15,
        MinTime = 16,
        MinSample = 17,
        MaxTime = 18,
        MaxSample = 19,
        SeaLevelPressure = 20,
        HeatIndex = 21
    }

    /// <summary>
    /// Implementers accept both raw base messages and computed derived messages, and must be
    /// disposed by their owner.
    /// </summary>
    public interface IDerivedValues : IDisposable
    {
        void AddBaseMessage(BaseMessage baseMessage);
        void AddDerivedMessage(DerivedCustomMessage derivedMessage);
    }
}
