/*
 * Maps time servers between TimeServerModel and a pair of rows: a time_server row and its parent
 * physical_device row. Reads open their own context, are filtered by the parent device's ship, and
 * resolve the protocol from reference data by ID. Add, Edit and Delete stage changes in the
 * caller's context. Inherited helpers copy the device properties, with the file repository passed
 * along, while this class handles protocol, version and IP address. Delete also removes the
 * device's calibrations, with their files, and its tests before removing the parent and child
 * rows.
 */
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.FileRepository;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace CALLAREL.ElroDor.Repositories_EF
{
    internal sealed class TimeServerRepository : ConfigModelRepository<TimeServerModel, callarelEntities>
    {
        #region Private Static Variables
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        #endregion Private Static Variables

        #region Private Instance Fields
        private readonly ICallarelFileRepository _fileRepository;
        #endregion Private Instance Fields

        #region Constructor
        public TimeServerRepository(IAppSettingsRepository appSettingsRepository, ICallarelFileRepository fileRepo) : base(appSettingsRepository)
        {
            _fileRepository = fileRepo;
        }
        #endregion Constructor

        #region ConfigModelRepository<TimeServerModel, callarelEntities> Implementation

        protected override List<TimeServerModel> GetAggregateCollection()
        {
            using (var context = new callarelEntities())
            {
                int shipID = _appSettings.GetCurrentShipID();

                // Include eager-loads physical_device, so the ship filter and the later mapping
                // both work on the parent before the context is disposed.
                List<time_server> timeServerEntities = context.time_server
                                                              .Include(e => e.physical_device)
                                                              .Where(e => e.physical_device.ship_id == shipID).ToList();

                List<TimeServerModel> timeServerModels = new List<TimeServerModel>();
                foreach (time_server timeServerEntity in timeServerEntities)
                {
                    timeServerModels.Add(GetModelFromEntities(timeServerEntity));
                }
                return timeServerModels;
            }
        }

        protected override TimeServerModel GetModelFromEntities(Guid id)
        {
            using (var context = new callarelEntities())
            {
                time_server timeServerEntity = context.time_server.Find(id);
                // An unknown ID yields null.
                return timeServerEntity == null ? null : GetModelFromEntities(timeServerEntity);
            }
        }

        private TimeServerModel GetModelFromEntities(time_server timeServerEntity)
        {
            // A null entity maps to a null model.
            if (timeServerEntity == null)
            {
                return null;
            }

            TimeServerModel timeServerModel = new TimeServerModel();
            populateConfigModelProperties(timeServerModel, timeServerEntity.physical_device);
            populatePhysicalDeviceModelProperties(timeServerModel, timeServerEntity.physical_device, _fileRepository);
            // The stored protocol ID is resolved to a reference object through the
            // TimeServerProtocols lookup. On write, only that object's ID is stored back.
            timeServerModel.TimeServerProtocol = _reference.TimeServerProtocols[timeServerEntity.time_server_protocol_id];
            timeServerModel.ProtocolVersion = timeServerEntity.protocol_version;
            timeServerModel.IpAddress = timeServerEntity.ip_address;

            return timeServerModel;
        }

        public override void Add(TimeServerModel item, callarelEntities context)
        {
            _logger.Trace("Adding TimeServerModel with ID {0}.", item.ID);
            time_server timeServerEntity = new time_server();
            // Both rows are new and both are attached as Added, so they are inserted together when
            // the caller saves.
            timeServerEntity.physical_device = new physical_device();
            transferDataToEntities(item, timeServerEntity, context);
            context.Set<physical_device>().Add(timeServerEntity.physical_device);
            context.Set<time_server>().Add(timeServerEntity);
        }

        public override void Edit(TimeServerModel item, callarelEntities context)
        {
            _logger.Trace("Editing TimeServerModel with ID {0}.", item.ID);
            time_server timeServerEntity = context.time_server.Find(item.ID);
            // A missing ID falls back to Add, so Edit acts as an upsert.
            if (timeServerEntity == null)
            {
                _logger.Trace("TimeServerModel with ID {0} is not in the database.  Adding instead.", item.ID);
                Add(item, context);
                return;
            }

            transferDataToEntities(item, timeServerEntity, context);

            // Both rows are marked Modified, so all of their columns are written on save.
            context.Entry(timeServerEntity.physical_device).State = System.Data.Entity.EntityState.Modified;
            context.Entry(timeServerEntity).State = System.Data.Entity.EntityState.Modified;
        }

        public override void Delete(TimeServerModel item, callarelEntities context)
        {
            _logger.Trace("Deleting TimeServerModel with ID {0}.", item.ID);
            time_server timeServerEntity = context.time_server.Find(item.ID);

            // Deleting an ID that is not in the database is a no-op.
            if (timeServerEntity == null)
            {
                return;
            }

            // ToList snapshots the calibrations, so changing their states does not alter the
            // collection during the loop. Each calibration's stored file is deleted in the same
            // context.
            foreach (physical_device_calibration calibration in timeServerEntity.physical_device.physical_device_calibration.ToList())
            {
                if (calibration.calibration_file_id.HasValue)
                {
                    _fileRepository.Delete(calibration.calibration_file_id.Value, context);
                }
                context.Entry(calibration).State = System.Data.Entity.EntityState.Deleted;
            }

            foreach (physical_device_test test in timeServerEntity.physical_device.physical_device_test.ToList())
            {
                context.Entry(test).State = System.Data.Entity.EntityState.Deleted;
            }

            // When the navigation property is not set, the parent is found by its foreign key. A
            // parent already marked Deleted in this context is not attached again.
            if (timeServerEntity.physical_device == null)
            {
                physical_device physicalDeviceEntity = context.physical_device.Find(timeServerEntity.physical_device_id);
                if (physicalDeviceEntity != null && context.Entry(physicalDeviceEntity).State != System.Data.Entity.EntityState.Deleted)
                {
                    timeServerEntity.physical_device = physicalDeviceEntity;
                }
            }

            if (timeServerEntity.physical_device != null)
            {
                context.Entry(timeServerEntity.physical_device).State = System.Data.Entity.EntityState.Deleted;
            }

            // The time_server row is marked Deleted after its parent device and the device's
            // dependents.
            context.Entry(timeServerEntity).State = System.Data.Entity.EntityState.Deleted;
        }
        #endregion ConfigModelRepository<TimeServerModel, callarelEntities> Implementation

        #region Private Methods
        /// <summary>
        /// On Edit this loads the parent row before the device helper writes into it. On Add the
        /// parent is already new, so the lookup is skipped.
        /// </summary>
        private void transferDataToEntities(TimeServerModel item, time_server timeServerEntity, callarelEntities context)
        {
            if (timeServerEntity.physical_device == null)
            {
                timeServerEntity.physical_device = context.physical_device.Find(timeServerEntity.physical_device_id);
            }
            transferPhysicalDeviceModelToPhysicalDeviceEntity(item, timeServerEntity.physical_device, context, _fileRepository);

            
            // TimeServerProtocol must be non-null, because only its ID is copied into the
            // foreign-key column.
            timeServerEntity.time_server_protocol_id = item.TimeServerProtocol.ID;
            timeServerEntity.protocol_version = item.ProtocolVersion;
            timeServerEntity.ip_address = item.IpAddress;
        }
        #endregion Private Methods
    }
}
