/*
 * Builds exception text for a message that could not be parsed. Both forms include the message id,
 * timestamp, definition id and raw value. The parser form also appends the parser's own ToString
 * description on separate lines.
 */
using System;
using System.Text;
using CALLAREL.LORRAZO.DAL;

namespace CALLAREL.Parsing
{
    public class ParsingException : Exception
    {
        public ParsingException(message message)
            : base(GenerateExceptionMessage(message))
        { }

        public ParsingException(IDataFieldParser parser, message message)
            : base(GenerateExceptionMessage(parser, message))
        { }

        private static string GenerateExceptionMessage(message message)
        {
            return $"Could not parse message: {message.message_id}, " +
            $"{message.timestamp}, {message.message_definition_id}, " +
            message.message_value;
        }

        private static string GenerateExceptionMessage(IDataFieldParser parser, message message)
        {
            StringBuilder builder = new StringBuilder();
            // Uses AppendLine so the parser description, which can span several lines, starts on
            // its own line.
            builder.AppendLine("Could not parse message");
            builder.AppendLine($"Message: {message.message_id}, {message.timestamp}, " +
                $"{message.message_definition_id}, {message.message_value}");
            builder.AppendLine(parser.ToString());
            return builder.ToString();
        }
    }
}
