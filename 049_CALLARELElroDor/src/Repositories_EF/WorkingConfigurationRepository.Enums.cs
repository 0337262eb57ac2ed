using System;
using System.Runtime.Caching;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
#nullable enable
namespace CALLAREL.ElroDor.Repositories_EF
{
    public partial class WorkingConfigurationRepository :
        DeviceConfigurationRepository,
        IWorkingConfigurationRepository
    {
        /// <summary>
        /// Categories of calculation used for derived data. Explicit values start at 1, so a zero
        /// or default value matches no category; keep existing numbers fixed if they are stored or
        /// compared elsewhere.
        /// </summary>
        private enum CalculationFunctionCategories
        {
            Statistical = 1,
            Vector = 2,
            StatisticalSample = 3,
            /// <summary>
            /// Polar variants sit beside their plain counterparts as separate members rather than
            /// flags, so each combination needs its own value.
            /// </summary>
            PolarStatistical = 4,
            PolarStatisticalSample = 5,
            Array = 6,
            /// <summary>
            /// Latest and live values: assigned, not averaged, so SAMOS leaves them out.
            /// </summary>
            Assignment = 7
        }

        /// <summary>
        /// Calculation functions the SAMOS averages use, by function id.
        /// </summary>
        private enum CalculationFunctions
        {
            Average = 1,
            PolarAverage = 3
        }

        /// <summary>
        /// Units types the SAMOS averages tell apart, by units_type_id.
        /// </summary>
        private enum UnitsTypes
        {
            Angle = 2
        }
    }
}
