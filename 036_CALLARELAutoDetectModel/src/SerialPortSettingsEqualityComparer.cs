/*
 * Compares serial port settings in collections by delegating to their own equality.
 */
using System.IO.Ports;

namespace CALLAREL.AutoDetectModel
{
	internal class SerialPortSettingsEqualityComparer : System.Collections.Generic.IEqualityComparer<SerialPortSettings>
	{
		public bool Equals(SerialPortSettings s1, SerialPortSettings s2) => s1.Equals(s2);
		public int GetHashCode(SerialPortSettings s) => s.GetHashCode();
	}
}
