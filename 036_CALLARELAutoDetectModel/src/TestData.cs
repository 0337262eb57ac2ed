/*
 * Records data captured under one settings combination and whether any arrived.
 */
namespace CALLAREL.AutoDetectModel
{
	public class TestData
	{
		public TestData(SerialPortSettings serialPortSettings)
		{
			ComPortSettings = serialPortSettings;
			// Starts empty and not detected until a test fills these.
			Data = "";
			DataDetected = false;
		}
		public SerialPortSettings ComPortSettings { get; private set; }
		public string Data { get; set; }
		public bool DataDetected { get; set; }
	}
}
