/*
 * Declares one method that writes SAMOS messages for a device configuration into a StringBuilder,
 * starting at a given time, and returns a DateTime.
 */
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using System;
using System.Collections.Generic;
using System.Text;

namespace CALLAREL.DataDisseminationRepositories.SAMOS
{
    public interface ISAMOSDataPackager
	{
		public DateTime BuildSAMOSMessages(StringBuilder packagedData, DeviceConfigurationModel devCfg, List<message> messages, DateTime startTime);
	}
}
