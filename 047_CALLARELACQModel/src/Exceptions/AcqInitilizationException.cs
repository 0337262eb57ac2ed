/*
 * Exception type for errors during ACQ initialization; it wraps the causing exception and uses a
 * default message when the caller passes none.
 */
using System;
using CALLAREL.Exceptions;

namespace CALLAREL.ACQModel.Exceptions
{
    public class AcqInitilizationException : CALLARELException
    {
        public AcqInitilizationException(Exception innerException, string msg = "Error encountered during initialization of ACQ!")
            : base(msg, innerException)
        {
        }
    }
}
