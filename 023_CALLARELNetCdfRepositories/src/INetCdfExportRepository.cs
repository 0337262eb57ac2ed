/*
 * Declares the operations on the netcdf export queue: saving rows, changing status and output
 * file, walking parent and child links through a nullable parent id, measuring progress and
 * purging old exports. The overloads that take a callarelEntities run on the caller's context, so
 * several steps can share one context and its change tracking.
 */
using CALLAREL.LORRAZO.DAL;
using CALLAREL.NetCdf.Models;
using System;
using System.Collections.Generic;
using System.Configuration;

namespace CALLAREL.NetCdf.Repositories
{
    public interface INetCdfExportRepository
    {
        Configuration NetCdfSvcConfig { get; }
        netcdf_export_queue AddOrUpdate(netcdf_export_queue model);
        IEnumerable<netcdf_export_queue> AddOrUpdateAll(IEnumerable<netcdf_export_queue> models);
        /// <summary>
        /// Saves on the supplied context, so the caller decides when the context is created and
        /// disposed.
        /// </summary>
        netcdf_export_queue AddOrUpdate(netcdf_export_queue model, callarelEntities context);
        IEnumerable<netcdf_export_queue> GetAllReadyAndProcessingUserItems();
        IEnumerable<netcdf_export_queue> GetAllCompletedUserItemParents();
        void SetStatus(netcdf_export_queue model, NetCdfExportStatus status);
        void SetStatus(int id, NetCdfExportStatus status);
        netcdf_export_queue FindById(int id);
        netcdf_export_queue GetParent(netcdf_export_queue export);
        netcdf_export_queue GetParent(netcdf_export_queue export, callarelEntities context);
        List<netcdf_export_queue> GetChildren(netcdf_export_queue export);
        List<netcdf_export_queue> GetChildren(int parentExportID);
        void SetOutputFile(netcdf_export_queue export, string outputFile);
        void SetOutputFile(int id, string outputFile);
        double? GetExportProgress(int id);
        IEnumerable<int> GetParentExportsPriorTo(DateTime cutoffDate);
        void DeleteWithChildren(IEnumerable<int> parentExportIDs);
    }
}
