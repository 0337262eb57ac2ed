/*
 * Describes one released configuration for a ship, loading its stored configuration XML, release
 * delta and schema definition from the database only when first read. Each lazy property opens its
 * own callarelEntities context and finds the configuration_xml_release row by XmlReleaseID, so
 * that ID must be set before the first read. Assigning a property directly skips the lookup.
 */
using System;
using System.Xml.Linq;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CustomAttributes.Validation;
using CALLAREL.CFEModel.Infrastructure;
using System.Web.Mvc;

namespace CALLAREL.CFEModel.Models
{
    public class ConfigurationReleaseModel
    {
        private XDocument              _deviceConfigurationXml;
        private XDocument              _releaseDeltaXml;
        private bool                   _releaseDeltaHasBeenSet = false;
        private ConfigXmlSchemaDefModel _xmlSchemaDefinition;

        public Guid    XmlReleaseID         { get; set; }
        public int     ShipID               { get; set; }

        [CriticalStringLength(1024, ErrorMessage = "Description cannot be more than 1024 characters.")]
        [IncludeInSearch(false, "ReleaseDescription")]
        [AllowHtml]
        [AllowOnlyControlChar(null)]
        public virtual string ReleaseDescription { get; set; }

        public XDocument DeviceConfigurationXml
        {
            get
            {
                // Only a non-null result is cached, so when no release row exists every read
                // queries the database again.
                if (_deviceConfigurationXml != null) return _deviceConfigurationXml;

                using (var callarelEnt           = new callarelEntities())
                {
                    var configRelease       = callarelEnt.configuration_xml_release.Find(XmlReleaseID);
                    _deviceConfigurationXml = configRelease == null ? null : XDocument.Parse(configRelease.configuration_xml);
                }

                return _deviceConfigurationXml;
            }
            set { _deviceConfigurationXml = value; }
        }
        public DateTime ReleaseTimestamp { get; set; }
        public string ReleasedByUser { get; set; }
        public string AcqMachineName { get; set; }

        public XDocument ReleaseDeltaXml
        {
            get
            {
                // Uses a separate flag instead of a null check, so a missing row or an empty delta
                // is cached as null and not queried again.
                if (_releaseDeltaHasBeenSet) return _releaseDeltaXml;

                using (var callarelEnt           = new callarelEntities())
                {
                    var configRelease       = callarelEnt.configuration_xml_release.Find(XmlReleaseID);

                    if (configRelease == null)
                    {
                        _releaseDeltaXml = null;
                    }
                    else
                    {
                        _releaseDeltaXml = String.IsNullOrEmpty(configRelease.release_delta_xml) ? null : XDocument.Parse(configRelease.release_delta_xml);
                    }

                    _releaseDeltaHasBeenSet = true;
                }

                return _releaseDeltaXml;
            }

            set
            {
                // Setting the delta, even to null, marks it loaded so later reads return this
                // value without a lookup.
                _releaseDeltaXml = value;
                _releaseDeltaHasBeenSet = true;
            }
        }

        public ConfigXmlSchemaDefModel XmlSchemaDefinition
        {
            get
            {
                if (_xmlSchemaDefinition != null) return _xmlSchemaDefinition;

                using (var callarelEnt       = new callarelEntities())
                {
                    var configRelease   = callarelEnt.configuration_xml_release.Find(XmlReleaseID);

                    // Maps the row's schema-definition ID through the shared reference model's
                    // lookup; as with the device XML, a null result is not cached.
                    _xmlSchemaDefinition = configRelease == null ? null : ReferenceModel.Instance.ConfigXmlSchemaDefinitions[configRelease.config_xml_schema_def_id];
                }

                return _xmlSchemaDefinition;
            }

            set { _xmlSchemaDefinition = value; }
        }
    }
}
