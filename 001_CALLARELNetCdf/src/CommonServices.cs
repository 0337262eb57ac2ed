/*
 * Resolves the configuration model for an export queue entry's message definition by choosing
 * which device configuration release applies. Entries of type 2 read the current configuration
 * directly. Other entries use the one release whose date range overlaps the entry, or the first
 * overlapping release when the entry has no messages to export. When no release can be chosen,
 * null is returned instead of a model.
 */
using System;
using System.Linq;
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.Exceptions;
using CALLAREL.NetCdf.Repositories;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Models;

namespace CALLAREL.NetCdf
{
    public class CommonServices : ICommonServices
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IDeviceConfigurationRepository _deviceConfigurationRepository;
        private readonly INetCdfMessageRepository _messageRepository;

        public CommonServices(IDeviceConfigurationRepository deviceConfigurationRepository, INetCdfMessageRepository messageRepository)
        {
            _deviceConfigurationRepository = deviceConfigurationRepository;
            _messageRepository = messageRepository;
        }

        public ConfigModel GetConfigModel(netcdf_export_queue submissionQueue)
        {
            // Type 2 is the type StreamManager gives the rows it creates for streaming, so these
            // entries skip the date matching.
            if (submissionQueue.netcdf_export_type_id == 2)
                return _deviceConfigurationRepository.CurrentDeviceConfiguration.ConfigModels[submissionQueue.message_definition_id.Value];

            DeviceConfigurationModel deviceConfigurationModel = this.getDeviceConfigurationForRange(submissionQueue);
            if (deviceConfigurationModel == null)
                return null;
            // A release that applies but lacks the definition is treated as an error, not as a
            // null result.
            if (!deviceConfigurationModel.ConfigModels.ContainsKey(submissionQueue.message_definition_id.Value))
                throw new MissingValuePresentException(string.Format("The CurrentDeviceConfiguration does not contain the MessageDefinitionId {0}", submissionQueue.message_definition_id.Value));
            return deviceConfigurationModel.ConfigModels[submissionQueue.message_definition_id.Value];
        }

        private DeviceConfigurationModel getDeviceConfigurationForRange(
            netcdf_export_queue submissionQueue)
        {
            var list = ConfigurationUtils.GetConfigRanges(this._deviceConfigurationRepository.ConfigurationReleases).Where(
                (Func<DateRangeModel, bool>) (x =>
                {
                    // Overlap test. A release from day 1 to day 31 matches an entry from day 15 to
                    // day 40, because 1 <= 40 and 31 >= 15. A release with no end date matches any
                    // entry that ends on or after its start. A null entry end date makes this
                    // comparison false, so nothing matches.
                    if (!(x.StartDate <= submissionQueue.end_date))
                        return false;
                    if (x.EndDate >= submissionQueue.start_date)
                        return true;
                    DateTime? endDate = x.EndDate;
                    return !endDate.HasValue;
                })).ToList();
            if (list.Count == 1)
                return this._deviceConfigurationRepository.GetDeviceConfiguration(list[0].XmlReleaseId);
            // Several overlapping releases are ambiguous. The first is used only when no messages
            // would be exported; otherwise null is returned.
            if (list.Count > 1 && this._messageRepository.CountForExport(submissionQueue) == 0L)
                return this._deviceConfigurationRepository.GetDeviceConfiguration(list[0].XmlReleaseId);
            return null;
        }

    }
}
