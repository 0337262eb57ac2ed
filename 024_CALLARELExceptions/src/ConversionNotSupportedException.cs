using System;

namespace CALLAREL.Exceptions
{
    /// <summary>
    /// Raised for an unsupported conversion; it lives in the CALLAREL.Exceptions namespace despite its
    /// folder.
    /// </summary>
    public class ConversionNotSupportedException : CALLARELException
    {
        public ConversionNotSupportedException() : base()
        {
        }
        public ConversionNotSupportedException(string message) : base(message)
        {
        }
        public ConversionNotSupportedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
