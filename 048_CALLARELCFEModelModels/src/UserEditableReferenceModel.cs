using System.Xml.Linq;
using System.Collections.Generic;
using CALLAREL.CustomAttributes.Validation;

namespace CALLAREL.CFEModel.Models
{
    /// <summary>
    /// This is a model that is configurable, and that you use to define user editable reference models that are user manipulatable (compiled app).
    /// 
    /// Set up a model like this for each 'user editable' reference property that you need, and these will be validated and converted to a
    /// the 'selected/entered value methodology'
    /// </summary>
    public class UserEditableReferenceModel
    {
        private readonly UserEditableRefProperty _userEditableRefProperty;

        /// <summary>
        /// Constructor, takes the object containing config info which is used to setup properties
        /// </summary>
        /// <param name="userEditableRefProperty"></param>
        public UserEditableReferenceModel(UserEditableRefProperty userEditableRefProperty)
        {
            _userEditableRefProperty = userEditableRefProperty;
        }
    
        #region Model Properties
     
        [CriticalRequired]
        public UERefModel SelectedRefModel { get; set; }

        /// <summary>
        /// THis is the value user entered for the ref model (when an item named 'Other' is selected)        
        /// </summary>
        [CriticalStringLength(128, ErrorMessage = "Value cannot be more than 128 characters.")]
        public string UserEnteredValue { get; set; }
        
        public string PropertyName                 => _userEditableRefProperty.PropertyName;
        public string FriendlyName                 => _userEditableRefProperty.FriendlyName;
        public string SelectedItemXmlElementName   => _userEditableRefProperty.XmlElementName;
        /// <summary>
        /// The entered value's element name is the selected item's name with "other_" in front,
        /// e.g. "units" gives "other_units".
        /// </summary>
        public string UserEnteredValueXmlElementName => "other_" + _userEditableRefProperty.XmlElementName;

        /// <summary>
        /// True when the selected item is the 'Other' item
        /// </summary>
        private bool isOtherItem => SelectedRefModel != null && SelectedRefModel.IsOtherItem;

        /// <summary>
        /// A user entered value is required when the 'Other' item is selected, and not allowed otherwise
        /// </summary>
        public bool IsValid => (!isOtherItem && string.IsNullOrEmpty(UserEnteredValue)) || (isOtherItem && !string.IsNullOrEmpty(UserEnteredValue));

        /// <summary>
        /// The user entered value when the 'Other' item is selected, otherwise the name of the selected item
        /// </summary>
        public string EffectiveValue => isOtherItem ? UserEnteredValue : SelectedRefModel?.Name;

        #endregion

        #region GetXml and LoadXml relevant

        /// <summary>
        /// Gets the xml attributes that describe the selected items.  Should be used by GetXml() in extending classes
        /// </summary>
        /// <returns></returns>
        internal XElement GetSelectedRefItemElement()
        {
            // With nothing selected, the element is still written but holds an empty value.
            return new XElement(SelectedItemXmlElementName)
            {
                Value = SelectedRefModel?.Name ?? string.Empty
            };
        }

        /// <summary>
        /// Gets the xml element that describes the user entered value if it was defined.  Should be used by GetXml() in extending classes
        /// </summary>
        /// <returns></returns>
        internal XElement GetUserEnteredValueElement()
        {
            // An empty string is still written as an element; only null is left out.
            return UserEnteredValue != null ? new XElement(UserEnteredValueXmlElementName) { Value = UserEnteredValue } : null;
        }

        /// <summary>
        /// Gets all xml elements pertaining to this instance for export
        /// </summary>
        /// <returns></returns>
        internal List<XElement> GetXml()
        {
            var xElements = new List<XElement>();

            xElements.Add(GetSelectedRefItemElement());

            // The element is built twice; each call returns a new instance, and only the second
            // one is added.
            if (GetUserEnteredValueElement() != null) xElements.Add(GetUserEnteredValueElement());

            return xElements;
        }

        #endregion
    }
    
}
