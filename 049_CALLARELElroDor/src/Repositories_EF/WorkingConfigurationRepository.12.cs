using System;
using System.Runtime.Caching;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ElroDor.RelationalAssemblers;
using CALLAREL.ElroDor.DevUtilities;
using CALLAREL.ElroDor.DevUtilities.Interfaces;
using CALLAREL.ElroDor.QueryDelegates;
using CALLAREL.ElroDor.Services;
using CALLAREL.ElroDor.Services.Interfaces;
using CALLAREL.FileRepository.FileDump;
using CALLAREL.FileRepository.Interfaces;
using CALLAREL.GenericRepository;
using CALLAREL.ElroDor.Utilities;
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
            Array = 6
        }
    }
}
