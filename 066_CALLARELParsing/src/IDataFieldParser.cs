/*
 * Extracts one Observation from a MessageObservation, offering Parse and a bool-returning
 * TryParse.
 */
using CALLAREL.Parsing.Observations;
using System;

namespace CALLAREL.Parsing
{
	public interface IDataFieldParser
	{
		ValueType ValueType { get; }

        SourceId Source { get; }

		bool TryParse(MessageObservation message, out Observation data);

		Observation Parse(MessageObservation message);
	}
}
