/*
 * Represents an image element of an event template and links it to a stored file through a file
 * repository, scoped by the template ID. There are three ways to build one. The blank constructors
 * start with an empty file. The XML path looks the file up by its callarel-file-id attribute. The
 * JSON path matches an uploaded file by SHA1 hash and adds it to the template, and otherwise
 * fetches the file by ID. The XML and JSON paths then rebuild ImageFileVM from the resolved
 * ImageFile through a factory delegate. ToXML writes the file ID taken from ImageFileVM, and
 * Validate reports a missing file or an empty file ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALLAREL.CFEModel.Models;
using CALLAREL.CFEViewModels;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.TemplateManagerModel.Validation;
using CALLAREL.TemplateManagerModel.TemplateModels;


namespace CALLAREL.TemplateManagerModel.ViewModels.Events
{
    public class ImageItemViewModel : ElementItemBaseViewModel
    {
        /// <summary>
        /// Set only by the XML and JSON constructors. LoadXml reads it, which is why the XML
        /// constructor assigns it before calling LoadXml.
        /// </summary>
        private ITemplateFileRepository _fileRepo;

        public override string FontAwesomeIcon => "";



        public CallarelFileViewModel ImageFileVM { get; set; }


        public CallarelFileModel ImageFile { get; set; }


        /// <summary>
        /// Guid.Empty when built through the parameterless constructor; every repository lookup
        /// here passes this ID.
        /// </summary>
        public Guid TemplateID { get; private set; }


        public ImageItemViewModel()
            : this(Guid.Empty)
        {
        }


        public ImageItemViewModel(Guid templateID)
            : base()
        {
            UIAttributes.IsCustomizable = false;
            this.TemplateID = templateID;

            ImageFile = new CallarelFileModel();
            ImageFileVM = new CallarelFileViewModel()
            {
                IsImageOnly = true,
                OwnerIsConfigModel = false
            };
        }


        public ImageItemViewModel(XElement xmlToLoad, Guid templateID, ITemplateFileRepository fileRepo, EventTemplate.GenCallarelFileVM fileFactoryHandler)
            : base(xmlToLoad)
        {
            // Repository and template ID must be assigned before LoadXml, which uses both for the
            // file lookup.
            this._fileRepo = fileRepo;
            this.TemplateID = templateID;
            LoadXml(xmlToLoad);
            UIAttributes.IsCustomizable = false;

            // If LoadXml found no usable file ID, ImageFile is still null here and the factory
            // receives null.
            ImageFileVM = fileFactoryHandler(ImageFile);
        }


        public ImageItemViewModel(JToken jsonToLoad, Guid templateID, ITemplateFileRepository fileRepo, List<CallarelFileModel> files,
                                  EventTemplate.GenCallarelFileVM fileVmFactoryHandler, EventTemplate.GenCallarelFile fileFactoryHandler)
            : base(jsonToLoad)
        {
            this._fileRepo = fileRepo;
            this.TemplateID = templateID;
            UIAttributes.IsCustomizable = false;

            // New item, from JSON 
            ImageFileVM = new CallarelFileViewModel()
            {
                FileName = jsonToLoad["ImageFileVM"]["FileName"].Value<string>(),
                FileSize = jsonToLoad["ImageFileVM"]["FileSize"].Value<int>(),
                FileStore = CallarelFileStore.Configuration,
                IsImageOnly = jsonToLoad["ImageFileVM"]["IsImageOnly"].Value<bool>(),
                CallarelFileID = string.IsNullOrWhiteSpace(jsonToLoad["ImageFileVM"]["CallarelFileID"].Value<string>())
                    ? Guid.Empty : Guid.Parse(jsonToLoad["ImageFileVM"]["CallarelFileID"].Value<string>()),
                Sha1Hash = jsonToLoad["ImageFileVM"]["Sha1Hash"].Value<string>()
            };

            // Matches on SHA1 hash against the supplied files. For example, if one file's hash
            // equals the JSON Sha1Hash, its bytes go through the factory into a new model, and the
            // model returned by AddTemplateFile replaces it.
            ImageFile = files.FirstOrDefault(f => f.Sha1Hash == ImageFileVM.Sha1Hash);
            if (ImageFile != null)
            {
                ImageFile = fileFactoryHandler(ImageFileVM, ImageFile.FileData);
                ImageFile = fileRepo.AddTemplateFile(ImageFile, TemplateID);
            }
            else
            {
                // No hash match, so the file ID read from JSON is looked up within this template.
                ImageFile = fileRepo.GetFileForTemplate(ImageFileVM.CallarelFileID, TemplateID);
            }

            // Replaces the temporary view model with one built from the resolved file, so
            // ImageFileVM and ImageFile agree before ToXML reads the ID.
            ImageFileVM = fileVmFactoryHandler(ImageFile);
            _logger.Trace("Done loading image from JSON");
        }


        /// <summary>
        /// Needs _fileRepo set. Leaves ImageFile unchanged when the attribute is missing or is not
        /// a GUID.
        /// </summary>
        public void LoadXml(XElement xmlToLoad)
        {
            if (xmlToLoad.Attribute("callarel-file-id") != null)
            {
                string fileid = xmlToLoad.Attribute("callarel-file-id").Value;
                Guid fgid;
                if (Guid.TryParse(fileid, out fgid))
                {
                    ImageFile = this._fileRepo.GetFileForTemplate(fgid, this.TemplateID);
                }
            }

            _logger.Trace("Done loading image from XML");
        }


        protected override XElement ToXML()
        {
            _logger.Trace("Serializing image {0} to XML", this.ID.ToString());
            // The ID comes from ImageFileVM, not ImageFile, so the two must stay in step.
            XElement xeImg = new XElement("Image",
                genBaseAttributes(),
                new XAttribute("callarel-file-id", ImageFileVM.CallarelFileID.ToString()),
                UIAttributes.GetXml()
                );
            _logger.Trace("Done serializing image {0}", this.ID.ToString());
            return xeImg;
        }


        public override List<EventTemplateValidationError> Validate()
        {
            // Adds an ERROR entry to the shared _errors list when there is no file or its ID is
            // Guid.Empty, then returns whatever base.Validate gives back.
            if (this.ImageFile == null || this.ImageFile.CallarelFileID == Guid.Empty)
            {
                _errors.Add(new EventTemplateValidationError(this, "ImageFile", CALLAREL.Validation.ErrorLevel.ERROR)
                {
                    ErrorMessage = string.Format("{0} has no image file associated with it", this.DisplayNameForValidation),
                    Resolutions = new[] { "Upload an image file for this element", "Delete this image element" }
                });

            }
            return base.Validate();
        }


        public override List<EventTemplateValidationError> ValidateEventItem(EventTemplate container)
        {
            // The base result is discarded. The caller gets _errors, the same list Validate
            // appends to.
            base.ValidateEventItem(container);
            return _errors;
        }



    }
}
