/*
 * Despite its name it derives directly from CALLARELException, so a catch on NetCdfExceptions does
 * not handle it.
 */
using System;

namespace CALLAREL.Exceptions
{
    public class NetCdfFatalException : CALLARELException
    {
        public NetCdfFatalException(string mess) : base(mess) { }
        public NetCdfFatalException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
