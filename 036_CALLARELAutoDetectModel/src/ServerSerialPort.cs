using System;
using System.Collections.Generic;

using CALLAREL.CFEModel.Models;

namespace CALLAREL.AutoDetectModel
{
	public class ServerSerialPort : IMessageInterface
	{

		//Single constructor should have used in a factory class.

		public ServerSerialPort(string portName)
		{
			// The name must be "COM" followed by an integer, for example "COM3", because ComPortNo
			// parses everything after the first three characters.
			if ((!portName.StartsWith("COM")) || (!int.TryParse(portName.Substring(3), out _)))
			{
				throw new ArgumentException("The name of a serial port must be 'COM' plus the serial port's number.  Invalid name " + portName + " was sent.");
			}
			Name = portName;
			intializeBaudRates();
		}
		public ServerSerialPort(ComInterfaceModel comInterface) 
		{
			//Existence of config port settings is determined only in this factory method.
			//So, populate the enabled settings if they exist.
			if (((SensorInterfaceModel)comInterface).IsEnabled)
			{
				// A port whose config interface is enabled gets a non-null EnabledSensorInterface
				// and so counts as locked by acquisition.
				EnabledSensorInterface = comInterface;
			}
			// ComPort holds only the number, so the prefix is added here. For example, 5 becomes
			// "COM5".
			Name = "COM" + comInterface.ComPort.ToString();	//Do not repeat the "COM" from the comport num.
			intializeBaudRates();
		}

		public SensorInterfaceModel EnabledSensorInterface { get; set; }

		public bool ConfigHasEnabledInterface { get { return EnabledSensorInterface != null; } }
		public string Name { get; }
		public int ComPortNo
		{
			get
			{
				// Throws if Name no longer has the "COM#" form, but both constructors guarantee
				// that form.
				return int.Parse(Name.Substring(3));
			}
		} //For Windows COM ports, only, which are named "COM#".

		/// <summary>
		/// The name the port is opened by: Name on Windows, /dev/ttyS(n-1) under Mono (as ACQ's
		/// COMInterface opens COMn). GetComName gives the COM name of a listed port.
		/// </summary>
		public string DevicePath => Environment.OSVersion.Platform == PlatformID.Win32NT ? Name : "/dev/ttyS" + (ComPortNo - 1);
		public static string GetComName(string portName) => portName.StartsWith("/dev/ttyS") ? "COM" + (int.Parse(portName.Substring(9)) + 1) : portName;

		/// <summary>
		/// AccessViolation:  Per https://www.codeproject.com/Articles/51654/Everything-about-the-AccessViolationException-exce
		/// - https://docs.microsoft.com/en-us/dotnet/framework/misc/how-to-determine-equivalent-enumerations-between-win32-api-and-net-framework
		/// Occurs when a Win32 API method completes normally, but did not support one of the requested baud rates.  Regrettable implication of an uninformative exception is that it is not clear at this
		///	 layer whether some supported baud rates were not so-supported Or all were not so-supported.
		///Array of this port's available baud rates, set in a manner that reflects the (Windows) method GetCommProperties(), which also sets an array of these baud rates.  The rates should be as required
		/// for its compliance with the NMEA 2.3 spec.
		/// number of baudrates taken from winbase.h (MS C++ library) with lowest 4 bits masked out (316-334)
		/// 	#define BAUD_075          ((DWORD)0x00000001)
		/// 	#define BAUD_110          ((DWORD)0x00000002)
		/// //	DWORD dwSpare1;
		/// 	#define BAUD_150          ((DWORD)0x00000008) 
		/// 	#define BAUD_300          ((DWORD)0x00000010) 
		/// 	#define BAUD_600          ((DWORD)0x00000020) 
		/// 	#define BAUD_1200         ((DWORD)0x00000040) 
		/// 	#define BAUD_1800         ((DWORD)0x00000080) 
		/// 	#define BAUD_2400         ((DWORD)0x00000100) 
		/// 	#define BAUD_4800         ((DWORD)0x00000200) 
		/// 	#define BAUD_7200         ((DWORD)0x00000400) 
		/// 	#define BAUD_9600         ((DWORD)0x00000800) 
		/// 	#define BAUD_14400        ((DWORD)0x00001000) 
		/// 	#define BAUD_19200        ((DWORD)0x00002000) 
		/// 	#define BAUD_38400        ((DWORD)0x00004000) 
		/// 	#define BAUD_56K          ((DWORD)0x00008000) 
		/// 	#define BAUD_128K         ((DWORD)0x00010000) 
		/// 	#define BAUD_115200       ((DWORD)0x00020000) 
		/// 	#define BAUD_57600        ((DWORD)0x00040000) 
		/// 	#define BAUD_USER         ((DWORD)0x10000000) 
		///	From https://docs.microsoft.com/en-us/dotnet/api/system.io.ports.serialport.baudrate:  "The BaudRate property can be any value, but the underlying
		///	 device will possibly not support it.... Typical baud rates are 110, 300, 600, 1200, 2400, 4800, 9600, 14400, 19200, 38400, 57600, and 115200."
		///	So, cross-referencing, the rates in question would be 75, 110, 150, 300, 600, 1200, 1800, 2400, 4800, 7200, 9600, 14400, 19200, 38400, 56000,
		///		57600, 115200, and 128000.
		/// </summary>
		public List<int> AvailableBaudRates { get; set; }

		/// <summary>
		/// A port is locked exactly when its config has an enabled interface; the port-name
		/// constructor never sets one.
		/// </summary>
		public bool IsLockedByAcq {  get { return ConfigHasEnabledInterface; } }
		public bool IsDetecting { get; private set; } //Is a message listener detecting on this port now.

		/// <summary>
		/// Mark the port as detecting on with the current local date and time.
		/// </summary>
		public void SetIsDetectingOn()
		{
			// Detection may never start on a port that acquisition holds, so the check comes
			// before the flag is set.
			if (IsLockedByAcq) throw new InvalidOperationException("Auto-detection cannot be turned on for port " + Name + " because the port is locked by ACQ.");
			IsDetecting = true;
			if (IsDetecting)
			{
				// Restarts the detection clock on every call, even if detection was already on.
				DetectionStarted = DateTime.Now; //Detection has been turned on for this instance.
			}
		} 
		public void SetIsDetectingOff()
		{
			// DetectionStarted is left holding the last start time.
			IsDetecting = false;
		}
		public DateTime DetectionStarted { get; private set; }

		/// <summary>
		/// Replaces the list with the rates whose bits are set in the mask; a mask of zero leaves
		/// the list empty. Example: 0x800 | 0x200 gives 4800 and 9600.
		/// </summary>
		public void SetAvailBaudRates(int dwSettableBaud)
		{
			//See the AvailableBaudRates doc-comment above regarding the supportable baud rates.
			AvailableBaudRates.Clear();
			if ((dwSettableBaud & 0x1) > 0) AvailableBaudRates.Add(75);
			if ((dwSettableBaud & 0x2) > 0) AvailableBaudRates.Add(110);
			if ((dwSettableBaud & 0x8) > 0) AvailableBaudRates.Add(150);
			if ((dwSettableBaud & 0x10) > 0) AvailableBaudRates.Add(300);
			if ((dwSettableBaud & 0x20) > 0) AvailableBaudRates.Add(600);
			if ((dwSettableBaud & 0x40) > 0) AvailableBaudRates.Add(1200);
			if ((dwSettableBaud & 0x80) > 0) AvailableBaudRates.Add(1800);
			if ((dwSettableBaud & 0x100) > 0) AvailableBaudRates.Add(2400);
			if ((dwSettableBaud & 0x200) > 0) AvailableBaudRates.Add(4800);
			if ((dwSettableBaud & 0x400) > 0) AvailableBaudRates.Add(7200);
			if ((dwSettableBaud & 0x800) > 0) AvailableBaudRates.Add(9600);
			if ((dwSettableBaud & 0x1000) > 0) AvailableBaudRates.Add(14400);
			if ((dwSettableBaud & 0x2000) > 0) AvailableBaudRates.Add(19200);
			if ((dwSettableBaud & 0x4000) > 0) AvailableBaudRates.Add(38400);
			if ((dwSettableBaud & 0x8000) > 0) AvailableBaudRates.Add(56000);
			// Here the higher bit maps to the lower rate: 0x40000 is 57600, 0x20000 is 115200 and
			// 0x10000 is 128000.
			if ((dwSettableBaud & 0x40000) > 0) AvailableBaudRates.Add(57600);
			if ((dwSettableBaud & 0x20000) > 0) AvailableBaudRates.Add(115200);
			if ((dwSettableBaud & 0x10000) > 0) AvailableBaudRates.Add(128000);
		}

		public override bool Equals(object obj)
		{

			// Check for null values and compare run-time types.
			//https://msdn.microsoft.com/en-us/library/ms173147(v=vs.80).aspx
			
			// This check returns false when comparing to null.
			if (!(obj is ServerSerialPort)){ return false; }

			// This check causes the function to return true immediately if the references are identical.
			if (ReferenceEquals(this, obj)){ return true; } 
			
			// This check causes the function to return false if this argument set but the other one is
			//	null.
			if ((this == null) || (obj == null)) return false;
			


			// Return true when all properties match.
			return Name == ((ServerSerialPort)obj).Name;

		}
		public override int GetHashCode()
		{
			// Check for null object.
			if (this == null){ return 0; }

			// Get hash code for Name field.
			int hashPortName = Name.GetHashCode();
			// Hashes Name only, matching Equals, so equal ports land in the same hash bucket.
			return hashPortName;
		}
		private void intializeBaudRates()
		{
			// Starts with every rate SetAvailBaudRates can map, so a port reports all of them
			// until a capability mask narrows the list.
			AvailableBaudRates = new List<int> { 75, 110, 150, 300, 600, 1200, 1800, 2400, 4800, 7200, 9600, 14400, 19200, 38400, 56000, 57600, 115200, 128000 };
		}
	}
	internal class ServerSerialPortEqualityComparer : System.Collections.Generic.IEqualityComparer<ServerSerialPort>
	{
		/// <summary>
		/// Forwards to ServerSerialPort.Equals, which compares by port name only.
		/// </summary>
		public bool Equals(ServerSerialPort s1, ServerSerialPort s2) => s1.Equals(s2);
		public int GetHashCode(ServerSerialPort s) => s.GetHashCode();
	}
}
