/*
 * NetCdfExceptions subtype, so a catch on NetCdfExceptions also catches it; like its base, it must
 * be given a message.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class DataAggregationException : NetCdfExceptions
    {
        public DataAggregationException(string mess) : base(mess) { }
        public DataAggregationException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
