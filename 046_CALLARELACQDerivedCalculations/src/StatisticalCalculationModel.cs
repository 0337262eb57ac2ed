/*
 * Reads a derived message definition's expression, such as Func(a,b,c), and splits it into a
 * function name and argument strings. It then uses the definition's 1-based parameter positions to
 * pick out the sample size, time span and units, and builds one DataSeriesModel for each series
 * parameter. All of this runs in the constructor, so the properties are fixed once construction
 * returns.
 */
using System;
using System.Collections.Generic;
using CALLAREL.CFEModel.Models;

namespace CALLAREL.ACQ.DerivedCalculations
{
    public class StatisticalCalculationModel
    {
        private readonly DerivedMessageDefModel _derivedMessageDefModel;
        private readonly List<DataSeriesModel> _seriesModels;
        private string _function;
        private string[] _arguments;

        public StatisticalCalculationModel(DerivedMessageDefModel derivedMessageDefModel)
        {
            _derivedMessageDefModel = derivedMessageDefModel;
            _seriesModels = new List<DataSeriesModel>();
            Initialize();
        }

        public DerivedMessageDefModel DerivedMessageDefModel
        {
            get { return _derivedMessageDefModel; }
        }

        /// <summary>
        /// The {name, timeSpan} pairs defining data series
        /// </summary>
        public List<DataSeriesModel> SeriesModels
        {
            get { return _seriesModels; }
        }

        public string Function
        {
            get { return _function; }
        }

        public string[] Arguments
        {
            get { return _arguments; }
        }

        private void Initialize()
        {
            var savedExpr = _derivedMessageDefModel.CalculationExpression;
            try
            {
                // breakdown the function and arguments
                var p = savedExpr.IndexOf('(');
                // The function name is everything before the first '('. If there is no '(',
                // IndexOf returns -1, Substring throws, and the catch below handles it.
                _function = savedExpr.Substring(0, p);

                // Drops the '(' and the last character, which is taken to be ')'. For
                // "AverageTime(t, 10, min)", p is 11 and args is "t, 10, min", which splits into
                // "t", " 10" and " min".
                var args = savedExpr.Substring(p + 1, savedExpr.Length - p - 2);
                _arguments = args.Split(',');

                var sampleSize = string.Empty;
                var timeSpan = string.Empty;
                var units = string.Empty;

                // Parameter positions are 1-based. Any name that never appears leaves its value
                // empty, and a position beyond the argument count throws IndexOutOfRangeException.
                foreach (var functionModel in _derivedMessageDefModel.CalcFunctionArguments)
                {
                    if (functionModel.FunctionParameterName == "sampleSize")
                        sampleSize = _arguments[functionModel.FunctionParameterParameterPosition - 1].Trim();
                    else if (functionModel.FunctionParameterName == "timeSpan")
                        timeSpan = _arguments[functionModel.FunctionParameterParameterPosition - 1].Trim();
                    else if (functionModel.FunctionParameterName == "timeSpanUnits")
                        units = _arguments[functionModel.FunctionParameterParameterPosition - 1].Trim();
                }

                // derived messages calcs only get params that are derived from series
                // providing the backout sample rate calc is in the datasample calc collection
                // so we can look for IsSeries parameter flag
                foreach (var calculationParameterModel in _derivedMessageDefModel.CalculationParameters)
                {
                    if (calculationParameterModel.IsSeries)
                    {
                        // The polar flag is set only when the category name exactly matches one of
                        // the two polar strings, with case counting.
                        DataSeriesModel sm = new DataSeriesModel(calculationParameterModel.ParameterBaseDataFieldDef, sampleSize, timeSpan, units, 
                            _derivedMessageDefModel.CalculationFunction.CalculationFunctionCategory.Name.Equals("polar statistical") ||
                            _derivedMessageDefModel.CalculationFunction.CalculationFunctionCategory.Name.Equals("polar statistical sample"));
                        // A series counts as a duplicate only as DataSeriesModel.Equals judges it,
                        // so two parameters that build equal series share one entry.
                        if (!_seriesModels.Contains(sm))
                            _seriesModels.Add(sm);
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure from parsing or from building a series is rethrown as an exception
                // that quotes the expression.
                throw new Exception("StatisticalCalculationModel.Initialize: Error reading derived expression \"" + savedExpr + "\"", ex.InnerException);
            }
        }
    }
}
