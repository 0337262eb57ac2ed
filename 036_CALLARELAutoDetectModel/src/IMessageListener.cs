using CALLAREL.CFEModel.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CALLAREL.AutoDetectModel
{
	//IDisposable:  Config sets and possibly other resources to clean up.
	public interface IMessageListener : IDisposable
	{
		OpenStates OpenState { get; set; }
		bool IsListening { get; }	//Port is detecting on this thread now.
		IMessageInterface MessageInterface { get; } //Subject of detection since it knows sensor config and other identifying info.

		void SetEnabledSensorInterface(SensorInterfaceModel sensorInterface);
		/// <summary>
		/// Each entry pairs the interface and the settings in use with the message received.
		/// </summary>
		List<MessageInterfaceMessage> DetectedMessages { get; set; }

		/// <summary>
		/// When commonSettingsOnly is true, only the common line settings are tried rather than
		/// every combination.
		/// </summary>
		Task ListenAsync(bool commonSettingsOnly);
		void StopListener();
	}
}
