using System;
using System.Runtime.CompilerServices;

namespace CALLAREL.CFEModel.Infrastructure
{
    /// <summary>
    /// This attribute is used for the ConfigModel.Properties dictionary.
    /// It describes whether each property of a ConfigModel of a FileModel is included within the engineers space and what its friendly name is.
    /// For FileModels all props are included by default, but may be preceded with this attribute so as to specify a friendly name.
    /// Setting a property to include will cause all child proerties of it to be included as well, since they need to be searchable as well.
    /// NOTE 8-30-2016 We want to eventually include some interface/nmea stuff but it could get REALLY messy as every potential
    ///     child property within every possible field value (that could be 100s of thousands) would get added to the dropdown.
    ///     And if multiple interface nmea concrete types share the same field exception field name, then the dropdown would get messy
    ///     as the user/developer would have to guess which one belongs to which nmea type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class IncludeInSearchAttribute : Attribute
    {
        private string _propFriendlyName;
        private bool _searchMarkedChildProperties = false;

        /// <summary>
        /// Builds the object.  Friendly name defaults to caller name.
        /// </summary>
        /// <param name="propFriendlyName"></param>
        public IncludeInSearchAttribute(bool searchMarkedChildProperties, [CallerMemberName] string propFriendlyName = null)
        {
            // When no name is passed, CallerMemberName fills in the name of the property the
            // attribute sits on.
            _propFriendlyName = propFriendlyName;
            _searchMarkedChildProperties = searchMarkedChildProperties;
        }

        /// <summary>
        /// Returns the friendly name for this attribute
        /// </summary>
        public string PropertyFriendlyName => _propFriendlyName;
        public bool SearchMarkedChildProperties => _searchMarkedChildProperties;
    }
}
