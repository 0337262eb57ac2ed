/*
 * Backs the administrator-only pages where a vessel profile is viewed and edited, including the
 * profile's photos and schematic files. The GET action loads the profile from the repository,
 * clears the per-user session file cache and seeds it with the stored mast and instrument photos.
 * Later uploads are written to a temp folder, read into memory with a JPEG thumbnail, rejected if
 * their SHA-1 hash matches a cached file, and then kept in the session dictionary keyed by
 * VesselFileType. The download, thumbnail, editor and delete actions read from that cache or from
 * the repository. The POST action copies cached uploads into the posted model, saves it, and on
 * success deletes the temp folder and clears the cache. Port, country and vessel-type lookups are
 * served as JSON for the page's pickers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Mime;
using System.Web;
using System.Web.Mvc;
using System.Drawing.Imaging;
using System.ComponentModel.DataAnnotations;
using System.IO;

using System.Configuration;
using NLog;

using Kendo.Mvc.UI;
using Kendo.Mvc.Extensions;

using CALLAREL.Exceptions;
using CALLAREL.CFEModel.Models;
using CALLAREL.CFEViewModels;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.VesselProfileRepositories;
using CALLAREL.VesselProfileModel;
using CALLAREL.Web.Models;

namespace CALLAREL.Web.Areas.Config.Controllers
{
    [AuthorizeAdminOnly]
    public class VesselController : Controller
    {
        // The reference repository
        private readonly IReferenceRepository _refRepo;
        // The vessel repository.
        private readonly IVesselProfileRepository _vpRepo;
        /// <summary>
        /// Directory for uploaded files that have not been saved yet. The constructor builds it
        /// under the system temp path, the GET VesselProfile action creates it if it is missing,
        /// and a successful save deletes it together with its contents.
        /// </summary>
        private string _callarelTempFolderDir;

        /// <summary>
        /// The session key used to hold the cached image files selected by the user when in the
        /// process of editing the vessel resources.
        /// Note the cache is cleared out when the editor grid is first loaded, or if the user cancels out of the editor
        /// or saves the vessel resources.
        /// </summary>
        private const string _VesselImageSessionKey = "VesselFilesInCache";


        /// <summary>
        /// One NLog logger for this class, shared by the error paths, which log and then return a
        /// JSON or text error instead of throwing.
        /// </summary>
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        ///  Constructor for this controller
        /// </summary>
        public VesselController(IReferenceRepository reference, IVesselProfileRepository vpRepo)
        {
            this._vpRepo = vpRepo;
            this._refRepo = reference;
            // The folder name comes from the CALLAREL.VesselProfileCacheFolder app setting and is
            // combined with the per-machine temp path, so every session on the server shares one
            // folder. Files in it are told apart by their GUID file names.
            this._callarelTempFolderDir = Path.Combine(Path.GetTempPath(), ConfigurationManager.AppSettings["CALLAREL.VesselProfileCacheFolder"]);
            // Each request gets a new controller instance, so the status message starts as
            // "Initial" until the POST action sets it to "Success" or "Error".
            ViewBag.VesselProfileSaveStatusMessage = "Initial";
        }

        /// <summary>Vessel profile information such as various photos, area, max height...</summary>
        /// <returns>A view of the vessel profile</returns>
        [HttpGet]
        public ActionResult VesselProfile()
        {
            // Loading runs first. It clears and reseeds the session cache before the view renders,
            // so any uploads left from an earlier edit that was never saved are dropped.
            VesselViewModel vm = LoadVesselProfile();
            if (!Directory.Exists(_callarelTempFolderDir))
            {
                // UploadFile saves straight into this folder, so it has to exist before the user
                // can pick a file. A successful save deletes the folder, and this check creates it
                // again.
                Directory.CreateDirectory(_callarelTempFolderDir);
            }
            return View(vm);
        }

        //load vessel profile
        private VesselViewModel LoadVesselProfile()
        {
            // The repository returns the stored profile. GetPhotoFiles then fills in the photo and
            // schematic file properties on that same object before they are copied into the view
            // model.
            VesselModel vm = _vpRepo.GetProfiles();

            // Load photo files for all vessels, including default or DALMELIA vessel.
            _vpRepo.GetPhotoFiles(vm);

            var vvm = new VesselViewModel
            {
                ShipID = vm.ShipID,
                isDalmeliaVessel = _refRepo.Reference.CurrentShip.IsDALMELIAVessel,
                ContactVM = vm.Contact,
                LayoutVM = vm.VLayout,
                InfoVM = vm.VInfo,
                SideViewPhotoFile = vm.SideViewPhotoFile,
                SideViewSchematicFile = vm.SideViewSchematicFile,
                TopViewSchematicFile = vm.TopViewSchematicFile,
                BowSternViewSchematicFile = vm.BowSternViewSchematicFile,
                MastInstrumentPhotoSet = vm.MastInstrumentPhotoSet
            };


            // Clearing before seeding starts each editing session from the stored state. Otherwise
            // files uploaded earlier in the same browser session and never saved would still be
            // found by the lookup and duplicate checks.
            _clearAllTempFileCache();
            // Each stored mast or instrument photo is added under MastInstrumentPhotoSet. That way
            // the FileIndex count in UploadFile and the duplicate-hash check in
            // _checkExistingFiles include photos already in the database, not only new uploads.
            foreach (var v in vvm.MastInstrumentPhotoSet.ToList())
            {
                _addTempFiles(VesselFileType.MastInstrumentPhotoSet, v);
            }


            return vvm;
        }


        /// <summary>
        ///     Updates or adds a vessel profile given a <see cref="VesselViewModel" />
        /// </summary>
        /// <param name="vm">A VesselViewModel containing all information to insert or update a Vessel Profile</param>
        /// <returns>returns vm after sucessful update</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult VesselProfile(VesselViewModel vm)
        {
            // The home port display name and tooltip are worked out again from the posted port ID
            // before validation. A re-rendered view after a failed save then still shows them. The
            // country comparison is passed as the flag for using the US city in the display name.
            vm.InfoVM.HomePortDisplayName = _vpRepo.GetPortDisplayName(vm.InfoVM.HomePortId, (vm.InfoVM.OperatingCountryId == 188));
            vm.InfoVM.HomePortTooltip = _vpRepo.GetPortTooltip(vm.InfoVM.HomePortId);
            vm.isDalmeliaVessel = _refRepo.Reference.CurrentShip.IsDALMELIAVessel;

            // When model validation fails, nothing is synced or saved and the posted model is
            // shown again. The session cache and the temp files stay in place, so the user's
            // uploads survive a correction.
            if (ModelState.IsValid)
            {
                // Posted file properties carry only IDs and metadata, so the cached uploads, which
                // hold the bytes, are copied onto the model before it goes to the repository.
                SyncFilesInCached(vm);

                if (_vpRepo.SaveProfiles(vm))
                {
                    if (Directory.Exists(_callarelTempFolderDir))
                    {
                        // After a save, the uploaded files are part of the stored profile, so the
                        // whole temp folder is removed recursively, along with files from other
                        // sessions. The GET action after the redirect creates it again.
                        Directory.Delete(_callarelTempFolderDir, true);
                    }
                    _clearAllTempFileCache();

                    ViewBag.VesselProfileSaveStatusMessage = "Success";
                    // The model state is cleared and the browser redirected so that a refresh does
                    // not resubmit the form. The GET action then reloads the profile from the
                    // repository.
                    ModelState.Clear();
                    return RedirectToAction("VesselProfile");
                }
                else
                {
                    // On a failed save the view is shown again with the posted model. The cache
                    // and temp files are kept so the user can retry without uploading again.
                    ViewBag.VesselProfileSaveStatusMessage = "Error";
                }
            }

            return View(vm);
        }

        /// <summary>
        /// Create partial view for users to enter a new photo so the view can be appended the 
        /// Mast and Insruments section without reloading the whole screen
        /// </summary>
        public PartialViewResult CreateNewInstMastPhoto(string vtypeString)
        {
            // The new-photo editor for the mast and instrument section always accepts images only,
            // whatever type string is passed in.
            var isImageonly = true;

            // FileStore 0 and OwnerFileProperty VesselProfileFile match the other editors this
            // controller builds, so the shared _CallarelFileEditor partial treats all of them
            // alike.
            return PartialView("_CallarelFileEditor", new CallarelFileViewModel
            {
                VesselFileTypeString = vtypeString,
                FileStore = 0,
                IsImageOnly = isImageonly,
                OwnerIsConfigModel = false,
                OwnerFileProperty = FileProperty.VesselProfileFile
            });
        }

        /// <summary>
        ///  Download CallarelFile for viewing or to save locally
        /// </summary>
        public ActionResult DownloadFile(Guid callarelFileId,  string vtypeString)
        {
            try
            {
                // Only null is rejected here. An empty string still reaches
                // ConvertToVesselFileType, which maps it to TopViewSchematicFile.
                if(vtypeString == null)
                    return Json(new { Description = "VesselController.DownloadFile(): The vesselfile type string can not be empty.", Success = false }, JsonRequestBehavior.AllowGet);


                VesselFileType vftype = ConvertToVesselFileType(vtypeString);


                var fileName = string.Empty;
                var fileSize = 0L;
                Byte[] fileData = new byte[0];

                // Files uploaded in this editing session are looked up first, so a file that is
                // not saved yet can be downloaded from the session copy.
                var pfile = _getTempFiles(vftype).Where(k => k.CallarelFileID == callarelFileId).FirstOrDefault();

                if(pfile != null)
                {
                    fileName = pfile.FileName;
                    fileSize = pfile.FileSize;
                    fileData = pfile.FileData;

                }
                else  //if file is not found from cache, it must be from database.
                {
                    // The repository is used only when the cache has no file with this ID. The two
                    // boolean arguments are passed as the repository defines them.
                    CallarelFileModel callarelFileModel = _vpRepo.GetPersistedCallarelFileModel(callarelFileId, true, false);
                    if(callarelFileModel != null)
                    {
                        fileName = callarelFileModel.FileName;
                        fileSize = callarelFileModel.FileSize;
                        fileData = callarelFileModel.FileData;
                        
                    }
                    else
                    {
                      // With no file in either place the action returns null. MVC turns that into
                      // an empty response rather than a JSON error.
                      return null;
                    }
                    
                }

                // Inline = false makes the Content-Disposition an attachment, so the browser
                // offers to save the file under its stored name. Size tells the browser the byte
                // count ahead of the body.
                var cd = new ContentDisposition
                {
                    FileName = fileName,
                    Inline = false,
                    Size = fileSize
                };

                Response.AppendHeader("Content-Disposition", cd.ToString());
                return File(fileData, "application/octet-stream");
            }
            catch (Exception e)
            {
                // Any failure, including one from the type conversion or the repository, is logged
                // with the file ID and sent back as JSON with Success = false.
                _logger.Error(e, "Error downloading the vessel File {0}.  The file does not exist in the cache or database.", callarelFileId);
                return Json(new { Description = "An error was encountered:  " + e.Message, Success = false }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// After user adds an image, refresh the photo group to become a view instead of a new photo editor
        /// </summary>
        public ActionResult AppendToInstructPhotoGroup(Guid callarelFileId, string vtypeString)
        {
            try
            {
                VesselFileType vftype = ConvertToVesselFileType(vtypeString);

                //if photo is already added, open it for editable, otherwise open a new photo editor for vesselProfile
                var pfile = _getTempFiles(vftype).Where(k => k.CallarelFileID == callarelFileId).FirstOrDefault();
                if (pfile != null)
                {
                    return PartialView("_PhotoFileDisplay", pfile);
                }
                else
                {
                    return PartialView("_PhotoFileDisplay", new PhotoAndFile(vftype));
                }

            }
            catch (Exception e)
            {
                _logger.Error(e, "AppendToInstructPhotoGroup - Error occurs while closing the Add New Photo window.");
                return Content("An error was encountered: " + e.Message);

            }
        }


        /// <summary>
        /// Prepares the partial view for the file editing popup
        /// </summary>
        public ActionResult FileEditor(Guid callarelFileID, string vtypeString)
        {
            try
            {

                VesselFileType vftype = ConvertToVesselFileType(vtypeString);
                // Side-view photos and mast or instrument display photos are image-only. The
                // schematic types accept other files.
                bool isImageonly = getIsImageOnly(vftype);

                CallarelFileViewModel model;
                // Guid.Empty means the slot has no file yet, so the editor opens blank. The type
                // string is kept so later upload calls know which slot they fill.
                if (callarelFileID == Guid.Empty)
                {
                    // Brand new entry... return default.
                    model = new CallarelFileViewModel()
                    {
                        VesselFileTypeString = vtypeString,
                        FileStore = 0,
                        IsImageOnly = isImageonly,
                        OwnerIsConfigModel = false,
                        OwnerFileProperty = FileProperty.VesselProfileFile
                    };
                }
                else
                {
                    // Can Not use callarelFileRepo to get CallarelFileModel in the VesselProfileController application.
                    CallarelFileModel dataAdapterFile = null;
                    // Unlike DownloadFile, this checks the repository before the session cache. A
                    // stored file therefore shows its stored name, size and hash even if the cache
                    // holds an entry with the same ID.
                    dataAdapterFile = _vpRepo.GetPersistedCallarelFileModel(callarelFileID, false, false);

                    if (dataAdapterFile == null)
                    {
                        // A file that is not stored yet can only come from an upload in this
                        // session, so the cache gives its metadata. The bytes are not put into the
                        // editor model.
                        var tempFile = _getTempFiles(vftype).Where(a => a.CallarelFileID == callarelFileID).FirstOrDefault();

                        if (tempFile != null)
                        {
                            model = new CallarelFileViewModel()
                            {
                                VesselFileTypeString = vtypeString,
                                CallarelFileID = tempFile.CallarelFileID,
                                FileName = tempFile.FileName,
                                FileSize = tempFile.FileSize,
                                Sha1Hash = tempFile.Sha1Hash,
                                FileStore = 0,
                                IsImageOnly = isImageonly,
                                OwnerIsConfigModel = false,
                                OwnerFileProperty = FileProperty.VesselProfileFile
                            };
                        }
                        else
                        {
                            // An ID found in neither place gets a blank editor, as for Guid.Empty,
                            // but the type string is kept.
                            model = new CallarelFileViewModel
                            {
                                VesselFileTypeString = vtypeString,
                                FileStore = 0,
                                IsImageOnly = isImageonly,
                                OwnerIsConfigModel = false,
                                OwnerFileProperty = FileProperty.VesselProfileFile
                            };
                        }
                    }
                    else
                    {
                        model = new CallarelFileViewModel()
                        {
                            VesselFileTypeString = vtypeString,
                            CallarelFileID = dataAdapterFile.CallarelFileID,
                            FileName = dataAdapterFile.FileName,
                            FileSize = dataAdapterFile.FileSize,
                            Sha1Hash = dataAdapterFile.Sha1Hash,
                            FileStore = 0,
                            IsImageOnly = isImageonly,
                            OwnerIsConfigModel = false,
                            OwnerFileProperty = FileProperty.VesselProfileFile
                        };
                    }
                }

                return PartialView("_CallarelFileEditor", model);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error getting the _CallarelFileEditor partial for CallarelFile {0} .", callarelFileID);
                return Json(new { Description = "An error was encountered:  " + e.Message, Success = false }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Handles the upload process of the file and passes it off to be converted
        /// </summary>
        [HttpPost]
        public ActionResult UploadFile(IEnumerable<HttpPostedFileBase> uploadFile, string vtypeString)
        {
            try
            {
                // Only the empty string is rejected here. Any other string is matched against the
                // type names, and a string that matches none is treated as TopViewSchematicFile.
                if(vtypeString == "")
                    return Json(new { Description = "UploadFile: The vesselfile type string should not be empty.", Success = false }, JsonRequestBehavior.AllowGet);


                VesselFileType vftype = ConvertToVesselFileType(vtypeString);

                // A post with no file returns an empty text body. Nothing is written to disk or to
                // the cache.
                if (uploadFile == null || !uploadFile.Any())
                {
                    return Content("");
                }

                // The new GUID is both the cache ID and the temp file name, so DeleteFile can
                // rebuild the path from the ID and the original file extension. For example,
                // photo.jpg is saved as {guid}.jpg.
                var fileId = Guid.NewGuid();
                // Only the first posted file is handled. Any others in the same request are
                // ignored.
                HttpPostedFileBase htmlFile = uploadFile.First();


                // Validation runs before anything is written, so an executable, or a non-image
                // sent to an image-only slot, leaves no temp file behind. The
                // CallarelFileException it throws is turned into a text message by the catch
                // block.
                validateUploadedFile(htmlFile, vftype);

                var fileName = htmlFile.FileName;
                var tempPath = Path.Combine(_callarelTempFolderDir, fileId.ToString() + Path.GetExtension(htmlFile.FileName));
                htmlFile.SaveAs(tempPath);

                FileInfo fileInfo;
                Byte[] fileData;
                Byte[] thumbnailData;
                // The file is read back from disk, not from the request stream, and any thumbnail
                // is built from the saved copy.
                GetFileInfoAndData(tempPath, out fileInfo, out fileData, out thumbnailData);

                var photoAndFile = new PhotoAndFile(vftype)
                {
                    SubmitDate = DateTime.UtcNow,
                    IsImageOnly = getIsImageOnly(vftype),
                    CallarelFileID = fileId,
                    FileName = fileName,
                    FileData = fileData,
                    FileSize = (int)fileInfo.Length,
                    Sha1Hash = ReferenceModel.GetSha1Hash(fileData),
                    ThumbnailData = thumbnailData,
                    ThumbnailSize = (thumbnailData != null && thumbnailData.Length > 0) ? (int?)thumbnailData.Length : null,
                    FileStore = 0
                };

                //index is the order of file display, not photo index for the old vessel resource photo
                if (vftype == VesselFileType.MastInstrumentPhotoSetDisplay)
                {
                    // The display order puts new photos after every cached one. For example, with
                    // 3 stored photos seeded under MastInstrumentPhotoSet and 1 earlier upload
                    // under MastInstrumentPhotoSetDisplay, this upload gets FileIndex 4.
                    photoAndFile.FileIndex = Convert.ToInt32(_countTempFileType(VesselFileType.MastInstrumentPhotoSet) + _countTempFileType(VesselFileType.MastInstrumentPhotoSetDisplay));
                }


                 // The hash check runs only after the file is on disk, so a rejected duplicate has
                 // to have its temp file deleted before returning.
                 var sameFile = _checkExistingFiles(photoAndFile.Sha1Hash);
                 if (sameFile != null){

                     // The path is rebuilt in the same way as tempPath, from the new GUID and the
                     // original extension, so the copy saved above is the one deleted.
                     System.IO.File.Delete(Path.Combine(_callarelTempFolderDir, fileId.ToString() + Path.GetExtension(htmlFile.FileName)));
                                            

                     string description = string.Format(
                         "The file cannot be uploaded because it duplicates a file that is already uploaded.  The duplicate file is '{0}'"
                         , sameFile.FileName );

                     // A duplicate comes back as plain text naming the cached file it matches, not
                     // as JSON. The client can tell it apart from the success response that way.
                     return Content(description);
                 }


                // Single-file types replace their earlier cached upload. Mast and instrument
                // display photos are added to the list.
                _addTempFiles(vftype, photoAndFile);

                // On success the client gets the new file's editor model as JSON, with the new
                // CallarelFileID it uses in later thumbnail, download and delete calls.
                return Json(photoAndFile.ToCallarelFileViewModel());
            }
            catch (Exception e)
            {
                _logger.Error(e, "UploadFile - Error uploading a file.");
                return Content("An error was encountered: " + e.Message);
            }
        }

        /// <summary>
        /// Handles the deletion of a specified file by returning a new "blank" editor
        /// </summary>
        [HttpPost]
        public ActionResult DeleteFile(Guid callarelFileId, string vtypeString)
        {
            try
            {
                if(vtypeString == null)
                    return Json(new { Description = "DeleteFile: The vesselfile type string should not be empty.", Success = false }, JsonRequestBehavior.AllowGet);


                var vftype = ConvertToVesselFileType(vtypeString);

                // A file found in the session cache has never been stored, so removing it from the
                // cache and deleting its temp file is enough. Any other ID is sent to the
                // repository to delete the stored file of that type.
                var tempResult = _getTempFiles(vftype).Where(k => k.CallarelFileID == callarelFileId).FirstOrDefault();
                if (tempResult != null)
                {
                    _removeTempFile(vftype, callarelFileId);
                    System.IO.File.Delete(Path.Combine(_callarelTempFolderDir, callarelFileId.ToString() + Path.GetExtension(tempResult.FileName)));
                }
                else
                    _vpRepo.DeleteVesselFile(callarelFileId, vftype);



                // The model state is cleared so the partial views below render from the models
                // passed to them, not from values posted earlier.
                ModelState.Clear();

                //MastInstrument are multiple files with a partial view
                //the other vesselFileType are only one file with a direct CallarelFileEditor
                if (vftype == VesselFileType.MastInstrumentPhotoSetDisplay)
                {
                    // The stored mast and instrument photos are read again after the delete, and
                    // the MastInstrumentPhotoSet cache entries are replaced with them. Counts and
                    // hash checks then match the database.
                    var photoList = _vpRepo.GetInstrumentMastPhotosForVessel().ToList();
                    _clearTempFileType(VesselFileType.MastInstrumentPhotoSet);
                    foreach (var p in photoList.ToList())
                    {
                        _addTempFiles(VesselFileType.MastInstrumentPhotoSet, p);
                    }
  
                    // Cached display uploads are numbered after the stored photos and added to the
                    // list. For example, with 2 stored photos left and 2 cached uploads, the
                    // uploads get FileIndex 2 and 3. The new indexes are written onto the cached
                    // entries themselves.
                    if (_countTempFileType(vftype) > 0)
                    {
                        int index = _countTempFileType(VesselFileType.MastInstrumentPhotoSet);
                        foreach (var p in _getTempFiles(VesselFileType.MastInstrumentPhotoSetDisplay))
                        {
                            p.FileIndex = index;
                            photoList.Add(p);
                            index++;
                        }
                    }
                    
                    return PartialView("_MastInstrumentViewPhotoList", photoList);

                }

                // The single-file types get a blank editor for the same slot, so the user can
                // upload a replacement in place.
                return PartialView("_CallarelFileEditor", new CallarelFileViewModel
                {
                    VesselFileTypeString = vtypeString,
                    CallarelFileID = Guid.Empty,
                    FileName = string.Empty,
                    FileSize = 0,
                    Sha1Hash = string.Empty,
                    FileStore = 0,
                    IsImageOnly = getIsImageOnly(vftype),
                    OwnerIsConfigModel = false,
                    OwnerFileProperty = FileProperty.VesselProfileFile
                });

            }
            catch (Exception e)
            {
                _logger.Error(e, "Error deleting file {0}. ", callarelFileId);
                return Json(new { Description = "An error was encountered:  " + e.Message, Success = false }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Returns the <see cref = "FileContentResult">FileContentResult</see> of the thumbnail of the image
        /// file requested (by id).
        /// </summary>
        public ActionResult GetThumbnailImageData(Guid callarelFileId,string vtypeString)
        {
            try
            {

                // Only the empty string is rejected. The error is JSON, although this action
                // otherwise returns an image.
                if(vtypeString == string.Empty)
                    return Json(new { Description = "GetThumbnailImageData: The vesselfile type string should not be empty.", Success = false }, JsonRequestBehavior.AllowGet);


                VesselFileType vftype = ConvertToVesselFileType(vtypeString);

                //if the callarelFileId == empty, that means there is no file allocated (return default no file image)
                if (callarelFileId == Guid.Empty)
                {
                    // With no file, image-only slots get the no-image picture and the other slots
                    // the no-file picture. Both come from the site's Content folder.
                    if (vftype == VesselFileType.SideViewPhotoFile || vftype == VesselFileType.MastInstrumentPhotoSetDisplay)
                    {
                        return File(Server.MapPath("~/Content/images/noImage.png"), "image/png");

                    }
                    else
                        return File(Server.MapPath("~/Content/images/nofile.png"), "image/png");
                }


                if (vftype == VesselFileType.SideViewPhotoFile || vftype == VesselFileType.MastInstrumentPhotoSetDisplay)
                {
                    Byte[] objData = null;
                    // For image types the stored thumbnail is tried first. A zero-length result
                    // means the file is not stored yet, so the session cache is checked next.
                    objData = _vpRepo.LoadThumbnailData(callarelFileId);

                    //if file is not persisted yet
                    if(objData.Length == 0)
                    {
                        var tempResult = _getTempFiles(vftype).Where(k => k.CallarelFileID == callarelFileId).FirstOrDefault();
                        if (tempResult != null)
                        {
                            objData = tempResult.ThumbnailData;
                        }
                    }

                    if (objData.Length != 0)
                        return new FileContentResult(objData, "image/jpeg");
                    else
                        return File(Server.MapPath("~/Content/images/noImage.png"), "image/png");
                }
                // Non-image slots with a file always show the PDF icon. No thumbnail is read for
                // them.
                return File(Server.MapPath("~/Content/images/pdffile.png"), "image/png");

            }catch(Exception e){
                _logger.Error(e, "Error retrieving binary thumbnail data for image file {0}.", callarelFileId);
                return Json(new { Description = "An error was encountered:  " + e.Message, Success = false }, JsonRequestBehavior.AllowGet);
            }
        }


        /// <summary>
        /// Given the VesselViewModel, check if each file has been uploaded to cache.
        /// If it is in cache, that means that there is a new file uploaded by the user, and 
        /// we'll synchronize that latest file to the VesselViewModel.
        /// </summary>
        /// <param name="vm"></param>
        private void SyncFilesInCached(VesselViewModel vm)
        {

            // Each of the four single-file slots is handled in the same way. The posted ID must
            // not be empty and must match the one cached upload of that type. Then the whole
            // posted object is replaced by the cached one, which carries the file bytes. All four
            // properties must be non-null on the posted model, because CallarelFileID is read from
            // each one.
            PhotoAndFile cachedFile = null;

            var sfId = vm.TopViewSchematicFile.CallarelFileID;
            if (sfId != Guid.Empty)
            {
                cachedFile = _getTempFiles(VesselFileType.TopViewSchematicFile).Where(k => k.CallarelFileID == sfId).FirstOrDefault();
                if (cachedFile != null)
                    vm.TopViewSchematicFile = cachedFile;
            }

            sfId = vm.SideViewSchematicFile.CallarelFileID;
            if (sfId != Guid.Empty)
            {
                cachedFile = _getTempFiles(VesselFileType.SideViewSchematicFile).Where(k => k.CallarelFileID == sfId).FirstOrDefault();
                if (cachedFile != null)
                    vm.SideViewSchematicFile = cachedFile;
            }

            sfId = vm.BowSternViewSchematicFile.CallarelFileID;
            if (sfId != Guid.Empty)
            {
                cachedFile = _getTempFiles(VesselFileType.BowSternViewSchematicFile).Where(k => k.CallarelFileID == sfId).FirstOrDefault();
                if (cachedFile != null)
                    vm.BowSternViewSchematicFile = cachedFile;
            }


            sfId = vm.SideViewPhotoFile.CallarelFileID;
            if (sfId != Guid.Empty)
            {
                cachedFile = _getTempFiles(VesselFileType.SideViewPhotoFile).Where(k => k.CallarelFileID == sfId).FirstOrDefault();
                if (cachedFile != null)
                    vm.SideViewPhotoFile = cachedFile;
            }


            // handle MastInstrumentPhotoSet , SubmitDate also update the photo because it is new add
            if (vm.MastInstrumentPhotoSet != null)
            {
                // Mast and instrument photos are not replaced. Only SubmitDate, FileData and
                // ThumbnailData are copied from the matching cached upload, so other fields edited
                // in the form are kept. Posted photos with no cached match, such as stored ones,
                // pass through unchanged.
                foreach (var pf in vm.MastInstrumentPhotoSet)
                {
                    if (pf != null)
                    {
                        cachedFile = _getTempFiles(VesselFileType.MastInstrumentPhotoSetDisplay).Where(k => k.CallarelFileID == pf.CallarelFileID).FirstOrDefault();

                        if (cachedFile != null)
                        {
                            pf.SubmitDate = cachedFile.SubmitDate;
                            pf.FileData = cachedFile.FileData;
                            pf.ThumbnailData = cachedFile.ThumbnailData;

                        }
                    }


                }

            }


        }

        private VesselFileType ConvertToVesselFileType(string formId)
        {
            // The default is TopViewSchematicFile, so any string that matches none of the checks
            // below, including an empty string, maps to it. Matching uses Contains, so a form ID
            // such as a field name that includes the type name also matches.
            VesselFileType vftype = VesselFileType.TopViewSchematicFile;

            if (formId.Contains(VesselFileType.SideViewSchematicFile.ToString()))
            {
                vftype = VesselFileType.SideViewSchematicFile;
            }
            else if (formId.Contains(VesselFileType.BowSternViewSchematicFile.ToString()))
            {
                vftype = VesselFileType.BowSternViewSchematicFile;
            }
            else if (formId.Contains(VesselFileType.MastInstrumentPhotoSetDisplay.ToString()))
            {
                vftype = VesselFileType.MastInstrumentPhotoSetDisplay;
            }
            else if (formId.Contains(VesselFileType.SideViewPhotoFile.ToString()))
            {
                vftype = VesselFileType.SideViewPhotoFile;
            }

            return vftype;
        }

        /// <summary>
        /// The same two types are treated as image-only here, in validateUploadedFile and in
        /// GetThumbnailImageData. A change to the image types has to be made in all three places.
        /// </summary>
        private bool getIsImageOnly(VesselFileType vftype)
        {
            if (vftype == VesselFileType.SideViewPhotoFile ||
                vftype == VesselFileType.MastInstrumentPhotoSetDisplay)
            {

                return true;
            }
            
            return false;
        }
        private void GetFileInfoAndData(string filePathAndName, out FileInfo fileInfo, out Byte[] fileData,
                                        out Byte[] thumbnailData)
        {
            fileInfo = new FileInfo(filePathAndName);
            // The byte buffer is indexed by int, so a file above Int32.MaxValue bytes is refused
            // with ArgumentOutOfRangeException. UploadFile turns that into a text error.
            if (fileInfo.Length > Int32.MaxValue)
            {
                string description = string.Format("File {0} is larger than the maximum allowable size of {1} bytes (2GB).",
                                                   filePathAndName, Int32.MaxValue);
                _logger.Error(description);
                throw new ArgumentOutOfRangeException(description);
            }

            var intLength = (int)fileInfo.Length;
            fileData = new Byte[intLength];
            thumbnailData = null;
            using (var fs = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                _logger.Trace("Reading the data for file {0}.", filePathAndName);
                // The whole file is read in one call. The position is then reset to 0 so the image
                // decoder below reads the same stream from the start.
                fs.Read(fileData, 0, intLength);
                fs.Position = 0;
                // If it's an image, try to convert the image to a thumbnail.
                if (MimeMapping.GetMimeMapping(filePathAndName).StartsWith("image/"))
                {
                    _logger.Trace("Creating thumbnail for image file {0}.", filePathAndName);
                    using (var origImg = Image.FromStream(fs))
                    {
                        // The thumbnail is always 120 by 120 pixels, whatever the image's aspect
                        // ratio. The callback and IntPtr.Zero are the required abort-callback and
                        // data arguments of GetThumbnailImage.
                        Image thumbnailImg = origImg.GetThumbnailImage(120, 120, () => false, IntPtr.Zero);
                        using (var ms = new MemoryStream())
                        {
                            thumbnailImg.Save(ms, ImageFormat.Jpeg);
                            thumbnailData = ms.ToArray();
                        }
                    }
                }
            }
        }


        private void validateUploadedFile(HttpPostedFileBase uploadedFile, VesselFileType vtype)
        {
            // Executables are known by their "MZ" start and images by their name, not by the
            // type the client declares.
            var start = new byte[2];
            // The position is reset after the two-byte read so that code reading the stream later
            // starts from its first byte.
            uploadedFile.InputStream.Read(start, 0, 2);
            uploadedFile.InputStream.Position = 0;
            if (start[0] == 'M' && start[1] == 'Z')
            {
                throw new CallarelFileException("Executable files cannot be uploaded.");
            }

            if (vtype == VesselFileType.MastInstrumentPhotoSetDisplay ||
                vtype == VesselFileType.SideViewPhotoFile)
            {
                // For image-only slots the file name's extension has to map to an image/ MIME
                // type. For example, photo.png passes and photo.pdf throws.
                if (MimeMapping.GetMimeMapping(uploadedFile.FileName).StartsWith("image/") == false)
                {
                    throw new CallarelFileException("File must be an image file.");
                }
            }
            
        }


        //Check the temp file list (photo or other files) to see if any of the files have the same Sha1Hash value.
        private PhotoAndFile _checkExistingFiles(string fileSha1Hash)
        {
            // With no cache yet there is nothing to compare, so no duplicate is reported.
            var tempDictionary = Session[_VesselImageSessionKey] as Dictionary<VesselFileType, List<PhotoAndFile>>;
            if (tempDictionary == null)
            {
                return null;
            }

            // All file types are searched in enum order and the first file with an equal hash is
            // returned. A repeated upload is therefore refused even for a different slot, and also
            // when it matches a stored mast photo seeded into the cache.
            foreach (VesselFileType vfType in Enum.GetValues(typeof(VesselFileType)))
            {
                if (tempDictionary.ContainsKey(vfType))
                {

                    var pf = tempDictionary[vfType].Where(k => k.Sha1Hash == fileSha1Hash).FirstOrDefault();
                    if (pf != null)
                    {
                        return pf;
                    }

                }
            }

            return null;
        }

        /// <summary>
        /// A missing dictionary or type entry is created and stored in the session, so callers
        /// always get a list, possibly empty, and never null. The list returned is the one held in
        /// the dictionary, so changes made through it act on the cached entries.
        /// </summary>
        private List<PhotoAndFile> _getTempFiles(VesselFileType fileType)
        {
            var tempDictionary = Session[_VesselImageSessionKey] as Dictionary<VesselFileType, List<PhotoAndFile>>;
            if (tempDictionary == null)
            {
                tempDictionary = new Dictionary<VesselFileType, List<PhotoAndFile>>();
                Session[_VesselImageSessionKey] = tempDictionary;
            }
            if (!tempDictionary.ContainsKey(fileType))
            {
                var pfs = new List<PhotoAndFile>();
                tempDictionary.Add(fileType, pfs);
            }
            return tempDictionary[fileType];
        }


        private void _addTempFiles(VesselFileType fileType, PhotoAndFile pf)
        {
            var tempDictionary = Session[_VesselImageSessionKey] as Dictionary<VesselFileType, List<PhotoAndFile>>;
            if (tempDictionary == null)
            {
                tempDictionary = new Dictionary<VesselFileType, List<PhotoAndFile>>();
                Session[_VesselImageSessionKey] = tempDictionary;
            }
            if (!tempDictionary.ContainsKey(fileType))
            {
                var pfs = new List<PhotoAndFile>();
                tempDictionary.Add(fileType, pfs);
            }
            // Single-file types keep at most one entry, the latest upload. Mast and instrument
            // types keep every entry added.
            if (fileType != VesselFileType.MastInstrumentPhotoSetDisplay &&
                fileType != VesselFileType.MastInstrumentPhotoSet)
            {
                tempDictionary[fileType].Clear();
            }
            tempDictionary[fileType].Add(pf);

        }

        /// <summary>
        /// A missing dictionary, type or ID leaves the cache unchanged. The temp file on disk is
        /// deleted by the caller.
        /// </summary>
        private void _removeTempFile(VesselFileType fileType, Guid callarelFileId)
        {
            var tempDictionary = Session[_VesselImageSessionKey] as Dictionary<VesselFileType, List<PhotoAndFile>>;
            if (tempDictionary == null)
            {
                return;
            }
            if (!tempDictionary.ContainsKey(fileType))
            {
                return;
            }
            var item = tempDictionary[fileType].Where(k => k.CallarelFileID == callarelFileId).FirstOrDefault();
            if (item != null)
            {
                tempDictionary[fileType].Remove(item);
            }

        }

        /// <summary>
        /// A missing dictionary or type counts as 0. UploadFile and DeleteFile use this for
        /// FileIndex numbering.
        /// </summary>
        private int _countTempFileType(VesselFileType fileType)
        {
            var tempDictionary = Session[_VesselImageSessionKey] as Dictionary<VesselFileType, List<PhotoAndFile>>;
            if (tempDictionary == null)
            {
                return 0;
            }
            if (!tempDictionary.ContainsKey(fileType))
            {
                return 0;
            }

            return tempDictionary[fileType].Count;
        }

        private void _clearTempFileType(VesselFileType fileType)
        {
            var tempDictionary = Session[_VesselImageSessionKey] as Dictionary<VesselFileType, List<PhotoAndFile>>;
            if (tempDictionary == null)
            {
                return;
            }
            if (!tempDictionary.ContainsKey(fileType))
            {
                return;
            }
            // The whole type entry is removed, not just emptied. The next _getTempFiles or
            // _addTempFiles call for that type creates a new list.
            tempDictionary.Remove(fileType);

        }

        /// <summary>
        /// Removes the four single-file types and MastInstrumentPhotoSetDisplay.
        /// MastInstrumentPhotoSet is not touched here, and DeleteFile clears it itself before
        /// reseeding.
        /// </summary>
        private void _clearAllTempFileCache()
        {
            _clearTempFileType(VesselFileType.TopViewSchematicFile);
            _clearTempFileType(VesselFileType.SideViewPhotoFile);
            _clearTempFileType(VesselFileType.SideViewSchematicFile);
            _clearTempFileType(VesselFileType.BowSternViewSchematicFile);
            _clearTempFileType(VesselFileType.MastInstrumentPhotoSetDisplay);

        }

        public JsonResult GetVesselTypeReferences()
        {

            // Vessel types are sent in key order, and GET requests are allowed because the page's
            // picker loads them that way.
            return Json(_refRepo.Reference.VesselTypes
                .OrderBy(t => t.Key), JsonRequestBehavior.AllowGet);
        }

        public JsonResult GetCountryReferences()
        {

            // Each country item's text joins the two-letter ISO code and the description. For
            // example, code XY with description Example gives "XY - Example". The description
            // alone is the help text, and the list is sorted by that combined text.
            var countries = ReferenceModel.Instance.Countries.Select(r => new ReferenceItemViewModel
            {
                ID = r.Key,
                Text = (r.Value.IsoAlpha2Code + " - " + r.Value.Description),
                Help = r.Value.Description
            }).ToList();

            return Json(countries.OrderBy(c => c.Text), JsonRequestBehavior.AllowGet);
        }


        /// <summary>
        /// Reads the port data for the grid in the VesselProfile.cshtml
        /// </summary>
        /// <param name="dsr">The data source request including sorting and filtering</param>
        /// <param name="useCityAsDisplayNameForUSA">
        /// Refers to whether to use the US City, instead of reference name for US ports in the display name of the port.
        /// </param>
        /// <returns>The list of port view models.</returns>
        public JsonResult ReadPorts([DataSourceRequest] DataSourceRequest dsr, bool useCityAsDisplayNameForUSA)
        {
            // The rows are sorted by country and then by port name before Kendo applies the
            // request's own sorting, filtering and paging.
            var model = GetPortViewModels(useCityAsDisplayNameForUSA).OrderBy(p => p.CountryName).ThenBy(p => p.PortName);
            return Json(model.ToDataSourceResult(dsr), JsonRequestBehavior.AllowGet);
        }


        /// <summary>
        /// Creates an IQueryable to the port data
        /// </summary>
        /// <returns>An IQueryable of the port data</returns>
        private IQueryable<PortViewModel> GetPortViewModels(bool useCityAsDisplayNameForUSA)
        {
            // The list is built in memory and wrapped with AsQueryable, so Kendo's
            // ToDataSourceResult works on objects. Country fields are read only for non-negative
            // IDs and are blank for negative ones. US ports show "City, State" when the flag is
            // set and a city is present, otherwise "Name, State". Other countries show "Name,
            // ISO3", and negative IDs show just the name. The tooltip adds the country name only
            // for IDs above 0.
            return ReferenceModel.Instance.Ports.Select(p =>

                         new PortViewModel
                            {PortID = p.Value.ID, PortName = p.Value.Name,
                            USCity = p.Value.USCity ?? "",
                            Address = p.Value.Address ?? "",
                            CountryName = p.Value.ID < 0 ? "" : p.Value.Country.Name,
                            IsoAlpha3Code = p.Value.ID < 0 ? "" : p.Value.Country.IsoAlpha3Code,
                              StateCode = p.Value.State ?? "",
                              Location = p.Value.GeographicLocation,
                            DisplayName =  p.Value.ID >= 0 ?     //for all dataadapter created records, the portname and country in the portreference cache table is ""
                                                ( p.Value.Country.IsoAlpha3Code != "USA" ?                                        
                                                    p.Value.Name + ", " + p.Value.Country.IsoAlpha3Code 
                                                    : ((useCityAsDisplayNameForUSA? (p.Value.USCity ?? p.Value.Name) : p.Value.Name) + ", " + p.Value.State)                                                
                                                ) 
                                            : p.Value.Name,
                            DisplayTooltip = "Port:  " + p.Value.Name 
                                            + (string.IsNullOrEmpty(p.Value.USCity) ? "" : ", City:  " + p.Value.USCity)
                                            + (string.IsNullOrEmpty(p.Value.State) ? "" : ", " + p.Value.State)                                             
                                            + (p.Value.ID > 0 ? ", " + p.Value.Country.Name : "")
  
                            }
                        ).ToList().AsQueryable(); 
        }


        /// <summary>
        /// Get the display name and tooltip for a port (called from the Javascript when the user changes the port on the VesselProfile.cshtml page).
        /// </summary>
        public JsonResult GetPortInformation(int portID)
        {
            // The port is looked up by ID in the shared reference cache and the whole port object
            // is returned. The client builds the display name and tooltip from it when the user
            // picks another port.
            return Json(ReferenceModel.Instance.Ports[portID], JsonRequestBehavior.AllowGet);
        }
    } // Class
} // Namespace
