/*
 * Declares reads of decimal data-field values for one field, given by Guid: raw observations for a
 * day, or sample points at an interval that defaults to 60 seconds, in sync and async forms.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CALLAREL.Parsing.Observations;
using CALLAREL.QAQCModel;

namespace CALLAREL.QAQCDataRepositories.Interfaces
{
    public interface IPostTimeSeriesRepository
    {
        List<DecimalObservation> GetDataFieldValuesForDay(DateTime day, Guid dfdId);
        /// <summary>
        /// Unlike the day-based methods, this one takes an explicit start and end date.
        /// </summary>
        Task<List<DataFieldSamplePoint<decimal>>> GetSubSampledDataForDataFieldAsync(DateTime startDate, DateTime endDate, Guid dfdId, int intervalInSeconds = 60);
        List<DataFieldSamplePoint<decimal>> GetSubSampledDataForDay(DateTime day, Guid dfdId, int intervalInSeconds = 60);
        Task<List<DataFieldSamplePoint<decimal>>> GetSubSampledDataForDayAsync(DateTime day, Guid dfdId, int intervalInSeconds = 60);
    }
}
