/*
 * Three IEqualityComparer implementations for CFEModel model types. Each passes equality and
 * hashing straight to the model's own instance Equals and GetHashCode, so any collection or LINQ
 * call that takes one of these comparers uses the model's own definition of sameness.
 */
using System;
using System.Collections.Generic;
using CALLAREL.CFEModel.Models;

namespace CALLAREL.ElroDor.Helpers
{
    public class LabelExtenderModelEqualityComparer : IEqualityComparer<LabelExtenderModel>
    {
        public bool Equals(LabelExtenderModel x1, LabelExtenderModel x2)
        {
            // x1 is dereferenced directly, so a null first argument throws NullReferenceException,
            // while a null second argument is handed on to the model's Equals; the other two
            // comparers behave the same way.
            return x1.Equals(x2);
        }

        public int GetHashCode(LabelExtenderModel x)
        {
            return x.GetHashCode();
        }
    }

    public class CalculationParameterModelEqualityComparer : IEqualityComparer<CalculationParameterModel>
    {
        public bool Equals(CalculationParameterModel cp1, CalculationParameterModel cp2)
        {
            return cp1.Equals(cp2);
        }

        public int GetHashCode(CalculationParameterModel cp)
        {
            return cp.GetHashCode();
        }
    }

    public class CalcFunctionArgModelEqualityComparer : IEqualityComparer<CalculationFunctionArgumentModel>
    {
        public bool Equals(CalculationFunctionArgumentModel carg1, CalculationFunctionArgumentModel carg2)
        {
            return carg1.Equals(carg2);
        }

        public int GetHashCode(CalculationFunctionArgumentModel carg)
        {
            return carg.GetHashCode();
        }
    }

}
