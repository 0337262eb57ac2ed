using System.Threading.Tasks;

namespace CALLAREL.AutoDetectModel
{
	public interface ISerialPortTester
	{
		/// <summary>
		/// Equivalent of the Java method, serialPort_OnDataAvailable():
		/// Observe that the java method relied on a constant feed of data to work, but this method will do nothing
		/// instead if it doesn't find data in that period.
		/// In order to specifically retrieve COM port sensor data, the AutoDetect feature should call the SerialPortDataTester method 
		/// from each of its iterations over a list of call-able port settings after the tester object has been instantiated for
		/// a given ComPort value.
		/// </summary>
		Task<PortTestResult> TestForData();

	}
}
