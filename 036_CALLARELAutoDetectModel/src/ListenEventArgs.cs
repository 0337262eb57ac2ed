/*
 * Event data for one listen attempt: port, settings tried, quick-test flag, and whether data
 * arrived.
 */
using System;

namespace CALLAREL.AutoDetectModel
{
	public class ListenEventArgs : EventArgs
	{
		public string ComPort { get; set; }
		public SerialPortSettings ComPortSettings { get; set; }
		public bool IsQuickTest { get; set; }
		public bool DataDetected { get; set; }
	}
}
