/*
 * Derives directly from CALLARELException, not from NetCdfExceptions, so NetCdfExceptions handlers
 * will not catch it.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class NetCdfServiceException : CALLARELException
    {
        public NetCdfServiceException(string mess) : base(mess) { }
        public NetCdfServiceException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
