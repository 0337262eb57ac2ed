using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Web;
using System.Web.Mvc;
using NLog;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.CFEViewModels;
using CALLAREL.Exceptions;

namespace CALLAREL.Web.Areas.CFE.Controllers
{
    /// <summary>
    /// Every action needs an authenticated user; anonymous requests never reach the file store.
    /// </summary>
    [Authorize]
    public class CallarelFileController : Controller
    {
        #region Fields

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IWorkingConfigurationRepository _configRepository;

        #endregion

        #region Constructors

        public CallarelFileController(IWorkingConfigurationRepository configRepository)
        {
            // The repository holds both the working and the current device configuration for the
            // session, so every action reads and changes that shared state.
            _configRepository = configRepository;
        }

        #endregion

        #region Public Controller Actions

        /// <summary>
        /// Sets the Response to download the file represented by the specified metadata.
        /// </summary>
        /// <param name="callarelFileID">The ID of the CallarelFileModel metadata needed to retrieve the file binary.</param>
        /// <param name="fileStore">The store where the CallarelFile is persisted.  Determines which model is used for the lookup.</param>
        /// <returns>A FileContentResult based on the metadata.</returns>
        public ActionResult DownloadFile(Guid callarelFileID, CallarelFileStore fileStore)
        {
            try
            {
                // getData: true loads the binary, so this throws here if the ID is unknown,
                // because the lookup returns null for a missing ID.
                var model = getPersistedCallarelFileModel(callarelFileID, fileStore, getData: true);

                // Set the Response headers appropriately.
                var cd = new ContentDisposition
                {
                    FileName = model.FileName,
                    Inline = false,
                    Size = model.FileSize
                };
                // Inline = false makes the browser save the file rather than render it, whatever
                // the file type.
                Response.AppendHeader("Content-Disposition", cd.ToString());
                return File(model.FileData, "application/octet-stream");
            }
            catch (Exception ex)
            {
                // On failure the client gets a JSON error body with status 200, so callers must
                // check Success rather than the HTTP status.
                _logger.Error(ex, "Error downloading CallarelFile {0} from the {1} File Store.", callarelFileID, fileStore);
                return Json(new {Error = "An error was encountered:  " + ex.Message, Success = false}, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// The cache varies only by callarelFileID, not by fileStore, so within 120 seconds the
        /// same ID from the other store returns the first cached image.
        /// </summary>
        [OutputCache(Duration = 120, VaryByParam = "callarelFileID")]
        public ActionResult ImageFile(Guid callarelFileID, CallarelFileStore fileStore)
        {
            try
            {
                var model = getPersistedCallarelFileModel(callarelFileID, fileStore, getData: true);
                // The MIME subtype is taken from the text after the last dot; a name with no dot
                // yields the whole name, for example "logo" gives "image/logo".
                var fileExt = model.FileName.Substring(model.FileName.LastIndexOf('.') + 1);

                // Serve the image without content sniffing and in a sandbox, so image formats that
                // can carry markup or script are only ever displayed, never run.
                Response.AppendHeader("X-Content-Type-Options", "nosniff");
                // The sandbox policy stops an image that can carry script, such as SVG, from
                // running when opened directly.
                Response.AppendHeader("Content-Security-Policy", "sandbox");
                return File(model.FileData, "image/" + fileExt);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error retrieving binary data for image file {0} from the {1} File Store.", callarelFileID, fileStore);
                return Json(new {Error = "An error was encountered:  " + ex.Message, Success = false}, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// An empty callarelFileID means nothing is uploaded yet; any other ID must exist in the
        /// chosen store or the view model build throws.
        /// </summary>
        public ActionResult FileEditor(Guid callarelFileID, CallarelFileStore fileStore, bool isImageOnly, bool ownerIsConfigModel, 
                                       Guid ownerId, FileProperty fileProperty)
        {
            try
            {
                // If the CallarelFile does not yet exist in the model (new upload), send an empty CallarelFileViewModel.
                if (callarelFileID == Guid.Empty)
                {
                    return PartialView("_CallarelFileEditor",
                                       new CallarelFileViewModel
                                       {
                                           FileStore = fileStore,
                                           IsImageOnly = isImageOnly,
                                           OwnerIsConfigModel = ownerIsConfigModel,
                                           OwnerID = ownerId,
                                           OwnerFileProperty = fileProperty
                                       });
                }

                // File already exists in the model.  Send the CallarelFileViewModel with filename and size.
                var model = getPersistedCallarelFileModel(callarelFileID, fileStore, getData: false);
                // Only metadata is sent here; getData: false skips loading the binary.
                return PartialView("_CallarelFileEditor",
                                   new CallarelFileViewModel
                                   {
                                       CallarelFileID = model.CallarelFileID,
                                       FileName = model.FileName,
                                       FileSize = model.FileSize,
                                       Sha1Hash = model.Sha1Hash,
                                       FileStore = model.FileStore,
                                       IsImageOnly = isImageOnly,
                                       OwnerIsConfigModel = ownerIsConfigModel,
                                       OwnerID = ownerId,
                                       OwnerFileProperty = fileProperty
                                   });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting the _CallarelFileEditor partial for CallarelFile {0} from the {1} File " +
                                  "Store.  isImageOnly: {2}, ownerIsConfigModel: {3}, ownerId: {4}, fileProperty: " +
                                  "{5}.", callarelFileID, fileStore, isImageOnly, ownerIsConfigModel, ownerId, fileProperty);
                return Json(new {Error = "An error was encountered:  " + ex.Message, Success = false}, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Only the first posted file is used; any others in the request are ignored.
        /// </summary>
        [HttpPost]
        public ActionResult UploadFile(IEnumerable<HttpPostedFileBase> uploadFile, bool isImageOnly, bool ownerIsConfigModel,
                                       Guid ownerId, FileProperty fileProperty)
        {
            try
            {
                // Some browsers show weird behaviour and the file is "submitted" without a filename, so "cancel" it here.
                if (uploadFile == null || !uploadFile.Any()) return Content("");

                // Only the first file is processed even when several arrive.
                var uploadedFile = uploadFile.First();

                // Validation runs before anything touches disk, so a rejected file is never
                // written to temp.
                validateUploadedFile(uploadedFile, isImageOnly);

                var newID = Guid.NewGuid();

                // Save the file to temp.
                var tmpDirPath = Path.Combine(Path.GetTempPath(), newID.ToString());
                Directory.CreateDirectory(tmpDirPath);
                var tmpFilePath = Path.Combine(tmpDirPath, Path.GetFileName(uploadedFile.FileName));
                // Each upload gets its own temp folder, so two uploads with the same name at once
                // write to different temp files.
                uploadedFile.SaveAs(tmpFilePath);

                // Load the file from disk; generate thumbnail.
                FileInfo fi;
                byte[] uploadedFileData;
                byte[] uploadedThumbnailData;
                // The repository reads the saved file back and builds the thumbnail; fi.Name, not
                // the posted name, becomes the stored file name.
                _configRepository.GetDataFromDiskFile(tmpFilePath, out fi, out uploadedFileData, out uploadedThumbnailData);

                var callarelFile = new CallarelFileModel
                              {
                                  CallarelFileID = newID,
                                  FileName = fi.Name,
                                  FileData = uploadedFileData,
                                  FileSize = (int) fi.Length,
                                  Sha1Hash = ReferenceModel.GetSha1Hash(uploadedFileData),
                                  ThumbnailData = uploadedThumbnailData,
                                  ThumbnailSize = (uploadedThumbnailData != null && uploadedThumbnailData.Length != 0
                                                       ? uploadedThumbnailData.Length
                                                       : (int?) null),
                                  FileStore = CallarelFileStore.WorkingConfiguration
                              };

                // Delete temp file.
                System.IO.File.Delete(tmpFilePath);
                Directory.Delete(tmpDirPath);

                // If the file is displayed on a DevImage, check duplicates.
                if (fileProperty == FileProperty.DeviceImage)
                {
                    // Get the loaded image to check for duplicates in the Template Device.
                    var ownerModel = (DeviceConfigurationModel) _configRepository.WorkingDeviceConfiguration;
                    // The indexer throws if ownerId is not in ConfigModels, so a DeviceImage
                    // upload needs a known owner.
                    var loadedImage = ownerModel.ConfigModels[ownerId];

                    if (loadedImage is DeviceImageModel)
                    {
                        // Get the DeviceImages of the PhysicalDeviceModel the loaded image belongs to.
                        var physicalDevice          = (PhysicalDeviceModel) loadedImage.Relationships.Where(r => r.Type == RelationshipType.OwnedBy).Select(r => r.RelatedConfigModel).First();
                        var alreadyLoadedDevImages  = physicalDevice.DeviceImages;

                        foreach (var devImageModel in alreadyLoadedDevImages)
                        {
                            // The image being replaced is skipped, so re-uploading the same
                            // picture onto the same DeviceImage is allowed.
                            if (devImageModel.ID != loadedImage.ID && 
                                devImageModel.File != null &&
                                devImageModel.File.Sha1Hash == callarelFile.Sha1Hash)
                            {
                                var msg = $"The image cannot be uploaded because it duplicates an image that is " +
                                          $"already saved to the Physical Device.  The duplicate image is " +
                                          $"'{devImageModel.File.FileName}'";
                                _logger.Trace(msg);

                                // The duplicate message is returned as plain content, the same way
                                // errors are, not as a view model.
                                return Content(msg);
                            }
                        }
                    }
                }

                bool alreadyLoaded;
                // Files are matched by content, so a file already held is reused and callarelFile
                // then carries that existing ID.
                _configRepository.AddOrGetCallarelFile(callarelFile, out alreadyLoaded);
                if (!alreadyLoaded)
                {
                    _logger.Trace("New file uploaded.  Saving to the ConfigurationState folder.  CallarelFileID {0}.", callarelFile.CallarelFileID);
                    // Only new files are written to the ConfigurationState folder; reused files
                    // are already there.
                    _configRepository.SaveFileToConfigState(callarelFile);
                }

                // With no config-model owner, or an empty owner ID, the file is only added to the
                // store and attached to nothing.
                if (ownerIsConfigModel && ownerId != Guid.Empty) setFileProperty(fileProperty, ownerId, callarelFile);

                return Json(new CallarelFileViewModel
                            {
                                CallarelFileID = callarelFile.CallarelFileID,
                                FileName = callarelFile.FileName,
                                FileSize = callarelFile.FileSize,
                                Sha1Hash = callarelFile.Sha1Hash,
                                FileStore = callarelFile.FileStore,
                                IsImageOnly = isImageOnly,
                                OwnerIsConfigModel = ownerIsConfigModel,
                                OwnerID = ownerId,
                                OwnerFileProperty = fileProperty
                            });
            }
            catch(Exception ex)
            {
                _logger.Error(ex, "Error uploading a file. isImageOnly: {0}, ownerIsConfigModel: {1},  " +
                                  "ownerId: {2}, fileProperty: {3}.", isImageOnly, ownerIsConfigModel, ownerId, fileProperty);
                // Upload errors come back as plain text, unlike the other actions, which return
                // JSON.
                return Content("An error was encountered:  " + ex.Message);
            }
        }

        [HttpPost]
        public ActionResult DeleteFile(Guid callarelFileId, bool isImageOnly, bool ownerIsConfigModel, 
                                       Guid ownerId, FileProperty fileProperty)
        {
            try
            {
                // A config-model owner only has the reference cleared; the file itself is removed
                // later only if nothing else references it.
                if (ownerIsConfigModel)
                {
                    setFileProperty(fileProperty, ownerId, null);
                }
                else
                {
                    // Remove the file from the WorkingDeviceConfiguration CallarelFileModels.
                    ((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).CallarelFileModels.Remove(callarelFileId);
                }

                // An empty editor is returned so the client can show the upload form again.
                return PartialView("_CallarelFileEditor",
                                   new CallarelFileViewModel
                                   {
                                       OwnerID = ownerId,
                                       OwnerFileProperty = fileProperty,
                                       IsImageOnly = isImageOnly,
                                       OwnerIsConfigModel = ownerIsConfigModel
                                   });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error deleting file {0}. isImageOnly: {1}, ownerIsConfigModel: {2},  " +
                                  "ownerId: {3}, fileProperty: {4}.", callarelFileId, isImageOnly, ownerIsConfigModel, ownerId, fileProperty);
                return Json(new {Error = "An error was encountered:  " + ex.Message, Success = false}, JsonRequestBehavior.AllowGet);
            }
        }
        #endregion

        #region FileProperty user methods

        /// <summary>
        /// Returns null when the store has no configuration or the ID is unknown; callers that read
        /// fields from the result then throw.
        /// </summary>
        private CallarelFileModel getPersistedCallarelFileModel(Guid callarelFileID, CallarelFileStore fileStore, bool getData)
        {
            CallarelFileModel model = null;
            switch (fileStore)
            {
                case CallarelFileStore.WorkingConfiguration:
                    // The WorkingConfiguration store resolves against the editable configuration,
                    // CurrentConfiguration against the deployed one.
                    if (_configRepository.WorkingDeviceConfiguration == null) return null;
                    model = ((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).CallarelFileModels.ContainsKey(callarelFileID) ?
                                ((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).CallarelFileModels[callarelFileID] : null;
                    break;
                case CallarelFileStore.Archive:
                    if (((IDeviceConfigurationRepository)_configRepository).CurrentDeviceConfiguration == null) return null;
                    model = ((IDeviceConfigurationRepository)_configRepository).CurrentDeviceConfiguration.CallarelFileModels.ContainsKey(callarelFileID) ?
                                ((IDeviceConfigurationRepository)_configRepository).CurrentDeviceConfiguration.CallarelFileModels[callarelFileID] : null;
                    break;
            }
            // Loading data is attempted even when model is null.
            if (getData) _configRepository.LoadCallarelFileData(model, true, false);

            return model;
        }

        private void validateUploadedFile(HttpPostedFileBase uploadedFile, bool isImageOnly)
        {
            // For security, don't accept executable files. They are known by their "MZ" start,
            // not by the type the client declares.
            var start = new byte[2];
            uploadedFile.InputStream.Read(start, 0, 2);
            uploadedFile.InputStream.Position = 0;
            if (start[0] == 'M' && start[1] == 'Z')
            {
                throw new CallarelFileException("Executable files cannot be uploaded.");
            }

            // Also check here that it is an allowable file, by its name as the image is later
            // stored and served.
            if (isImageOnly && !MimeMapping.GetMimeMapping(uploadedFile.FileName).StartsWith("image/"))
            {
                throw new CallarelFileException("File must be an image file.");
            }
        }

        /// <summary>
        /// A null file clears the property. Whatever file was there before is dropped if no other
        /// property still points to it.
        /// </summary>
        private void setFileProperty(FileProperty prop, Guid ownerID, CallarelFileModel file)
        {
            Guid previousFileID;
            switch (prop)
            {
                case FileProperty.DeviceCalibration:
                    previousFileID = setDeviceCalFileProperty(ownerID, file);
                    break;
                case FileProperty.DeviceImage:
                    previousFileID = setDeviceImageFileProperty(ownerID, file);
                    break;
                default:
                    // Only calibration and device image properties can be set; other properties
                    // throw here.
                    throw new NotImplementedException("File property setting not implemented for " + prop.ToString());
            }
            // If the previous file was replaced, need to determine if it can be deleted.
            deleteIfNotReferenced(previousFileID);
        }

        /// <summary>
        /// A file counts as referenced if any file property still points to it; unimplemented
        /// properties always answer false.
        /// </summary>
        private bool fileIsReferenced(Guid callarelFileID)
        {
    		// Check all the file properties
            return 
                Enum.GetValues(typeof(FileProperty)).Cast<FileProperty>().Any(prop => checkFileProperty(prop, callarelFileID));
        }

        private void deleteIfNotReferenced(Guid callarelFileID)
        {
            // An empty ID means there was no previous file, so there is nothing to delete.
            if (callarelFileID == Guid.Empty || fileIsReferenced(callarelFileID)) return;

            // Remove from the CallarelFileModels in the working configuration.
            var file = ((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).CallarelFileModels[callarelFileID];
            ((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).CallarelFileModels.Remove(callarelFileID);
        }

        private bool checkFileProperty(FileProperty prop, Guid callarelFileID)
        {
            switch (prop)
            {
                case FileProperty.DeviceCalibration:
                    return ((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).ConfigModels.Values
                                .Where(m => m is PhysicalDeviceModel).Cast<PhysicalDeviceModel>()             // All PhysicalDeviceModels
                                .SelectMany(pd => pd.PhysicalDeviceCalibrations)                     // Used to select all PhysicalDeviceCalibration children of PhysicalDeviceModels
                                .Any(c => c.CalibrationFile != null && c.CalibrationFile.CallarelFileID == callarelFileID);   // Checks to see if the calibration is used by devCal.
                case FileProperty.DeviceImage:
                    return ((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).ConfigModels.Values
                                .Where(m => m is DeviceImageModel).Cast<DeviceImageModel>()                  // All DeviceImageModels
                                .Any(di => di.File != null && di.File.CallarelFileID == callarelFileID);              // Checks to see if the image file is the image referenced in the devImage.
                case FileProperty.TemplateFile:
                case FileProperty.VesselFile:
                    // Template and vessel files are never counted as references of the working
                    // configuration, so files used only there can be deleted.
                    return false;               // Not implemented
                default:
                    throw new NotImplementedException("File property check not implemented for " + prop.ToString());
            }
        }

        /// <summary>
        /// Returns the ID of the file that was replaced, or Guid.Empty if there was none.
        /// </summary>
        private Guid setDeviceCalFileProperty(Guid ownerID, CallarelFileModel file)
        {
            var previousFileID = Guid.Empty;

            var deviceCalibrationModel = ((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).ConfigModels.Values
                .Where(m => m is PhysicalDeviceModel)
                .Cast<PhysicalDeviceModel>()
                .SelectMany(pd => pd.PhysicalDeviceCalibrations)
                .FirstOrDefault(c => c.DeviceCalibrationID == ownerID);

            // The owner is looked up by DeviceCalibrationID across every physical device's
            // calibrations.
            if (deviceCalibrationModel == null)
                throw new CallarelFileException("No device calibration found with ID " + ownerID);

            if (deviceCalibrationModel.CalibrationFile != null)
                previousFileID = deviceCalibrationModel.CalibrationFile.CallarelFileID;

            deviceCalibrationModel.CalibrationFile = file;

            return previousFileID;
        }

        /// <summary>
        /// Returns the ID of the image file that was replaced, or Guid.Empty if there was none.
        /// </summary>
        private Guid setDeviceImageFileProperty(Guid ownerID, CallarelFileModel file)
        {
            var previousFileID = Guid.Empty;

            var deviceImage = ((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).ConfigModels.Values
                .Where(m => m is DeviceImageModel)
                .Cast<DeviceImageModel>()                                                       // All DeviceImageModels
                .FirstOrDefault(di => di.ID == ownerID);

            if (deviceImage == null)
                throw new CallarelFileException("No device image found with ID " + ownerID);

            if (deviceImage.File != null)
                previousFileID = deviceImage.File.CallarelFileID;

            deviceImage.File = file;

            return previousFileID;
        }

        #endregion
    }
}
