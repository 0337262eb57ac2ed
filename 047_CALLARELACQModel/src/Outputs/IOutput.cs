/*
 * Output contract: it is opened, written with observations and their configuration, refreshed from
 * published configuration, and closed or disposed.
 */
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.Parsing.Observations;

namespace CALLAREL.ACQModel.Outputs;

public interface IOutput
{
	bool IsOpen { get; }


	void Open();

	void Close();

	void Dispose();

	void Write(StringObservation message, IConfigurable cfg);
	void RefreshFromConfig(PublishedConfigurationArgs e);
    bool IsLoggingOutput {  get; }
    void StopLogging();
}
