/*
 * Wraps an initialization failure, keeping the cause as the inner exception; a default message
 * applies unless one is passed.
 */
using System;

using CALLAREL.Exceptions;

namespace CALLAREL.QAQC.Exceptions
{
    public class QAQCInitilizationException : CALLARELException
    {
        public QAQCInitilizationException(Exception innerException, string msg = "Error encountered during initialization of QAQC service.") : base(msg, innerException) { }
    }
}
