/*
 * Reads and writes one vessel's profile on the ship table, opening a new callarelEntities context
 * in each method that touches the database, and hands photo and schematic files to the file
 * repository for storage, lookup and deletion. The current ship id lives in _shipID, read from app
 * settings at construction. GetProfiles, GetPhotoFiles, GetInstrumentMastPhotosForVessel and
 * DeleteVesselFile act on that id. GetProfile and SaveProfiles point it at another ship for one
 * call and then put it back. Port text comes from the reference repository's port map.
 * GetProfiles, SaveProfile, SaveProfiles and DeleteVesselFile log exceptions and return an empty
 * model or false instead of throwing.
 */
using NLog;
using Newtonsoft.Json;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.FileRepository;
using CALLAREL.VesselProfileModel;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace CALLAREL.VesselProfileRepositories
{
    public class VesselProfileRepository_MySQL : IVesselProfileRepository
    {
        /// <summary>
        /// Supplies the Reference.Ports map that GetPortDisplayName and GetPortTooltip look ports
        /// up in by id.
        /// </summary>
        private readonly IReferenceRepository _refRepo;
        /// <summary>
        /// Stores, reads and deletes the file rows behind photos and schematics; this class only
        /// links their ids to ship and mast photo rows.
        /// </summary>
        private readonly ICallarelFileRepository _scsfileRepo;
        private readonly IAppSettingsRepository _appSettings;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Ship that the id-less methods act on. GetProfile and SaveProfiles overwrite it for one
        /// call and restore it afterwards, so GetProfiles and the mast photo rows built in
        /// SaveProfiles use the requested ship.
        /// </summary>
        private int _shipID = -1;

        #region Constructors

        public VesselProfileRepository_MySQL(IReferenceRepository reference,
                                             ICallarelFileRepository scsfilerepository,
                                             IAppSettingsRepository appSettings)
        {
            _refRepo = reference;
            _scsfileRepo = scsfilerepository;
            _appSettings = appSettings;
            // The current ship is read only here, so this instance keeps the id it got at
            // construction.
            _shipID = _appSettings.GetCurrentShipID();
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Finds the ship by code, case-insensitively and trimming only the argument, then reuses
        /// GetProfiles by pointing _shipID at that ship. A null code and an unknown code both
        /// return an empty VesselModel.
        /// </summary>
        public VesselModel GetProfile(string shipCode)
        {
            VesselModel vm = new VesselModel();
            if (shipCode == null)
            {
                return vm;
            }
            using (callarelEntities cfeEntities = new callarelEntities())
            {
                ship ship = cfeEntities.ship.Where(s => s.ship_code.ToLower() == shipCode.ToLower().Trim()).FirstOrDefault();
                if (ship != null)
                {
                    // GetProfiles catches its own exceptions and returns, so control comes back
                    // here and the saved id is put back on the next lines.
                    int savedShipId = _shipID;
                    _shipID = ship.ship_id;
                    vm = GetProfiles();
                    _shipID = savedShipId;
                }
                return vm;
            }
        }

        /// <summary>
        /// Gets the vessel profiles.
        /// </summary>
        public VesselModel GetProfiles()
        {
            // Builds a VesselModel for _shipID from one ship row: identity and country fields,
            // contacts and hull dimensions. Files are not loaded here; GetPhotoFiles does that. A
            // missing ship row throws on the first field read, and that, like any failure, is
            // logged and yields an empty VesselModel.
            try
            {
                using (callarelEntities cfeEntities = new callarelEntities())
                {
                    ship ship = cfeEntities.ship.Find(_shipID);
                    // Null home port and country ids become 0. Port id 0 then gets display text
                    // only if the port map has a key 0.
                    int portId = ship.home_port_id ?? 0;
                    int countryId = ship.samos_operating_country_id ?? 0;
                    // Operating country id 188 makes GetPortDisplayName prefer USCity over the
                    // port name for ports whose country code is USA. Every other id, including a
                    // null id mapped to 0, keeps the port name.
                    bool bUpdateHomPortUSA = countryId == 188 ? true : false;

                    VesselInformation vi = new VesselInformation()
                    {
                        Name = ship.ship_name,
                        TypeCode = ship.vessel_type_code,
                        CallSign = ship.call_sign,
                        IMONumber = ship.imo_number,
                        RecruitingCountryId = ship.samos_recruiting_country_id ?? 0,
                        OperatingCountryId = countryId,
                        HomePortId = portId,
                        HomePortDisplayName = GetPortDisplayName(portId, bUpdateHomPortUSA),
                        HomePortTooltip = GetPortTooltip(portId),
                        DateOfRecruitment = ship.samos_date_of_recruitment,
                        DataReportingInterval = ship.samos_data_reporting_interval
                    };

                    // The nested contact objects are assigned into directly, so this relies on
                    // ContactInfo creating them. Only e-mail is copied for the two alternate
                    // contacts.
                    ContactInfo cModel = new ContactInfo();
                    cModel.HomeInstitution.Name = ship.samos_home_inst_name;
                    cModel.HomeInstitution.Address = ship.samos_home_inst_address;
                    cModel.HomeInstitution.WebPage = ship.web_site_url;
                    cModel.Technician1.Name = ship.samos_tech1_name;
                    cModel.Technician1.EMail = ship.samos_tech1_email;
                    cModel.Technician2.Name = ship.samos_tech2_name;
                    cModel.Technician2.EMail = ship.samos_tech2_email;
                    cModel.PrimaryPOC.Name = ship.samos_data_contact_name;
                    cModel.PrimaryPOC.EMail = ship.samos_data_contact_email;
                    cModel.PrimaryPOC.Phone = ship.samos_data_contact_phone;
                    cModel.PrimaryPOC.Fax = ship.samos_data_contact_fax;
                    cModel.AlternatePOC1.EMail = ship.samos_alt_contact1_email;
                    cModel.AlternatePOC2.EMail = ship.samos_alt_contact2_email;

                    VesselLayout vl = new VesselLayout()
                    {
                        Beam = ship.beam,
                        CargoHt = ship.cargo_height,
                        Draft = ship.draft,
                        Freeboard = ship.freeboard,
                        Length_Overall = ship.length_overall
                    };

                    // ShipID comes from _shipID, so when called through GetProfile it carries the
                    // looked-up ship's id.
                    return new VesselModel()
                    {
                        ShipID = _shipID,
                        Contact = cModel,
                        VLayout = vl,
                        VInfo = vi
                    };
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error in call to GetVesselProfiles made for ship ID {0}", _shipID);
                return new VesselModel();
            }
        }

        /// <summary>
        /// Fills the four single-file slots of the given model for _shipID, each with metadata and
        /// thumbnail but no file bytes. A slot whose file id column is null gets an empty
        /// PhotoAndFile of its type.
        /// </summary>
        public void GetPhotoFiles(VesselModel m)
        {
            using (callarelEntities cfeEntities = new callarelEntities())
            {
                ship ship = cfeEntities.ship.Find(_shipID);
                m.SideViewPhotoFile = generatePhotoFileModel(ship.side_view_photo_file_id
                                                           , ship.side_view_photo_submit_date
                                                           , VesselFileType.SideViewPhotoFile);
                m.SideViewSchematicFile = generatePhotoFileModel(ship.schematic_side_view_file_id
                                                               , ship.schematic_side_view_submit_date
                                                               , VesselFileType.SideViewSchematicFile);
                m.TopViewSchematicFile = generatePhotoFileModel(ship.schematic_top_view_file_id
                                                              , ship.schematic_top_view_submit_date
                                                              , VesselFileType.TopViewSchematicFile);
                m.BowSternViewSchematicFile = generatePhotoFileModel(ship.schematic_bow_view_file_id
                                                                   , ship.schematic_bow_view_submit_date
                                                                   , VesselFileType.BowSternViewSchematicFile);
            }
            // Runs after the context above is disposed; the mast photo list opens its own context
            // and reads _shipID again.
            m.MastInstrumentPhotoSet = GetInstrumentMastPhotosForVessel().ToList();
        }


        /// <summary>
        /// Saves the profile.
        /// </summary>
        /// <param name="vesselMetadataXML">The vessel metadata json.</param>
        public bool SaveProfile(string vesselMetadataXML)
        {
            // Parses the string as JSON into a VesselModel and updates the ship whose id is in
            // that JSON, not _shipID. It writes the recruiting, home port and reporting fields,
            // contacts and layout. It leaves the name, type code, call sign, IMO number, operating
            // country and all file links as stored. An unknown ship returns false. Unparsable
            // JSON, or missing VInfo, Contact or VLayout sections, throw inside the try and are
            // logged as false.
            try
            {
                VesselModel vesselmodel = JsonConvert.DeserializeObject<VesselModel>(vesselMetadataXML);

                using (callarelEntities cfeEntities = new callarelEntities())
                {
                    ship ship = cfeEntities.ship.Find(vesselmodel.ShipID);
                    if (ship == null)
                        return false;

                    // set Vessel Information data.
                    ship.samos_recruiting_country_id = vesselmodel.VInfo.RecruitingCountryId;
                    ship.home_port_id = vesselmodel.VInfo.HomePortId;
                    ship.samos_date_of_recruitment = vesselmodel.VInfo.DateOfRecruitment;
                    ship.samos_data_reporting_interval = vesselmodel.VInfo.DataReportingInterval;

                    // set vessel contact info
                    ship.samos_home_inst_name = vesselmodel.Contact.HomeInstitution.Name;
                    ship.samos_home_inst_address = vesselmodel.Contact.HomeInstitution.Address;
                    ship.web_site_url = vesselmodel.Contact.HomeInstitution.WebPage;

                    ship.samos_tech1_name = vesselmodel.Contact.Technician1.Name;
                    ship.samos_tech1_email = vesselmodel.Contact.Technician1.EMail;

                    ship.samos_tech2_name = vesselmodel.Contact.Technician2.Name;
                    ship.samos_tech2_email = vesselmodel.Contact.Technician2.EMail;

                    ship.samos_data_contact_name = vesselmodel.Contact.PrimaryPOC.Name;
                    ship.samos_data_contact_email = vesselmodel.Contact.PrimaryPOC.EMail;
                    ship.samos_data_contact_phone = vesselmodel.Contact.PrimaryPOC.Phone;
                    ship.samos_data_contact_fax = vesselmodel.Contact.PrimaryPOC.Fax;

                    ship.samos_alt_contact1_email = vesselmodel.Contact.AlternatePOC1.EMail;
                    ship.samos_alt_contact2_email = vesselmodel.Contact.AlternatePOC2.EMail;

                    //set vessel layout info.
                    ship.beam = vesselmodel.VLayout.Beam;
                    ship.cargo_height = vesselmodel.VLayout.CargoHt;
                    ship.draft = vesselmodel.VLayout.Draft;
                    ship.freeboard = vesselmodel.VLayout.Freeboard;
                    ship.length_overall = vesselmodel.VLayout.Length_Overall;

                    cfeEntities.SaveChanges();
                    return true;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to save vessel profile; check the latest changes and try again.");
                return false;
            }
        }

        /// <summary>
        /// Writes a view model back to its ship and links any newly stored files. _shipID is
        /// switched to vm.ShipID and restored in finally, so the mast photo rows get that ship's
        /// id. Ship fields and single-file links are saved together first; each new mast photo is
        /// then saved on its own.
        /// </summary>
        public bool SaveProfiles(VesselViewModel vm)
        {
            int savedShipId = _shipID;
            try
            {
                _shipID = vm.ShipID;
                using (callarelEntities cfeEntities = new callarelEntities())
                {
                    ship ship = cfeEntities.ship.Find(_shipID);
                    if (ship == null) return false;

                    // When isDalmeliaVessel is set, name, type code, call sign, IMO number and
                    // operating country keep their stored values. The sections below are written
                    // either way.
                    if (!vm.isDalmeliaVessel)
                    {
                        ship.ship_name = vm.InfoVM.Name;
                        ship.vessel_type_code = vm.InfoVM.TypeCode;
                        ship.call_sign = vm.InfoVM.CallSign;
                        ship.imo_number = vm.InfoVM.IMONumber;
                        ship.samos_operating_country_id = vm.InfoVM.OperatingCountryId;
                    }
                    // set Vessel Information data.
                    ship.samos_recruiting_country_id = vm.InfoVM.RecruitingCountryId;
                    ship.home_port_id = vm.InfoVM.HomePortId;
                    ship.samos_date_of_recruitment = vm.InfoVM.DateOfRecruitment;
                    ship.samos_data_reporting_interval = vm.InfoVM.DataReportingInterval;

                    // set vessel contact info
                    ship.samos_home_inst_name = vm.ContactVM.HomeInstitution.Name;
                    ship.samos_home_inst_address = vm.ContactVM.HomeInstitution.Address;
                    ship.web_site_url = vm.ContactVM.HomeInstitution.WebPage;

                    ship.samos_tech1_name = vm.ContactVM.Technician1.Name;
                    ship.samos_tech1_email = vm.ContactVM.Technician1.EMail;

                    ship.samos_tech2_name = vm.ContactVM.Technician2.Name;
                    ship.samos_tech2_email = vm.ContactVM.Technician2.EMail;

                    ship.samos_data_contact_name = vm.ContactVM.PrimaryPOC.Name;
                    ship.samos_data_contact_email = vm.ContactVM.PrimaryPOC.EMail;
                    ship.samos_data_contact_phone = vm.ContactVM.PrimaryPOC.Phone;
                    ship.samos_data_contact_fax = vm.ContactVM.PrimaryPOC.Fax;

                    ship.samos_alt_contact1_email = vm.ContactVM.AlternatePOC1.EMail;
                    ship.samos_alt_contact2_email = vm.ContactVM.AlternatePOC2.EMail;

                    //set vessel layout info.
                    ship.beam = vm.LayoutVM.Beam;
                    ship.cargo_height = vm.LayoutVM.CargoHt;
                    ship.draft = vm.LayoutVM.Draft;
                    ship.freeboard = vm.LayoutVM.Freeboard;
                    ship.length_overall = vm.LayoutVM.Length_Overall;

                    // Each file branch overwrites this value, and it is read only right after its
                    // own AddOrGet.
                    AddOrGetResult resultType = AddOrGetResult.AlreadyExists;

                    // A null Sha1Hash means the slot has no upload. Otherwise the file goes
                    // through AddOrGet. Only a result other than Error or AlreadyExists links the
                    // stored id and submit date to the ship; an existing or failed file leaves the
                    // ship's link as it was. The top, bow/stern and side photo slots below follow
                    // the same rule.
                    if (vm.SideViewSchematicFile.Sha1Hash != null)
                    {
                        CallarelFileModel sideSchematic = vm.SideViewSchematicFile.ToCallarelFileModel();
                        callarel_file dbrec;
                        resultType = _scsfileRepo.AddOrGet(sideSchematic, out dbrec);
                        if (resultType != AddOrGetResult.Error && resultType != AddOrGetResult.AlreadyExists)
                        {
                            ship.schematic_side_view_file_id = dbrec.callarel_file_id;
                            ship.schematic_side_view_submit_date = vm.SideViewSchematicFile.SubmitDate;
                            // Marks the ship row Modified so the save check below writes it.
                            cfeEntities.Entry(ship).State = EntityState.Modified;
                        }
                    }
                    if (vm.TopViewSchematicFile.Sha1Hash != null)
                    {
                        CallarelFileModel topSchematic = vm.TopViewSchematicFile.ToCallarelFileModel();
                        callarel_file dbrec;
                        resultType = _scsfileRepo.AddOrGet(topSchematic, out dbrec);
                        if (resultType != AddOrGetResult.Error && resultType != AddOrGetResult.AlreadyExists)
                        {
                            ship.schematic_top_view_file_id = dbrec.callarel_file_id;
                            ship.schematic_top_view_submit_date = vm.TopViewSchematicFile.SubmitDate;
                            cfeEntities.Entry(ship).State = EntityState.Modified;
                        }
                    }
                    if (vm.BowSternViewSchematicFile.Sha1Hash != null)
                    {
                        CallarelFileModel bowsternSchematic = vm.BowSternViewSchematicFile.ToCallarelFileModel();
                        callarel_file dbrec;
                        resultType = _scsfileRepo.AddOrGet(bowsternSchematic, out dbrec);
                        if (resultType != AddOrGetResult.Error && resultType != AddOrGetResult.AlreadyExists)
                        {
                            ship.schematic_bow_view_file_id = dbrec.callarel_file_id;
                            ship.schematic_bow_view_submit_date = vm.BowSternViewSchematicFile.SubmitDate;
                            cfeEntities.Entry(ship).State = EntityState.Modified;
                        }
                    }
                    if (vm.SideViewPhotoFile.Sha1Hash != null)
                    {
                        CallarelFileModel sidephoto = vm.SideViewPhotoFile.ToCallarelFileModel();
                        callarel_file dbrec;
                        resultType = _scsfileRepo.AddOrGet(sidephoto, out dbrec);
                        if (resultType != AddOrGetResult.Error && resultType != AddOrGetResult.AlreadyExists)
                        {
                            ship.side_view_photo_file_id = dbrec.callarel_file_id;
                            ship.side_view_photo_submit_date = vm.SideViewPhotoFile.SubmitDate;
                            cfeEntities.Entry(ship).State = EntityState.Modified;
                        }
                    }
                    // Starts at 1 so that, when the ship entry is not Modified and no save runs,
                    // nothing here reports failure.
                    int rowCount = 1;
                    // SaveChanges runs only when the ship entry reports Modified. Each linked file
                    // forces this state.
                    if (cfeEntities.Entry(ship).State == EntityState.Modified)
                    {
                        rowCount = cfeEntities.SaveChanges();
                        if (rowCount < 1) return false;
                        cfeEntities.Entry(ship).State = EntityState.Unchanged;
                    }
                    if (vm.MastInstrumentPhotoSet != null && vm.MastInstrumentPhotoSet.ToList().Count > 0)
                    {
                        foreach (PhotoAndFile photo in vm.MastInstrumentPhotoSet.ToList())
                        {
                            if (photo.Sha1Hash != null)
                            {
                                CallarelFileModel mastinstphoto = photo.ToCallarelFileModel();
                                callarel_file dbrec;
                                resultType = _scsfileRepo.AddOrGet(mastinstphoto, out dbrec);
                                if (resultType != AddOrGetResult.Error && resultType != AddOrGetResult.AlreadyExists)
                                {
                                    // A new mast photo row uses the stored file's id both as its
                                    // own id and as its file reference, and is saved at once.
                                    instrument_mast_photo mip = new instrument_mast_photo();
                                    mip.ship_id = _shipID;
                                    mip.instrument_mast_photo_submit_date = photo.SubmitDate;
                                    mip.callarel_file_id = dbrec.callarel_file_id;
                                    mip.instrument_mast_photo_id = dbrec.callarel_file_id;
                                    cfeEntities.instrument_mast_photo.Add(mip);
                                    rowCount = cfeEntities.SaveChanges();
                                    // A save that writes no row returns false. Photos saved in
                                    // earlier passes of the loop stay saved.
                                    if (rowCount < 1) return false;
                                }
                            }
                        }
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to save vessel profiles; check the latest changes and try again.", _shipID);
                return false;
            }
            finally { _shipID = savedShipId; }
        }

        /// <summary>
        /// Builds the display model for one file slot. With an id, it asks the file repository for
        /// metadata and thumbnail only (file data false, thumbnail true), then copies the name,
        /// sizes, hash and thumbnail. Without an id, it returns a PhotoAndFile carrying just the
        /// type.
        /// </summary>
        private PhotoAndFile generatePhotoFileModel(Guid? fileId, DateTime? submitDate, VesselFileType fileType)
        {
            if (fileId.HasValue)
            {
                CallarelFileModel model = _scsfileRepo.GetFromConfigStore(fileId.GetValueOrDefault(), false, true);
                return new PhotoAndFile(fileType
                                        , submitDate
                                        , model.FileName
                                        , fileId.GetValueOrDefault()
                                        , model.FileSize
                                        , model.ThumbnailSize
                                        , model.Sha1Hash
                                        , model.ThumbnailData);
            }
            return new PhotoAndFile(fileType);
        }

        /// <summary>
        /// Lists the mast photos of _shipID in query order and numbers their FileIndex from 0; for
        /// example, three rows get indexes 0, 1 and 2. Each row costs one GetFromConfigStore call
        /// through generatePhotoFileModel. A ship with no rows yields an empty list.
        /// </summary>
        public IEnumerable<PhotoAndFile> GetInstrumentMastPhotosForVessel()
        {
            List<PhotoAndFile> photoFileList = new List<PhotoAndFile>();
            using (callarelEntities cfeEntities = new callarelEntities())
            {
                List<instrument_mast_photo> imPhotoList = cfeEntities.instrument_mast_photo.Where(e => e.ship_id == _shipID).ToList();
                if (imPhotoList != null)
                {
                    photoFileList = imPhotoList.Select(x => generatePhotoFileModel((Guid?)x.callarel_file_id, (DateTime?)x.instrument_mast_photo_submit_date,
                        VesselFileType.MastInstrumentPhotoSetDisplay)).ToList();
                    if (photoFileList.Count > 0)
                    {
                        int fileIndex = 0;
                        foreach (PhotoAndFile item in photoFileList)
                        {
                            item.FileIndex = fileIndex;
                            fileIndex++;
                        }
                    }
                }
                else
                {
                    PhotoAndFile newFile = new PhotoAndFile(VesselFileType.MastInstrumentPhotoSetDisplay);
                    newFile.FileIndex = 0;
                    photoFileList.Add(newFile);
                }
            }
            return photoFileList;
        }

        /// <summary>
        /// Asks the file repository to load the file bytes, but not the thumbnail, into a model
        /// that carries only the id, and returns the FileData it ends up with.
        /// </summary>
        public byte[] LoadVesselFileData(Guid fileId)
        {
            CallarelFileModel scsmodel = new CallarelFileModel() { CallarelFileID = fileId };
            _scsfileRepo.LoadCallarelFileData(scsmodel, true, false);
            if (scsmodel == null) { return new byte[0]; }
            return scsmodel.FileData;
        }
        /// <summary>
        /// Works like LoadVesselFileData but for the thumbnail. A model left without thumbnail
        /// bytes yields an empty array instead of null.
        /// </summary>
        public byte[] LoadThumbnailData(Guid fileId)
        {
            CallarelFileModel scsmodel = new CallarelFileModel() { CallarelFileID = fileId };
            _scsfileRepo.LoadCallarelFileData(scsmodel, false, true);
            if (scsmodel.ThumbnailData == null) { return new byte[0]; }
            return scsmodel.ThumbnailData;
        }
        /// <summary>
        /// Unlinks one file of _shipID from the slot named by vType, saves that change, and only
        /// then asks the file repository to delete the file, so the ship no longer points at it.
        /// The result is the file repository's answer. An unknown type, or a mast photo with no
        /// matching row for this ship, gives false. Any exception is logged and gives false.
        /// </summary>
        public bool DeleteVesselFile(Guid fileId, VesselFileType vType)
        {
            bool returnvalue = true;

            try
            {
                _logger.Trace("Deleting Vessel File FileID: {0}.", fileId);

                using (callarelEntities cfeEntities = new callarelEntities())
                {
                    ship ship = cfeEntities.ship.Find(_shipID);
                    // If the ship or the file row is not found, nothing is changed and the method
                    // returns its starting value, true.
                    if (ship != null)
                    {
                        callarel_file file = cfeEntities.callarel_file.Find(fileId);
                        if (file == null)
                        {
                            _logger.Error("DeleteVesselFile - Check the scsfileRepo to figure out why callarel_file is null. scsfileRepo should handle the ship collections.", fileId, _shipID);
                            return returnvalue;
                        }
                        cfeEntities.Entry(ship).State = EntityState.Modified;
                        switch (vType)
                        {
                            case VesselFileType.SideViewPhotoFile:
                                // Each single-file case clears both sides of the link, the file's
                                // navigation to the ship and the ship's id and date columns,
                                // before saving.
                                file.ship = null;
                                ship.side_view_photo_file_id = null;
                                ship.side_view_photo_submit_date = null;
                                cfeEntities.SaveChanges();
                                returnvalue = _scsfileRepo.Delete(fileId);
                                break;
                            case VesselFileType.TopViewSchematicFile:
                                file.ship1 = null;
                                ship.schematic_top_view_file_id = null;
                                ship.schematic_top_view_submit_date = null;
                                cfeEntities.SaveChanges();
                                returnvalue = _scsfileRepo.Delete(fileId);
                                break;
                            case VesselFileType.SideViewSchematicFile:
                                // On this side of the link the file holds a collection, so it is
                                // emptied instead of set to null.
                                file.ship2.Clear();
                                ship.schematic_side_view_file_id = null;
                                ship.schematic_side_view_submit_date = null;
                                cfeEntities.SaveChanges();
                                returnvalue = _scsfileRepo.Delete(fileId);
                                break;
                            case VesselFileType.BowSternViewSchematicFile:
                                file.ship3 = null;
                                ship.schematic_bow_view_file_id = null;
                                ship.schematic_bow_view_submit_date = null;
                                cfeEntities.SaveChanges();
                                returnvalue = _scsfileRepo.Delete(fileId);
                                break;
                            case VesselFileType.MastInstrumentPhotoSetDisplay:
                                // Mast photos live in their own table, so the row matching both
                                // this file id and _shipID is removed instead of clearing a ship
                                // column.
                                var file2 = cfeEntities.instrument_mast_photo.Where(c => c.callarel_file_id == fileId && c.ship_id == _shipID).FirstOrDefault();
                                if (file2 != null)
                                {
                                    cfeEntities.instrument_mast_photo.Remove(file2);
                                    cfeEntities.Entry(file2).State = System.Data.Entity.EntityState.Deleted;
                                    cfeEntities.SaveChanges();
                                    returnvalue = _scsfileRepo.Delete(fileId);
                                }
                                else
                                {
                                    _logger.Error("Error to delet a Mast Instrument View Photo. The file id = ", fileId);
                                    returnvalue = false;
                                }
                                break;
                            default:
                                _logger.Trace("Deleting Vessel File: the file type is not recognized.", fileId);
                                returnvalue = false;
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error in call to DeleteVesselFile for file type {0} and ship ID {1}.", fileId, _shipID);
                returnvalue = false;
            }
            return returnvalue;
        }

        public CallarelFileModel GetPersistedCallarelFileModel(Guid callarelFileID, bool bFileData, bool bThumbnailData)
        {
            // Passes straight through; the two flags choose whether file bytes and thumbnail bytes
            // are loaded.
            return _scsfileRepo.GetFromConfigStore(callarelFileID, bFileData, bThumbnailData);
        }

        /// <summary>
        /// Looks portID up in the reference port map. No map, an empty map or an unknown id gives
        /// an empty string, because FirstOrDefault returns a default key/value pair whose Value is
        /// null.
        /// </summary>
        public string GetPortDisplayName(int portID, bool useCityAsDisplayNameForUSA)
        {
            string portDisplayname = string.Empty;
            if (_refRepo.Reference.Ports == null || _refRepo.Reference.Ports.Count == 0) return portDisplayname;
            var portModelKey = _refRepo.Reference.Ports.Where(d => d.Key == portID).FirstOrDefault();
            var portModelValue = portModelKey.Value;
            if (portModelValue != null)
            {
                // Negative ids show the bare name. Otherwise a non-USA port shows its name and ISO
                // alpha-3 code, for example name Kiel and code DEU give "Kiel, DEU". A USA port
                // shows its name, or USCity when the flag is set and USCity is not null, followed
                // by the state, for example "Norfolk, VA".
                portDisplayname =  portModelValue.ID >= 0
                                 ? (portModelValue.Country.IsoAlpha3Code != "USA"
                                   ? portModelValue.Name + ", " + portModelValue.Country.IsoAlpha3Code
                                   : (useCityAsDisplayNameForUSA == false ? portModelValue.Name : (portModelValue.USCity ?? portModelValue.Name)) + ", " + portModelValue.State)
                                 : portModelValue.Name;
            }
            return portDisplayname;
        }

        /// <summary>
        /// Builds hover text from the same port map. City and state are added only when non-empty,
        /// and the country name only for ids above 0, so id 0 gets no country even though
        /// GetPortDisplayName treats it as non-negative. For example, name Kiel, no city or state,
        /// id 12 and country Germany give "Port:  Kiel, Germany".
        /// </summary>
        public string GetPortTooltip(int portID)
        {
            string retPortTooltip = string.Empty;
            if (_refRepo.Reference.Ports != null && _refRepo.Reference.Ports.Count > 0)
            {
                var portModelKey = _refRepo.Reference.Ports.Where(d => d.Key == portID).FirstOrDefault();
                PortModel port = portModelKey.Value;
                if (port != null)
                {
                    retPortTooltip = "Port:  " + port.Name
                                    + (string.IsNullOrEmpty(port.USCity) ? "" : ", City:  " + port.USCity)
                                    + (string.IsNullOrEmpty(port.State) ? "" : ", " + port.State)
                                    + (port.ID > 0 ? ", " + port.Country.Name : "");
                }
            }
            return retPortTooltip;
        }

        #endregion Methods

    }
}
