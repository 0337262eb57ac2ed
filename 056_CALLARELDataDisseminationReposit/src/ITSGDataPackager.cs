using NLog;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataDisseminationRepositories.Dependencies;
using CALLAREL.Parsing;
using CALLAREL.VesselProfileRepositories;
using System;
using System.Collections.Generic;
using System.Text;

namespace CALLAREL.DataDisseminationRepositories
{
	/// <summary>
	/// Builds TSG file text for outside submission.
	/// </summary>
	public interface ITSGDataPackager
	{
		/// <summary>
		/// From RENVARIA DAC Sensor Logging Software User Manual 1.6.pdf Section "Tsg File Format"
		/// </summary>
		public bool BuildTSGSensorDataString(StringBuilder packagedData, List<DeviceConfigurationModel> activeConfigs, DateTime day);

		/// <summary>
		/// From RENVARIA DAC Sensor Logging Software User Manual 1.6.pdf Section "VesselData.dat Format"
		/// </summary>
		public bool BuildTSGVesselDataString(StringBuilder metaDataString);
	}
}
