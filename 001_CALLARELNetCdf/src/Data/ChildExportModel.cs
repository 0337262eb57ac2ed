/*
 * Wraps an export queue row together with the configuration release and message definition it is
 * exported under, reading identity, dates and format straight from the row.
 */
using System;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.NetCdf.Models;

namespace CALLAREL.NetCdf.Data
{
    public class ChildExportModel
    {
        private readonly netcdf_export_queue _export;

        public MessageDefinitionModel MessageDefinitionModel { get; }
        public Guid XmlReleaseId { get; }
        public DateTime XmlReleaseDate { get; }
        public Guid MessageDefinitionId => MessageDefinitionModel.ID;
        public int Id => _export.netcdf_export_queue_id;
        /// <summary>
        /// Both dates throw if the row's value is null, so the row must have them set before these
        /// are read.
        /// </summary>
        public DateTime StartDate => _export.start_date.Value;
        public DateTime EndDate => _export.end_date.Value;
        public NetCdfExportFormat Format => (NetCdfExportFormat)_export.netcdf_export_format_id;

        public ChildExportModel(Guid xmlReleaseId, DateTime xmlReleaseDate, 
            MessageDefinitionModel configModel, netcdf_export_queue export)
        {
            XmlReleaseId = xmlReleaseId;
            XmlReleaseDate = xmlReleaseDate;
            MessageDefinitionModel = configModel;
            _export = export;
        }

        public override string ToString() =>
            $"{Id}, {StartDate}, {EndDate}, {XmlReleaseId}, {XmlReleaseDate}";

        /// <summary>
        /// Returns the wrapped row itself, so changes made to it show through this model's
        /// properties.
        /// </summary>
        public static implicit operator netcdf_export_queue(ChildExportModel model) => model._export;
    }
}
