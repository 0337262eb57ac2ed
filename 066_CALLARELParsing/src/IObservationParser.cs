using CALLAREL.Parsing.Observations;

namespace CALLAREL.Parsing
{
	public interface IObservationParser
	{
		Observation[] Parse(StringObservation message);
		Observation[] Parse(MessageObservation message);
		/// <summary>
		/// CFE.DAL resolves to CALLAREL.CFE.DAL because this file's namespace sits inside CALLAREL.
		/// </summary>
		Observation[] Parse(CFE.DAL.message message);
		
		/// <summary>
		/// Notification that the relevant configuration has changed and any cached
		/// values should be refreshed.
		/// </summary>
		void ConfigurationChanged();
	}
}
