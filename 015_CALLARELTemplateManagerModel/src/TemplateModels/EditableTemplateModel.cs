/*
 * Base model for editable templates. It copies shared fields from a template data row, the
 * template row's data-access entity, and lets subclasses supply their own XML body. The
 * constructor reads the row; UpdateFromViewModel and ToViewModel move shared fields to and from an
 * EditableTemplateViewModel. UpdateTemplate writes the fields and the subclass's GetXml output
 * back into the same row object. It also has helpers that build file models from uploads or view
 * models, computing size and SHA-1 hash from the bytes, and generic XmlSerializer round-trips to
 * XElement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using System.Xml.Serialization;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.CFEViewModels;
using CALLAREL.Validation;
using CALLAREL.TemplateManagerModel.Validation;
using CALLAREL.TemplateManagerModel.ViewModels;

namespace CALLAREL.TemplateManagerModel.TemplateModels
{
    /// <summary>
    /// GetXml returns null and LoadXml(string) does nothing here, so XML persistence depends on
    /// subclasses overriding both.
    /// </summary>
    public class EditableTemplateModel : IXmlObject
    {
        /// <summary>
        /// UpdateTemplate writes into this same row object and returns it. Nothing is copied.
        /// </summary>
        protected template _configModel;

        #region Shared Properties

        public string Title { get; set; }

        /// <summary>
        /// TemplateName
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// TemplateDescription
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// TemplateId
        /// </summary>
        public Guid Id { get; set; }

        public string Keywords { get; set; }

        public string PermissionName { get; set; }

        public user Owner { get; set; }

        public string TemplateTypeName { get; set; }

        public bool NeedsSourcesReview { get; set; }

        public DateTime LastUsed { get; set; }

        protected ReferenceModel Reference { get; private set; }

        protected IDeviceConfigurationRepository Configuration { get; private set; }

        protected ITemplateFileRepository Files { get; private set; }

        #endregion // Shared Properties

        /// <summary>
        /// Title and Name both start from template_name. A row with no permission leaves
        /// PermissionName null. template_type is read without a null check, so the row must have
        /// one. LastUsed is not read from the row and keeps its default.
        /// </summary>
        public EditableTemplateModel(template configModel, ReferenceModel reference, IDeviceConfigurationRepository configuration, ITemplateFileRepository files)
        {
            _configModel = configModel;
            Name = configModel.template_name;
            Description = configModel.description;
            Keywords = configModel.keywords;
            Id = configModel.template_id;
            Reference = reference;
            Configuration = configuration;
            Files = files;
            Owner = configModel.user;
            PermissionName = configModel.permission?.permission_name;
            TemplateTypeName = configModel.template_type.template_type_name;
            NeedsSourcesReview = configModel.needs_review;
            Title = configModel.template_name;
        }

        /// <summary>
        /// Update the configModel template object with the updated data from the editable values
        /// </summary>
        /// <returns></returns>
        public virtual template UpdateTemplate()
        {
            _configModel.template_name = Name;
            _configModel.description = Description;
            _configModel.keywords = Keywords;
            _configModel.template_id = Id;
            // A null PermissionName stores 0. Otherwise the name is looked up in
            // Reference.PermissionByName and that entry's ID is stored.
            _configModel.other_permission_id = PermissionName != null ? Reference.PermissionByName[PermissionName].ID : 0;
            // The body comes from the subclass's GetXml, which means LoadXml must be able to read
            // what GetXml writes.
            _configModel.template_xml = GetXml().ToString();
            return _configModel;
        }

        /// <summary>
        /// Only shared fields are mapped. Title and Owner are not included. Subclasses override
        /// this to return their own view model type.
        /// </summary>
        internal virtual EditableTemplateViewModel ToViewModel(Guid embedderId = new Guid())
        {
            return new EditableTemplateViewModel
                     {
                       TemplateDescription = Description,
                       EmbedderId = embedderId,
                       TemplateKeywords = Keywords, 
                       TemplateName = Name, 
                       TemplateId = Id,
                       PermissionName = PermissionName,
                       LastUsed = LastUsed
                     };
        }

        /// <summary>
        /// An empty TemplateId keeps the current Id, and a blank PermissionName keeps the current
        /// permission. For example, a new form posting Guid.Empty and "" changes neither.
        /// </summary>
        public virtual void UpdateFromViewModel(EditableTemplateViewModel viewModelIn, List<CallarelFileModel> files)
        {
            Name = viewModelIn.TemplateName;
            Description = viewModelIn.TemplateDescription;
            if (viewModelIn.TemplateId != Guid.Empty)
            {
                Id = viewModelIn.TemplateId;
            }
            Keywords = viewModelIn.TemplateKeywords;
            PermissionName = string.IsNullOrWhiteSpace(viewModelIn.PermissionName) ? PermissionName : viewModelIn.PermissionName;

        }

        public virtual ICollection<TemplateValidationError> ValidateViewModel(EditableTemplateViewModel viewModelIn, TemplateValidation validation)
        {
            // Delegates entirely to the supplied validator.
            return validation.Validate(viewModelIn);
        }

        /// <summary>
        /// True when any data field category in Reference has this id as its DataHubSourceID.
        /// </summary>
        public bool IsReferenceSource(Guid dataFieldId)
        {
            return Reference.DataFieldCategories.Any(dfc => dfc.Value.DataHubSourceID == dataFieldId);
        }

        public virtual XElement GetXml()
        {
            return null;
        }

        /// <summary>
        /// Goes through the string overload, so subclasses only need to override LoadXml(string).
        /// </summary>
        public virtual void LoadXml(XElement xml)
        {
            LoadXml(xml.ToString());
        }

        public virtual void LoadXml(string xml)
        { }
        
        /// <summary>
        /// Converts a ViewModel to a Model object. Assumes that the Data is supplied separately
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public virtual CallarelFileModel ToCallarelFileModel(CallarelFileViewModel vm, byte[] data)
        {
            CallarelFileModel result = new CallarelFileModel
            {
                FileName = vm.FileName,
                FileData = data,
                CallarelFileID = vm.CallarelFileID == Guid.Empty ? Guid.NewGuid() : vm.CallarelFileID,
                FileSize = data.Length,
                FileStore = vm.FileStore,
                Sha1Hash = ReferenceModel.GetSha1Hash(data)
            };
            return result;
        }

        /// <summary>
        /// Reads ContentLength bytes from the upload stream into a buffer, then builds the model
        /// from those bytes.
        /// </summary>
        public virtual CallarelFileModel ToCallarelFileModel(HttpPostedFileBase fileData)
        {
            var data = new byte[fileData.ContentLength];
            fileData.InputStream.Read(data, 0, data.Length);
            return ToCallarelFileModel(data, fileData.FileName, fileData.ContentType);
        }

        /// <summary>
        /// Every call gets a new id, and the store is set to Configuration.
        /// </summary>
        public virtual CallarelFileModel ToCallarelFileModel(byte[] data, string fileName, string contentType)
        {
            CallarelFileModel result = new CallarelFileModel
            {
                CallarelFileID = Guid.NewGuid(),
                FileData = data,
                FileName = fileName,
                FileSize = data.Length,
                Sha1Hash = ReferenceModel.GetSha1Hash(data),
                FileStore = CallarelFileStore.Configuration
            };
            return result;
        }

        /// <summary>
        /// A null file gives an empty view model rather than null, so callers can assign the result
        /// without checking.
        /// </summary>
        public virtual CallarelFileViewModel ToCallarelFileViewModel(CallarelFileModel file)
        {
            if (file != null)
            {
                return new CallarelFileViewModel
                {
                    FileName = file.FileName,
                    FileSize = file.FileSize,
                    FileStore = file.FileStore,
                    OwnerIsConfigModel = false,
                    CallarelFileID = file.CallarelFileID,
                    Sha1Hash = file.Sha1Hash
                };
            }
            return new CallarelFileViewModel();
        }

        /// <summary>
        /// Serializes obj with XmlSerializer into a memory stream, decodes the bytes as UTF-8 and
        /// parses them into an XElement.
        /// </summary>
        public static XElement ToXElement<T>(T obj)
        {
            using (var memoryStream = new MemoryStream())
            {
                using (TextWriter streamWriter = new StreamWriter(memoryStream))
                {
                    var xmlSerializer = new XmlSerializer(typeof(T));
                    xmlSerializer.Serialize(streamWriter, obj);
                    return XElement.Parse(System.Text.Encoding.UTF8.GetString(memoryStream.ToArray()));
                }
            }
        }
        /// <summary>
        /// Reverse of ToXElement. It deserializes directly from a reader over the element.
        /// </summary>
        public static T FromXElement<T>(XElement xElement)
        {
            var xmlSerializer = new XmlSerializer(typeof(T));
            return (T)xmlSerializer.Deserialize(xElement.CreateReader());
        }
    }


}
