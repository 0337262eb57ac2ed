using System.Linq;
using System.Xml.Linq;
using System.ComponentModel.DataAnnotations;
using CALLAREL.CFEModel.Infrastructure;
using CALLAREL.CustomAttributes.Validation;


namespace CALLAREL.CFEModel.Models
{
    
    /// <summary>
    /// A <see cref="ConfigModel"/> class for <see cref="FixedDataFieldDefRootModel"/>.
    /// </summary>
    public class FixedDataFieldDefModel : DataFieldDefinitionModel
    {
    
        #region Constructors and Initializers

        /// <summary>
        /// Constructor
        /// </summary>
        public FixedDataFieldDefModel()
        {
            ConfigModelType = ConcreteType.FixedDataFieldDefModel;
            // Element names are looked up once here so that GetXml and LoadXml need no reference
            // model access.
            setXmlElementNames();
        }
        private void setXmlElementNames()
        {
            _propStartCharPositionXmlElementName    = _referenceModel.PropertyNameToXmlElementName["StartCharPosition"].Name;
            _propEndCharPositionXmlElementName      = _referenceModel.PropertyNameToXmlElementName["EndCharPosition"].Name;
        }

        #endregion
    
        #region Non Ref Properties
     
        protected string _propStartCharPositionXmlElementName;
        protected string _propEndCharPositionXmlElementName;
     
        #endregion

        #region Model Properties

        public override string Name
        {
            get
            {
                // a field def can be in both a std and interface msg def - names should be unique only within a message def
                // this means there will be duplicates of field def names in all config models, but not duplicates within one parent
                return MessageDefName + "-" + (string.IsNullOrEmpty(NameSuffix) ? DisplayName : NameSuffix);
            }
        }

        /// <summary>
        /// Ordinary property, not a reference type
        /// </summary>
        [CriticalRequired(ErrorMessage = "The Start Character Position is required.")]
        [Range(1, 10000, ErrorMessage = "Start Character Position must be between 1 and 10000.")]
        [IncludeInSearch(false, "Start Character Position")] // <- a false value indicates the property IS included in search
        public int StartCharPosition { get; set; }

        /// <summary>
        /// Ordinary property, not a reference type
        /// </summary>
        [CriticalRequired(ErrorMessage = "The End Character Position is required.")]
        [Range(1, 10000, ErrorMessage = "End Character Position must be between 1 and 10000.")]
        [CALLAREL.CustomAttributes.Validation.GreaterThanOrEqualToAttribute("StartCharPosition", ErrorMessage = "End Character Position must be greater than or equal to Start Character Position.")] 
        [IncludeInSearch(false, "End Character Position")] // <- a false value indicates the property IS included in search
        public int EndCharPosition { get; set; }

        #endregion

        #region ConfigModel Overrides

        /// <summary>
        /// Outputs configModel data as xml
        /// </summary>
        /// <returns></returns>
        public override XElement GetXml()
        {
            // Base elements are written first and these are appended, so the element order follows
            // the class hierarchy.
            XElement xml = base.GetXml();

            // new props
            xml.Add(new XElement(_propStartCharPositionXmlElementName, StartCharPosition));
            xml.Add(new XElement(_propEndCharPositionXmlElementName, EndCharPosition));

            return xml;
        }

        /// <summary>
        /// Loads the fixed data field definition model class from xml
        /// This needs to be overridden in all derived classes
        /// </summary>
        /// <param name="xml"></param>
        public override void LoadXml(XElement xml)
        {
            base.LoadXml(xml);

            StartCharPosition = XmlHelpers.GetInt32Value(xml, _propStartCharPositionXmlElementName);
            EndCharPosition   = XmlHelpers.GetInt32Value(xml, _propEndCharPositionXmlElementName);
        }

        /// <summary>
        /// Copies all properties of this instance into a new model instance and returns it
        /// </summary>
        /// <returns></returns>
        public override ConfigModel GetCopy()
        {
            // The new instance sets up its own type and element names; the helpers below then copy
            // the shared properties.
            FixedDataFieldDefModel modelCopy = new FixedDataFieldDefModel();

            // initialize all ConfigModel class properties on the copy
            setConfigModelCopyProperties(this, modelCopy);
            setDataFieldDefCopyProperties(this, modelCopy);

            // FixedDataFieldDef properties
            modelCopy.StartCharPosition = this.StartCharPosition;
            modelCopy.EndCharPosition   = this.EndCharPosition;
            return modelCopy;
        }

        #endregion

    
    }
}
