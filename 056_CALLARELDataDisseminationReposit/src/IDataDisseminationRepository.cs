/*
 * Declares the repository contract for data dissemination: reading UDP broadcast message
 * definitions and custom templates, sending email, submitting days and metadata to SAMOS and TSG,
 * and reading or updating NCEI logged days in SDAT.
 */
using NLog;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataDisseminationModel;
using CALLAREL.DataDisseminationRepositories.Constants;
using CALLAREL.DataDisseminationRepositories.Dependencies;
using CALLAREL.DataDisseminationRepositories.SAMOS;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.TemplateRepositories;
using CALLAREL.VesselProfileRepositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CALLAREL.DataDisseminationRepositories
{
	public interface IDataDisseminationRepository
	{
		IEnumerable<MessageDefinitionModel> GetUDPBroadcastMessages();
		IEnumerable<CustomMessageTemplate> GetCustomMessageTemplates();
		CustomMessageTemplate GetCustomMessageTemplate(Guid id);

		Task<int> ProcessUnsentEmailsAsync();
		bool IsSMTPConnectionAvailable(string server, int port);
		/// <summary>
		/// Both SendEmail and SendEmailAsync default saveOnFail to true, so leaving it out is the
		/// same as passing true.
		/// </summary>
		bool SendEmail(CALLARELEmailModel email, bool saveOnFail = true);
		bool SendEmailToShip(CALLARELEmailModel email);
		Task<bool> SendEmailAsync(CALLARELEmailModel email, bool saveOnFail = true);

		/// <summary>
		/// With no argument the window is 7 days, and the IOrderedEnumerable return type means the
		/// records come back already ordered.
		/// </summary>
		Task<IOrderedEnumerable<SamosDataQualityRecord>> GetSamosDataQualityRecordsAsync(int numberOfDays = 7);

		Task<bool> SendDayToSAMOS(DateTime dayToSend);
		Task<bool> SendInstrumentMetadataToSAMOS();
		Task<bool> SendShipMetadataToSAMOS();

		Task<bool> SendDayToTSG(DateTime dayToSend);

		Task<NceiTrackingData> GetShipsSubmissionStatus();
		IList<NceiLoggedDay> GetLoggedDaysFromSDAT();
		/// <summary>
		/// Callers that give only the day get status "Submitted" and tryCount 0.
		/// </summary>
		Task<bool> UpdateLoggedDayStatusInSDAT(DateTime dayToUpdate, string status = "Submitted", int tryCount = 0);
	}

}
