/*
 * Holds a units id and symbol, compared and hashed by UnitsId alone, so the symbol never affects
 * equality.
 */
namespace CALLAREL.QAQCModel.Definitions
{
    public class ParameterUnitsBase
    {

        /// <summary>
        /// A new instance defaults to id 2 with the symbol "None". QualityParameterBase replaces
        /// this default with id 0 and an empty symbol.
        /// </summary>
        public ParameterUnitsBase()
        {
            UnitsId = 2;
            UnitsSymbol = "None";
        }

        public int UnitsId { get; set; }

        public string UnitsSymbol { get; set; }

        public override bool Equals(object y)
        {
            if (!(y is ParameterUnitsBase))
                return false;

            if (this == y)
                return true;

            return UnitsId == (y as ParameterUnitsBase).UnitsId;
        }

        public override int GetHashCode()
        {
            int code1 = UnitsId.GetHashCode();
            return code1;
        }
    }
}
