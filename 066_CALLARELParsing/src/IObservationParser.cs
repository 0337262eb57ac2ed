using CALLAREL.Parsing.Observations;

namespace CALLAREL.Parsing
{
	public interface IObservationParser
	{
		Observation[] Parse(StringObservation message);
		Observation[] Parse(MessageObservation message);
		Observation[] Parse(CALLAREL.LORRAZO.DAL.message message);
		
		/// <summary>
		/// Notification that the relevant configuration has changed and any cached
		/// values should be refreshed.
		/// </summary>
		void ConfigurationChanged();
	}
}
