using System;
using System.CodeDom.Compiler;
using System.Globalization;
using System.Linq;
using NLog;
using static System.String;
namespace CALLAREL.ACQ.Exceptions {
    /// <summary>
    /// An exception representing the failure to compile a derived field expression
    /// </summary>
    public class DerivedCalculationCompilerException : Exception {

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly string _message;
        #region Constructor
        /// <summary>
        /// Construct from error collection returned during DynamicCompilation
        /// Concatenates the list of CompilerErrors into a single string prior to
        /// creating the exception.
        /// </summary>
        /// <param name="compilerErrors">The list of CompilerErrors to assume the exception for
        /// </param>
        public DerivedCalculationCompilerException(CompilerErrorCollection compilerErrors) {
            var carriageReturn = '\r'.ToString(CultureInfo.InvariantCulture);
            // CompilerErrorCollection is non-generic, so Cast<object> is needed before LINQ; each
            // error becomes its string form followed by a carriage return.
            var errors = compilerErrors.Cast<object>()
                .Select( error => error + carriageReturn)
                .ToList();
            // Errors are logged when the exception is constructed, even if it is never thrown.
            foreach (var error in errors) {
                Logger.Error(error);
            }
            // Seeding with Empty means an empty collection yields an empty message, not null;
            // otherwise the message ends with a trailing '\r'.
            _message = errors.Aggregate(Empty,
                (current, s) => current + s);
        }
        #endregion
        #region Overrides
        /// <summary>
        /// Override the default message with our own (includes a list of compile errors)
        /// </summary>
        public override string Message {
            get {
                return _message;
            }
        }
        #endregion
    }
}
