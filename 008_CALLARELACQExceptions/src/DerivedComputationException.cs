using CALLAREL.Exceptions;

namespace CALLAREL.ACQ.Exceptions {
    /// <summary>
    /// A base class for a run-time error generated during computation of a derived field.
    /// These exceptions are distinguished from Derived compilation exceptions which
    /// produce a different (generally more useful) error.
    /// </summary>
    public class DerivedComputationException : CALLARELException {
        /// <summary>
        /// Default constructor with no message
        /// </summary>
        public DerivedComputationException() { }
        /// <summary>
        /// Sets the message for the exception
        /// </summary>
        /// <param name="message">The message describing the exception, to be returned by the <see cref="CALLARELException.Message"/> property</param>
        public DerivedComputationException(string message)
            : base(message) { }
    }
}
