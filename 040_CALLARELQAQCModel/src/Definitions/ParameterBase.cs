/*
 * Holds a reference by Guid with its display name and units, where equality and hashing use only
 * ParameterBaseId, so two instances with the same id match whatever their names or units.
 */
namespace CALLAREL.QAQCModel.Definitions
{
    using System;

    public class ParameterBase
    {

        public Guid ParameterBaseId { get; set; }

        public string ParameterBaseDisplayName { get; set; }

        public int UnitsId { get; set; }

        public string UnitsSymbol { get; set; }

        /// <summary>
        /// A reference-equal instance returns true at once, and an argument that is not a
        /// ParameterBase, including null, gives false.
        /// </summary>
        public override bool Equals(object y)
        {
            if (!(y is ParameterBase))
                return false;

            if (this == y)
                return true;

            return ParameterBaseId == (y as ParameterBase).ParameterBaseId;
        }
        public override int GetHashCode()
        {
            int code1 = ParameterBaseId.GetHashCode();
            return code1;
        }
    }
}
