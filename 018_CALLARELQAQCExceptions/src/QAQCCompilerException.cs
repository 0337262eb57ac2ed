/*
 * Builds an exception from compiler errors: each error's text gets a trailing carriage return, is
 * logged at error level, and the pieces are joined to form the message.
 */
using NLog;
using System;
using System.CodeDom.Compiler;
using System.Globalization;
using System.Linq;

namespace CALLAREL.QAQC.Exceptions
{
    public class QAQCCompilerException : Exception
    {
        private readonly string _message;

        public QAQCCompilerException(CompilerErrorCollection compilerErrors)
        {
            string carriageReturn = '\r'.ToString(CultureInfo.InvariantCulture);

            var errors = compilerErrors.Cast<object>()
                .Select(error => error + carriageReturn)
                .ToList();

            foreach (var error in errors) { Logger.Error(error); } // ensure errors are logged

            // Errors A and B give "A\rB\r", and an empty collection gives an empty message.
            _message = errors.Aggregate(string.Empty, (current, s) => current + s);
        }

        public override string Message => _message;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
