using System.IO.Ports;

namespace CALLAREL.AutoDetectModel
{
    public class SerialPortSettings : IMessageInterfaceSettings
	{
        #region SerialPort Settings (Config)

		public int BaudRate { get; set; }

		public Parity ParityValue { get; set; }

		public StopBits StopBitsValue { get; set; }

		public int DataBits { get; set; }

		public Handshake FlowControl { get; set; }
		#endregion
		/// <summary>
		/// IMessageInterfaceSettings support.
		/// </summary>
		public int ExecutionIndex { get; set; }

		#region Object Override Overrides

		public override bool Equals(object obj)
		{

			// Check for null values and compare run-time types.
			//https://msdn.microsoft.com/en-us/library/ms173147(v=vs.80).aspx
			if (!(obj is SerialPortSettings)) return false;

			// This check causes the function to return true immediately if the references are identical.
			if (ReferenceEquals(this, obj)) return true;

			// This check causes the function to return false if this argument set but the other one is
			//	null.
			if ((this == null) || (obj == null)) return false;

			// Return true when all the properties match.
			return BaudRate == ((SerialPortSettings)obj).BaudRate && ParityValue == ((SerialPortSettings)obj).ParityValue && StopBitsValue == ((SerialPortSettings)obj).StopBitsValue && DataBits == ((SerialPortSettings)obj).DataBits && FlowControl == ((SerialPortSettings)obj).FlowControl;

		}
		public override int GetHashCode()
		{
			// Check for null object.
			if (this == null) return 0;

			// Get hash code for BaudRate field.
			int hashBaudRate = BaudRate.GetHashCode();

			// Get hash code for ParityValue field.
			int hashParity = ParityValue.GetHashCode();

			// Get hash code for StopBitsValue field.
			int hashStopBits = StopBitsValue.GetHashCode();

			//Get hash code for DataBits field.
			int hashDataBits = DataBits.GetHashCode();

			//Get hash code for FlowControl field.
			int hashFlowControl = FlowControl.GetHashCode();

			// Calculate the hash code for the settings.
			int hashCode = hashBaudRate ^ hashParity ^ hashStopBits ^ hashDataBits ^ hashFlowControl;
			return hashCode;
		}
		#endregion
	}
}
