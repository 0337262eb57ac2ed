/*
 * Declares the vessel profile contract. It covers reading and saving a ship's profile, loading,
 * listing and deleting its photo and schematic files by file id, and building port display names
 * and tooltips from a port id.
 */
using CALLAREL.CFEModel.Models;
using CALLAREL.VesselProfileModel;
using System;
using System.Collections.Generic;

namespace CALLAREL.VesselProfileRepositories
{
    public interface IVesselProfileRepository
    {
        VesselModel GetProfiles();

        /// <summary>
        /// Fills the file properties of the given model in place rather than returning a new model.
        /// </summary>
        void GetPhotoFiles(VesselModel vm);
        IEnumerable<PhotoAndFile> GetInstrumentMastPhotosForVessel();
        bool SaveProfiles(VesselViewModel vm);

        byte[] LoadVesselFileData(Guid fileId);
        byte[] LoadThumbnailData(Guid fileId);
        bool DeleteVesselFile(Guid fileId, VesselFileType vType);    // Delete the specified VesselFile (from CallarelFileID)

        CallarelFileModel GetPersistedCallarelFileModel(Guid callarelFileID, bool bFileData, bool bThumbnailDat);  // Call the CallarelFileRepository.GetFromConfigStore( callarelFileId) Method;

        string GetPortDisplayName(int portID, bool useCityAsDisplayNameForUSA);
        string GetPortTooltip(int portID);
        VesselModel GetProfile(string shipCode);
        bool SaveProfile(string vesselMetadataXML);
    }
}
