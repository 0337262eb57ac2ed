/*
 * Describes a port under detection: its enabled sensor config, whether acquisition holds it, and a
 * detection on/off flag with start time.
 */
using CALLAREL.CFEModel.Models;
using System;

namespace CALLAREL.AutoDetectModel
{
	public interface IMessageInterface
	{
		SensorInterfaceModel EnabledSensorInterface { get; set; }
		bool ConfigHasEnabledInterface { get; }
		string Name { get; }
		bool IsLockedByAcq { get; }
		bool IsDetecting { get; }
		void SetIsDetectingOn();
		void SetIsDetectingOff();
		DateTime DetectionStarted { get; }
		bool Equals(object obj);
		int GetHashCode();
	}
}
