using CALLAREL.Exceptions;

namespace CALLAREL.QAQC.Exceptions
{
    /// <summary>
    /// Raised for failures during calculation; derives from CALLARELException rather than
    /// Exception.
    /// </summary>
    public class QAQCComputationException : CALLARELException
    {
        public QAQCComputationException()
        {
        }
        public QAQCComputationException(string message)
            : base(message)
        {
        }
    }
}
