/*
 * Settings for one detection attempt, with an execution index and value equality.
 */
namespace CALLAREL.AutoDetectModel
{
	public interface IMessageInterfaceSettings
	{
		int ExecutionIndex { get; set; }
		bool Equals(object obj);
		int GetHashCode();
	}
}
