using System.Xml.Linq;
using System.ComponentModel.DataAnnotations;
using CALLAREL.CustomAttributes.Validation;


namespace CALLAREL.CFEModel.Models
{
    /// <summary>
    /// This class is used to configure the behavior of the <see cref="CALLAREL.CFEModel.Models.UserEditableReferenceModel"/> class.  A dictionary of these objects is used
    /// by the reference model to define a user editable model.
    /// </summary>
    public class UserEditableRefProperty
    {
        /// <summary>
        /// Name of the model type that owns the property this entry configures.
        /// </summary>
        public string ParentModelTypeName { get; set; }
        public string PropertyName { get; set; }
        public string FriendlyName { get; set; }
        public string XmlElementName { get; set; }
        /// <summary>
        /// Table that supplies the selectable items for this property.
        /// </summary>
        public string RefTableName { get; set; }
    }

    /// <summary>
    /// Represents a type of <see cref="CALLAREL.CFEModel.Models.ConfigModel"/> object.
    /// </summary>
    public class ConfigModelTypeMetadata
    {
        public ConcreteType ConfigModelType { get; set; }
        public string DbTypeName { get; set; }
        public string FriendlyTypeName { get; set; }
        public RootModelType RootType { get; set; }
        public string Help { get; set; }
    }


    /// <summary>
    /// This class links a property to an xml element, and also indicates whether this sensor configuration change is considered acq-breaking or not.
    /// This is used when configurations are exported to xml, and on version conversions.
    /// </summary>
    public class PropertyToElementMapping
    {
        /// <summary>
        /// Builds an instance of this class
        /// </summary>
        /// <param name="propertyName">The name of the property that this link is about</param>
        /// <param name="xmlElementName">The name of the xml element that the property in <see cref="propertyName"/> maps to.</param>
        /// <param name="changeIsAcqBreaking">Indicates whether this property being changed is considered acq-breaking or not</param>        
        public PropertyToElementMapping(string propertyName, string xmlElementName, bool changeIsAcqBreaking)
        {
            PropertyName = propertyName;
            XmlElementName = xmlElementName;
            ChangeIsAcqBreaking = changeIsAcqBreaking;
        }

        public string PropertyName { get; private set; }
        public string XmlElementName { get; private set; }
        public bool ChangeIsAcqBreaking { get; private set; }
  
    }


    /// <summary>
    /// This class is the model for simple objects (generally ID/Name/Description) that don't need compiled into the application and that
    /// can be edited by the user, e.g. Ships, Locations, etc.
    /// </summary>
    public class RefModel
    {
        /// <summary>
        /// Required has no effect on a non-nullable int, since 0 is still a value; 0 therefore
        /// passes this check.
        /// </summary>
        [Required(ErrorMessage = "A value must be selected.")]
        public int ID { get; set; }
        public string Name { get; private set; }
        public string Description { get; private set; }

        /// <summary>
        /// Loads instance data
        /// </summary>
        /// <param name="id"></param>
        /// <param name="name"></param>
        /// <param name="description"></param>
        public void Load(int id, string name, string description)
        {
            ID          = id;
            Name        = name;
            Description = description;
        }
    }

    /// <summary>
    /// A class that represents and relationship on some sort between 2 <see cref="CALLAREL.CFEModel.Models.ConfigModel"/>
    /// </summary>
    public class RelationshipModel : CALLAREL.CFEModel.Interfaces.IDisplayOrderedObject
    {
        public RelationshipModel(ConfigModel relatedConfigModel, RelationshipType type, short displayOrder = 0, string relationshipName = "")
        {            
            RelatedConfigModel = relatedConfigModel;            
            Type               = type;            
            DisplayOrder       = displayOrder;
            // An empty name becomes "Installed To" only for a CurrentInstallation; for any other
            // type it stays empty.
            RelationshipName   = relationshipName == "" ? (type == RelationshipType.CurrentInstallation ? "Installed To" : relationshipName) : relationshipName;
        }

        /// <summary>
        /// The <see cref="CALLAREL.CFEModel.Models.ConfigModel"/> with which this object has a relation with.  This is a full instance not just the ID.
        /// </summary>
        public ConfigModel RelatedConfigModel { get; set; }
        public RelationshipType Type { get; private set; }
        public short DisplayOrder { get; set; }
        public string RelationshipName { get; set; }
        
        public override bool Equals(object obj)
        {
            if (!(obj is RelationshipModel))
                return false;

            if (this == obj)
                return true;

            if (this == null || obj == null)
                return false;

            // Equality ignores DisplayOrder, so two relationships to the same model, of the same
            // type and name, match even when ordered differently.
            return  RelatedConfigModel?.ID == (obj as RelationshipModel).RelatedConfigModel.ID &&
                    Type                   == (obj as RelationshipModel).Type &&
                    RelationshipName       == (obj as RelationshipModel).RelationshipName;
        }

        public override int GetHashCode()
        {
            if (this == null)
                return 0;

            // Uses the same three fields as Equals so equal instances hash alike; a null
            // RelatedConfigModel throws here.
            int relatedIDHash       = RelatedConfigModel.ID.GetHashCode();
            int typeHash            = Type.GetHashCode();
            int relationNameHash    = RelationshipName == null ? 0 : RelationshipName.GetHashCode();

            // XOR keeps the hash order-independent across the three parts, so values that swap
            // between fields can collide.
            return relatedIDHash ^ typeHash ^ relationNameHash;
        }
    }

    /// <summary>
    /// Callarel file configuration model
    /// This class cannot be saved to the configuration DB table.  A file is stored in a hierarchy <see cref="CALLAREL.CFEModel.Models.FileManager"/>.
    /// Instances of this class are retrieved and saved to the DB using the <see cref="CALLAREL.CFEModel.Models.FileManagerHandler"/> class.
    /// </summary>
    public class CallarelFileModel : CALLAREL.CFEModel.Interfaces.IXmlObject
    {
        /// <summary>
        /// Primary key
        /// </summary>
        public System.Guid CallarelFileID { get; set; }

        /// <summary>
        /// Original name of the file
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// File data
        /// </summary>
        public byte[] FileData { get; set; }

        /// <summary>
        /// File size (bytes)
        /// </summary>
        public int FileSize { get; set; }

        /// <summary>
        /// SHA1 hash
        /// </summary>
        public string Sha1Hash { get; set; }

        /// <summary>
        /// Thumbnail image data
        /// </summary>
        public byte[] ThumbnailData { get; set; }

        /// <summary>
        /// Thumbnail image size (bytes)
        /// </summary>
        public int? ThumbnailSize { get; set; }

        /// <summary>
        /// Type of file store
        /// </summary>
        public CallarelFileStore FileStore { get; set; }

        /// <summary>
        /// Returns the xml for this object for export
        /// </summary>
        public XElement GetXml()
        {
            XElement xFile = new XElement("callarel_file");

            // callarel_file_id attribute
            xFile.Add(new XAttribute("callarel_file_id", this.CallarelFileID));

            // nodes
            xFile.Add(new XElement("file_name", this.FileName));
            xFile.Add(new XElement("file_size", this.FileSize));
            xFile.Add(new XElement("sha1_hash", this.Sha1Hash));
            // The thumbnail element is written only when a size is set, and LoadXml reads a
            // missing or empty element back as null.
            if (this.ThumbnailSize.HasValue)
            {
                xFile.Add(new XElement("thumbnail_size", this.ThumbnailSize));
            }

            return xFile;
        }

        /// <summary>
        /// Loads objects's properties from their xml representation
        /// </summary>        
        public void LoadXml(XElement xml)
        {
            // Handle import file format and checkin file format
            switch (xml.Name.LocalName)
            {
                case "callarel_file":
                    // Guid.Parse and int.Parse throw on a missing or malformed value, so a partial
                    // record fails the whole load rather than loading defaults.
                    this.CallarelFileID      = System.Guid.Parse(xml.Attribute("callarel_file_id").Value);
                    this.FileName       = xml.Element("file_name").Value;
                    // File and thumbnail bytes are never carried in the XML; after a load they are
                    // always null and must come from the file store.
                    this.FileData       = null;
                    this.FileSize       = int.Parse(xml.Element("file_size").Value);
                    this.Sha1Hash       = xml.Element("sha1_hash").Value;
                    this.ThumbnailData  = null;
                    this.ThumbnailSize  = xml.Element("thumbnail_size") != null && !string.IsNullOrEmpty(xml.Element("thumbnail_size").Value) ? int.Parse(xml.Element("thumbnail_size").Value) : new int?();
                    // Every loaded file counts as archived, whichever of the two element formats
                    // it came from.
                    this.FileStore      = CallarelFileStore.Archive; // set file store to archive (imports and checked in files will all be considered in the archive)
                    break;
                // Same fields as above, under the element and attribute names of the
                // release-archive format.
                case "config_release_file_archive":
                    this.CallarelFileID      = System.Guid.Parse(xml.Attribute("archive_file_id").Value);
                    this.FileName       = xml.Element("archive_file_name").Value;
                    this.FileData       = null;
                    this.FileSize       = int.Parse(xml.Element("archive_file_size").Value);
                    this.Sha1Hash       = xml.Element("archive_sha1_hash").Value;
                    this.ThumbnailData  = null;
                    this.ThumbnailSize  = xml.Element("archive_thumbnail_size") != null && !string.IsNullOrEmpty(xml.Element("archive_thumbnail_size").Value) ? int.Parse(xml.Element("archive_thumbnail_size").Value) : new int?();
                    this.FileStore      = CallarelFileStore.Archive; // set file store to archive (imports and checked in files will all be considered in the archive)
                    break;
                // Any other element name leaves every property unchanged, with no error.
                default:
                    // unsupported type
                    break;
            }
        }

        /// <summary>
        /// Loads xml from string.  For unit testing.
        /// </summary>
        /// <param name="xml"></param>
        public void LoadXml(string xml)
        {
            // XElement.Parse throws on malformed XML before any property is touched.
            XElement xElement = XElement.Parse(xml);
            LoadXml(xElement);
        }

    }
}
