/*
 * Base of the NetCdf data errors here: DataAggregation, MissingValuePresent and TooLargeData
 * exceptions.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class NetCdfExceptions : CALLARELException
    {
        public NetCdfExceptions(string mess) :base(mess) { }
        public NetCdfExceptions(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
