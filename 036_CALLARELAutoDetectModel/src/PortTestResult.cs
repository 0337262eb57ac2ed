namespace CALLAREL.AutoDetectModel
{
	/// <summary>
	/// This property of the SerialPortAdapter describes the result of the serial port's port-state data test.  Per
	/// https://stackoverflow.com/questions/878677/c-sharp-best-way-to-avoid-using-boolean-for-three-values, using an enumeration is a
	/// better type-approach for the alternative to Boolean.
	/// </summary>
	public enum PortTestResult
	{
		/// <summary>
		/// Unknown means no test has finished yet.
		/// </summary>
		Unknown,
		DataFound,
		NoData
	}
}
