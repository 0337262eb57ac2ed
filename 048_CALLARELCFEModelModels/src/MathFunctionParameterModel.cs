/*
 * Reference item for one parameter of a math function, holding the owning function, the
 * parameter's position and a units type. Load sets the base fields first, then these three, which
 * are read-only outside the class.
 */
using System;

namespace CALLAREL.CFEModel.Models
{
    public class MathFunctionParameterModel : RefModel
    {
        #region Properties
        public MathFunctionModel MathFunction { get; private set; }
        public Int16 ParameterPosition { get; private set; }
        public RefModel UnitsType { get; private set; }

        #endregion

        #region Methods
        public void Load(int id, string name, string description, MathFunctionModel mathFunction, short parameterPosition, RefModel unitsType)
        {
            this.Load(id, name, description);

            this.MathFunction = mathFunction;
            this.ParameterPosition = parameterPosition;
            this.UnitsType = unitsType;
        }

        #endregion

    }
}
