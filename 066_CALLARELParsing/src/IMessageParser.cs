using CALLAREL.LORRAZO.DAL;
using CALLAREL.Parsing.Observations;
using System.Collections.Generic;

namespace CALLAREL.Parsing
{
	public interface IMessageParser
	{
		SourceId Source { get; }

		IDataFieldParser[] DataFieldParsers { get; }
		/// <summary>
		/// Lower-case message is the CALLAREL.LORRAZO.DAL type, which is distinct from
		/// MessageObservation.
		/// </summary>
		Observation[] Parse(message message);

		IEnumerable<Observation[]> Parse(IEnumerable<message> messages);

		Observation[] Parse(MessageObservation message);

        IEnumerable<Observation[]> Parse(IEnumerable<MessageObservation> messages);
	}
}
