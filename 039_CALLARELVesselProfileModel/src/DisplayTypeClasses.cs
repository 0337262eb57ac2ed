/*
 * Defines the file slot types and the value objects that make up a vessel profile: an institution,
 * a contact person, and a photo or file record. PhotoAndFile carries metadata that survives XML
 * serialization, alongside bytes, thumbnails and the slot type, which do not. It converts itself
 * either to a view model for upload, with the type as a string, or to a file model that keeps the
 * raw bytes. The enum value chosen at construction decides whether the record counts as
 * image-only.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using CALLAREL.CFEModel.Models;
using CALLAREL.CFEViewModels;

public enum VesselFileType
{
    /// <summary>
    /// ToCallarelFileViewModel sends the member name as a string, so renaming a member changes that
    /// string too.
    /// </summary>
    SideViewPhotoFile = 1, SideViewSchematicFile = 2, TopViewSchematicFile, BowSternViewSchematicFile,
    /// <summary>
    /// Unnumbered members continue from 2, so TopViewSchematicFile is 3 and MastInstrumentPhotoSet
    /// is 6; inserting a member shifts these values.
    /// </summary>
    MastInstrumentPhotoSetDisplay, MastInstrumentPhotoSet
}

namespace CALLAREL.VesselProfileModel
{
    public class Institution
    {
        [Display(Name = "Name")]
        public string Name { get; set; }

        [Display(Name = "Address")]
        public string Address { get; set; }

        [Display(Name = "Vessel Web Page")]
        public string WebPage { get; set; }

        public Institution()
        {
            Name = string.Empty; Address = string.Empty; WebPage = string.Empty;
        }
    }

  
    public class PhotoAndFile
    {
        [Display(Name = "Submit Date")]
        public DateTime SubmitDate { get; set; }

        /// <summary>
        /// XmlSerializer skips every member marked XmlIgnore, so a serialized record keeps only
        /// SubmitDate, CallarelFileID, FileName, FileSize and Sha1Hash; the type, image flag,
        /// bytes, store and thumbnails are lost on a round trip.
        /// </summary>
        [XmlIgnore]
        public VesselFileType CallarelFileType { get; set; }

        [XmlIgnore]
        public bool IsImageOnly { get;  set; }
        
        public Guid CallarelFileID { get; set; }

        public String FileName { get; set; }

        [XmlIgnore]
        public byte[] FileData { get; set; }

        public int FileSize { get; set; }

        public String Sha1Hash { get; set; }

        [XmlIgnore]
        public CallarelFileStore FileStore = default(CallarelFileStore);

        [XmlIgnore]
        public byte[] ThumbnailData { get; set; }

        [XmlIgnore]
        public int? ThumbnailSize { get; set; }

        [XmlIgnore]
        public bool OwnerIsConfigModel = false;

        [XmlIgnore]
        public int FileIndex = 0;

        
        /// <summary>
        /// Leaves CallarelFileType at its default of zero, which matches no enum member, and IsImageOnly
        /// false. Meant for deserialization rather than for a typed slot.
        /// </summary>
        public PhotoAndFile()
        {
            SubmitDate = DateTime.UtcNow;
            OwnerIsConfigModel = false;
        }

        public PhotoAndFile(VesselFileType fileType)
        {
            SubmitDate = DateTime.UtcNow;
            CallarelFileType = fileType;
            // Only the side view photo and the mast instrument photo are image-only; the schematic
            // types and MastInstrumentPhotoSet are not.
            IsImageOnly = fileType == VesselFileType.MastInstrumentPhotoSetDisplay || fileType == VesselFileType.SideViewPhotoFile;
            OwnerIsConfigModel = false;
        }

        public PhotoAndFile(VesselFileType fileType, DateTime? submitDate, String fielName, Guid scsfileId, int fileSize, int? thumbnailSize, String sha1hash, byte[] tdata)
        {
            CallarelFileType = fileType;
            // A null submit date becomes DateTime.MinValue rather than the current time that the
            // other constructors use.
            SubmitDate = submitDate.GetValueOrDefault();
            IsImageOnly = fileType == VesselFileType.MastInstrumentPhotoSetDisplay || fileType == VesselFileType.SideViewPhotoFile;
            FileName = fielName;
            CallarelFileID = scsfileId;
            FileSize = fileSize;
            Sha1Hash = sha1hash;
            FileStore = default(CallarelFileStore);
            // A missing thumbnail size is stored as 0, so records built here never hold a null
            // size; FileData stays null.
            ThumbnailSize = thumbnailSize ?? 0;
            ThumbnailData = tdata;
        }

        /// <summary>
        /// useful when uploading a file
        /// </summary>
        public CallarelFileViewModel ToCallarelFileViewModel()
        {
            // Carries no file or thumbnail bytes; the slot type travels as its member name, e.g.
            // "TopViewSchematicFile", and OwnerIsConfigModel is set to false whatever the field
            // holds.
            var retVal = new CallarelFileViewModel
                {
                    CallarelFileID = CallarelFileID,
                    FileName = FileName,
                    FileSize = FileSize,
                    FileStore = FileStore,
                    OwnerIsConfigModel = false,
                    Sha1Hash = Sha1Hash,
                    IsImageOnly = IsImageOnly,
                    VesselFileTypeString = CallarelFileType.ToString(),
                };

            return retVal;
        }

        public CallarelFileModel ToCallarelFileModel()
        {
            // Unlike the view model, this copies FileData and the thumbnail bytes and size, but
            // not the slot type or the image flag.
            var retVal = new CallarelFileModel
                {
                    CallarelFileID = CallarelFileID,
                    FileName = FileName,
                    FileSize = FileSize,
                    FileData = FileData,
                    FileStore = FileStore,
                    Sha1Hash = Sha1Hash,
                    ThumbnailData = ThumbnailData,
                    ThumbnailSize = ThumbnailSize
                };
            return retVal;
        }
    }



    public class PointOfContact
    {
        [Display(Name = "Name")]
        [RegularExpression(@"^[a-zA-Z0-9 ]+$", ErrorMessage = "No symbol is allowed in names")]
        public string Name { get; set; }

        [Display(Name = "E-Mail")]
        [RegularExpression(@"^[a-zA-Z0-9_\.-]+@([a-zA-Z0-9-]+\.)+[a-zA-Z]{2,6}$", ErrorMessage = "EMail is not valid.")]
        public string EMail { get; set; }

        [Display(Name = "Phone")]
        [RegularExpression(@"^[-() .Xx0-9]*$", ErrorMessage = "Only numbers and 'space ( ) - . X x' are allowed.")]
        public string Phone { get; set; }

        [Display(Name = "Fax")]
        [RegularExpression(@"^[-() .Xx0-9]*$", ErrorMessage = "Only numbers and 'space ( ) - . X x' are allowed.")]
        public string Fax { get; set; }

        public PointOfContact()
        {
           Name = string.Empty;
            EMail = string.Empty;
            Phone = string.Empty;
            Fax = string.Empty;
        }
    }

}
