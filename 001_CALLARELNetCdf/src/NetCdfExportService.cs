using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.NetCdf.Data;
using CALLAREL.NetCdf.Helpers;
using CALLAREL.NetCdf.Models;
using CALLAREL.NetCdf.Repositories;
using CALLAREL.Parsing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALLAREL.NetCdf
{
    public class NetCdfExportService
    {
        private readonly IEnumerable<string> _strings;
        private readonly INetCdfExportRepository _submissionQueueRepository;
        private readonly INetCdfMessageRepository _messageRepository;
        private readonly IDeviceConfigurationRepository _deviceConfigurationRepository;
        private readonly ICommonServices _commonServices;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        
        public NetCdfExportService(INetCdfExportRepository submissionQueueRepository,
            INetCdfMessageRepository messageRepository,
            IDeviceConfigurationRepository deviceConfigurationRepository,
            ICommonServices commonServices)
        {
            _submissionQueueRepository = submissionQueueRepository;
            _messageRepository = messageRepository;
            _deviceConfigurationRepository = deviceConfigurationRepository;
            _commonServices = commonServices;
        }

        /// <summary>
        /// Separates the given export into all the individual export jobs, so that each individual file export knows all the information it needs (i.e. device configuration and time ranges)
        /// Exports exist in a tree structure: each parent (user provided) export has multiple sub-exports, which are divided by different configuration changes and relevant segments
        /// of the parent export range that intersect that configuration change time range.
        /// </summary>
        /// <param name="export">The parent export to divide into all child exports.</param>
        /// <returns>A tree structure of exports, each with the granular detail to initiate a file creation on their own.</returns>
        public IEnumerable<ChildExportModel> CreateChildren(netcdf_export_queue export)
        {
            // Keeps configuration periods overlapping the export range; a period with no EndDate
            // is open and still in effect.
            var applicableRanges = ConfigurationUtils.GetConfigRanges(_deviceConfigurationRepository.ConfigurationReleases)
                .Where(x => x.StartDate <= export.end_date && (x.EndDate >= export.start_date || x.EndDate == null));

            var results = new List<ChildExportModel>();
            var configDict = new Dictionary<Guid, DeviceConfigurationModel>();
            foreach (var range in applicableRanges)
            {
                DeviceConfigurationModel deviceConfig;
                // Caches each device configuration by release id, so periods sharing a release
                // load it only once.
                if (!configDict.TryGetValue(range.XmlReleaseId, out deviceConfig))
                {
                    deviceConfig = _deviceConfigurationRepository.GetDeviceConfiguration(range.XmlReleaseId);
                    configDict.Add(range.XmlReleaseId, deviceConfig);
                }

                var applicableConfigs = deviceConfig.ConfigModels.Values;
                foreach (var configModel in applicableConfigs)
                {
                    // Only enabled and logged message definitions get a child export; other config
                    // models are skipped.
                    if (configModel is MessageDefinitionModel config && config.IsEnabled && config.IsLogged)
                    {
                        // Clamps the export range into the configuration period, with now standing
                        // in for an open end. For an export from March 1 to June 1 and a period
                        // from April 1 to May 1, the child covers April 1 to May 1.
                        var start = export.start_date.Value.Clamp(range.StartDate, range.EndDate ?? DateTime.UtcNow);
                        var end = export.end_date.Value.Clamp(range.StartDate, range.EndDate ?? DateTime.UtcNow);

                        var task = new netcdf_export_queue
                        {
                            message_definition_id = config.ID,
                            start_date = start,
                            end_date = end,
                            netcdf_export_queue_parent_id = export.netcdf_export_queue_id,
                            netcdf_export_status_id = (int)NetCdfExportStatus.Ready,
                            netcdf_export_type_id = (int)NetCdfExportType.Child,
                            netcdf_export_format_id = export.netcdf_export_format_id
                        };

                        // Every child is stored as Open before processing starts, so cancellation
                        // and progress can see it right away.
                        task = _submissionQueueRepository.AddOrUpdate(task);
                        results.Add(new ChildExportModel(deviceConfig.XmlReleaseID.Value, deviceConfig.ReleaseTimestamp.Value, config, task));
                    }
                }
            }

            return results;
        }
    }
}
