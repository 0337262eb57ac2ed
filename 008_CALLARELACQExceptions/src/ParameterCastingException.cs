using System;
using static System.String;
namespace CALLAREL.ACQ.Exceptions {
    /// <summary>
    /// Represents any casting exception thrown during computation of a derived field
    /// when the value of a datafield in a builtin-field expression cannot be cast
    /// to the desired type.
    /// </summary>
    public class ParameterCastingException : Exception {
        #region Constructors
        /// <summary>
        /// Constructs an exception with a default (standard) message
        /// </summary>
        public ParameterCastingException()
            : base("Error casting base field for derived data field.") { }
        /// <summary>
        /// Constructor with special message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public ParameterCastingException(string message, Exception inner)
            : base(message, inner) { }
        /// <summary>
        /// Constructor with message built up from information about the cast operation
        /// </summary>
        /// <param name="name"></param>
        /// <param name="friendlyName"></param>
        /// <param name="type"></param>
        public ParameterCastingException(string name, string friendlyName, string type)
            : base(Concat("Error casting base field ", friendlyName, " of type ", type,
                " while computing the derived field ", name, ".")) { }
        #endregion
    }
}
