/*
 * Maps physical devices whose type has no subtype table to StandardPhysicalDeviceModel. Each model
 * maps to a single physical_device row. Reads use their own context and are filtered to the
 * current ship. Add, Edit and Delete stage changes in the caller's context. Property copying in
 * both directions goes through helpers inherited from ConfigModelRepository, with the file
 * repository passed along. Delete removes the device's dependents by hand: its calibrations, with
 * their stored files, and its tests.
 */
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.FileRepository;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALLAREL.ElroDor.Repositories_EF
{
    internal sealed class StandardPhysicalDeviceRepository : ConfigModelRepository<StandardPhysicalDeviceModel, callarelEntities>
    {
        #region Private Static Variables
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        #endregion Private Static Variables

        #region Private Instance Fields
        private readonly ICallarelFileRepository _fileRepository;
        #endregion Private Instance Fields

        #region Constructor
        public StandardPhysicalDeviceRepository(IAppSettingsRepository appSettingsRepository, ICallarelFileRepository fileRepo) : base(appSettingsRepository)
        {
            _fileRepository = fileRepo;
        }
        #endregion Constructor

        #region ConfigModelRepository<StandardPhysicalDeviceModel, callarelEntities> Implementation

        protected override List<StandardPhysicalDeviceModel> GetAggregateCollection()
        {
            using (var context = new callarelEntities())
            {
                int shipID = _appSettings.GetCurrentShipID();

                // Devices whose type has has_subtype_table set are excluded, so this collection
                // holds only plain devices of the current ship.
                List<physical_device> stdDeviceEntities = context.physical_device
                                                                 .Where(e => !e.physical_device_type.has_subtype_table && e.ship_id == shipID).ToList();

                List<StandardPhysicalDeviceModel> deviceModels = new List<StandardPhysicalDeviceModel>();
                foreach (physical_device stdDeviceEntity in stdDeviceEntities)
                {
                    deviceModels.Add(GetModelFromEntities(stdDeviceEntity));
                }
                return deviceModels;
            }
        }

        protected override StandardPhysicalDeviceModel GetModelFromEntities(Guid id)
        {
            using (var context = new callarelEntities())
            {
                physical_device stdDeviceEntity = context.physical_device.Find(id);
                // An unknown ID yields null.
                return stdDeviceEntity == null ? null : GetModelFromEntities(stdDeviceEntity);
            }
        }

        private StandardPhysicalDeviceModel GetModelFromEntities(physical_device physicalDeviceEntity)
        {
            // A null entity maps to a null model.
            if (physicalDeviceEntity == null)
            {
                return null;
            }

            StandardPhysicalDeviceModel deviceModel = new StandardPhysicalDeviceModel();
            populateConfigModelProperties(deviceModel, physicalDeviceEntity);
            populatePhysicalDeviceModelProperties(deviceModel, physicalDeviceEntity, _fileRepository);

            return deviceModel;
        }

        /// <summary>
        /// Unlike the subtype repositories, only one row is created here, because a standard device
        /// has no child table.
        /// </summary>
        public override void Add(StandardPhysicalDeviceModel item, callarelEntities context)
        {
            _logger.Trace("Adding StandardPhysicalDeviceModel with ID {0}.", item.ID);
            physical_device physicalDeviceEntity = new physical_device();
            transferDataToEntities(item, physicalDeviceEntity, context);
            context.Set<physical_device>().Add(physicalDeviceEntity);
        }

        public override void Edit(StandardPhysicalDeviceModel item, callarelEntities context)
        {
            _logger.Trace("Editing StandardPhysicalDeviceModel with ID {0}.", item.ID);
            // A missing ID falls back to Add, so Edit acts as an upsert.
            physical_device stdDeviceEntity = context.physical_device.Find(item.ID);
            if (stdDeviceEntity == null)
            {
                _logger.Trace("StandardPhysicalDeviceModel with ID {0} is not in the database.  Adding instead.", item.ID);
                Add(item, context);
                return;
            }

            transferDataToEntities(item, stdDeviceEntity, context);
            // The whole row is marked Modified, so every column is written on save.
            context.Entry(stdDeviceEntity).State = System.Data.Entity.EntityState.Modified;
        }

        public override void Delete(StandardPhysicalDeviceModel item, callarelEntities context)
        {
            _logger.Trace("Deleting StandardPhysicalDeviceModel with ID {0}.", item.ID);
            physical_device physicalDeviceEntity = context.physical_device.Find(item.ID);

            // Deleting an ID that is not in the database is a no-op.
            if (physicalDeviceEntity == null)
            {
                return;
            }

            // ToList takes a snapshot, so that changing entity states inside the loop does not
            // alter the navigation collection being enumerated.
            foreach (physical_device_calibration calibration in physicalDeviceEntity.physical_device_calibration.ToList())
            {
                if (calibration.calibration_file_id.HasValue)
                {
                    // A calibration's stored file is deleted through the file repository in the
                    // same context, so the file and the calibration are removed in one save.
                    _fileRepository.Delete(calibration.calibration_file_id.Value, context);
                }
                context.Entry(calibration).State = System.Data.Entity.EntityState.Deleted;
            }

            foreach (physical_device_test test in physicalDeviceEntity.physical_device_test.ToList())
            {
                context.Entry(test).State = System.Data.Entity.EntityState.Deleted;
            }

            // The device itself is marked last, after all of its calibrations and tests.
            context.Entry(physicalDeviceEntity).State = System.Data.Entity.EntityState.Deleted;
        }
        #endregion ConfigModelRepository<StandardPhysicalDeviceModel, callarelEntities> Implementation

        #region Private Methods
        /// <summary>
        /// This is a thin wrapper, so Add and Edit share a single copy path that carries the file
        /// repository.
        /// </summary>
        private void transferDataToEntities(StandardPhysicalDeviceModel item, physical_device physicalDeviceEntity, callarelEntities context)
        {
            transferPhysicalDeviceModelToPhysicalDeviceEntity(item, physicalDeviceEntity, context, _fileRepository);
        }
        #endregion Private Methods

    }
}
