/*
 * Reads a vector calculation's expression into a function name and arguments in the same way as
 * the statistical model. It does this without a catch, so parse errors propagate as they are. A
 * series is built only when the category is "vector" and the expression contains "VectorAverage",
 * and the argument count decides whether that series is sample-based or time-based.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALLAREL.CFEModel.Models;

namespace CALLAREL.ACQ.DerivedCalculations
{
    public class VectorCalculationModel
    {
        private readonly DerivedMessageDefModel _derivedMessageDefModel;
        private readonly List<VectorSeriesModel> _vectorSeriesModels;
        private string _function;
        private string[] _arguments;

        public VectorCalculationModel(DerivedMessageDefModel derivedMessageDefModel)
        {
            _derivedMessageDefModel = derivedMessageDefModel;
            _vectorSeriesModels = new List<VectorSeriesModel>();
            Initialize();
        }

        public DerivedMessageDefModel DerivedMessageDefModel
        {
            get { return _derivedMessageDefModel; }
        }

        public List<VectorSeriesModel> VectorSeriesModels
        {
            get { return _vectorSeriesModels; }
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
            var p = savedExpr.IndexOf('(');
            _function = savedExpr.Substring(0, p);
            var args = savedExpr.Substring(p + 1, savedExpr.Length - p - 2);
            _arguments = args.Split(',');

            if (_derivedMessageDefModel.CalculationFunction.CalculationFunctionCategory.Name == "vector" &&
                _derivedMessageDefModel.CalculationExpression.Contains("VectorAverage"))
            {
                // The argument count is checked inside this loop, so a definition with no
                // calculation parameters never reaches the throw below, whatever its argument
                // count.
                foreach (var calculationParameterModel in _derivedMessageDefModel.CalculationParameters)
                {
                    string timeSpan, sampleSize, units;

                    // Two arguments mean a fixed sample. For "VectorAverageSample(x, 30)",
                    // sampleSize becomes "30" and both time values stay empty.
                    if (_arguments.Count() == 2)
                    {
                        sampleSize = _arguments[1].Trim();
                        units = string.Empty;
                        timeSpan = string.Empty;
                    }
                    else if (_arguments.Count() == 3)
                    {
                        sampleSize = string.Empty;
                        timeSpan = _arguments[1].Trim();
                        units = _arguments[2].Trim();
                    }
                    else if (_arguments.Count() == 4)
                    {
                        sampleSize = string.Empty;
                        timeSpan = _arguments[2].Trim();
                        units = _arguments[3].Trim();
                    }
                    else
                    {
                        throw new Exception("VectorCalculationModel.Initialize: Error reading derived expression \"" + savedExpr + "\"");
                    }

                    // Every parameter builds the same series from the message definition, so
                    // only the first one built is kept.
                    VectorSeriesModel vm = new VectorSeriesModel(_derivedMessageDefModel, sampleSize, timeSpan, units);

                    if (!_vectorSeriesModels.Any())
                        _vectorSeriesModels.Add(vm);
                }
            }
        }
    }
}
