namespace CALLAREL.CFEModel.Models
{
	public enum FileProperty
	{
		/// <summary>
		/// No explicit values; adding or reordering members changes their numbers.
		/// </summary>
		DeviceImageFile,
		DeviceCalibrationFile,
		TemplateFile,
		VesselFile,

		// Other names the web uses for the same properties.
		DeviceImage = DeviceImageFile,
		DeviceCalibration = DeviceCalibrationFile,
		CalibrationFile = DeviceCalibrationFile,
		VesselProfileFile = VesselFile
	}
}
