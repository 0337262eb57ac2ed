/*
 * Assembles the whole device configuration into one XML document. Config models are kept in a
 * dictionary keyed by ID, and GetDeviceConfigurationXml walks down from the top-level ones through
 * their Owner relationships. Sensor interface trees are written first, each with its message
 * definitions, their data fields and its installation history. Physical device trees follow, with
 * images and nested child devices added by the recursive addImagesAndChildren. Ship must be set
 * before export, because its ship code is read for a root attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CALLAREL.CFEModel.Interfaces;

namespace CALLAREL.CFEModel.Models
{
    public class DeviceConfigurationModel
    {
        #region Object Life Cycle

        /// <summary>
        /// Starts with empty model dictionaries and no configuration delta. CallarelFileModels is
        /// not created here and stays null until it is assigned.
        /// </summary>
        public DeviceConfigurationModel()
        {
            ConfigModels = new Dictionary<Guid, ConfigModel>();
            DeviceInstallationModels = new Dictionary<Guid, DeviceInstallationModel>();
            ConfigurationDelta = null;
        }
        #endregion

        #region Properties

        public ShipModel Ship { get; set; }
        public Dictionary<Guid, ConfigModel> ConfigModels { get; set; }
        public Dictionary<Guid, DeviceInstallationModel> DeviceInstallationModels { get; set; }
        public Dictionary<Guid, CallarelFileModel> CallarelFileModels { get; set; }
        
        //top level models are physical devices and sensor interfaces.  
        //All other models are included somewhere beneath these two types of models
        public IEnumerable<ConfigModel> TopLevelModels
        {
            get
            {
                // A model counts as top level when none of its relationships has type OwnedBy, so
                // a model that owns others but is owned by none still qualifies. The query is
                // deferred, so each enumeration reads ConfigModels again.
                return ConfigModels.Values.Where(m => !m.Relationships.Select(r => r.Type).Contains(RelationshipType.OwnedBy));
            }
        }

        public string DatabaseVersionNumber { get; set; }
        public Guid? XmlReleaseID { get; set; }
        public DateTime? ReleaseTimestamp { get; set; }
        public ConfigurationDeltaModel ConfigurationDelta { get; set; }


        #endregion

        #region Methods

        /// <summary>
        /// Builds a new document on each call. creation_date is the current UTC time, so two calls
        /// on the same data give different output.
        /// </summary>
        public XDocument GetDeviceConfigurationXml()
        {
            var doc = new XDocument();
            var deviceConfigEl = new XElement("device_configuration",
                                                new XAttribute("ship_code", Ship.ShipCode),
                                                new XAttribute("creation_date", XmlHelpers.GetXmlDateTimeString(DateTime.UtcNow)),
                                                new XAttribute("application_version", ReferenceModel.Instance.ApplicationVersionNumber),
                                                new XAttribute("database_version", DatabaseVersionNumber),
                                                new XAttribute("xml_version", ReferenceModel.Instance.DeviceConfigXmlVersionNumber)
                                                );
            // The release ID and timestamp are written as attributes only when they are set, so an
            // unreleased configuration carries neither.
            if (XmlReleaseID.HasValue)
                deviceConfigEl.Add(new XAttribute("xml_release_id", XmlReleaseID));
            if (ReleaseTimestamp.HasValue)
                deviceConfigEl.Add(new XAttribute("release_timestamp", XmlHelpers.GetXmlDateTimeString(ReleaseTimestamp.Value)));

            // Only sensor interfaces are taken here. Physical devices are picked up in a second
            // pass further down, so sensor interface elements come first under the root.
            var topSensorIntModels = TopLevelModels.Where(m => m is SensorInterfaceModel).ToList();

            //create config xml for SIM header, then create xml for each message
            //definition under that sim, and also create xml for each data field definition
            //associated with each message def.  
            foreach (ConfigModel topSimModel in topSensorIntModels)
            {
                XElement topSimEl = topSimModel.GetXml();

                // Messages come from Owner relationships and are sorted by the relationship's
                // DisplayOrder. For example, orders 2, 0 and 1 give elements in the order 0, 1, 2.
                var msgModels = from r in topSimModel.Relationships
                                where r.Type == RelationshipType.Owner && r.RelatedConfigModel is MessageDefinitionModel
                                orderby r.DisplayOrder
                                select r.RelatedConfigModel;

                foreach (ConfigModel msgModel in msgModels)
                {
                    XElement msgEl = msgModel.GetXml();
                    
                    // Derived message definitions are written without data field children, even if
                    // they hold Owner relationships to data fields.
                    if (! (msgModel is DerivedMessageDefModel))
                    {
                        var fieldModels = from r1 in msgModel.Relationships
                                          where r1.Type == RelationshipType.Owner && r1.RelatedConfigModel is DataFieldDefinitionModel
                                          orderby r1.DisplayOrder
                                          select r1.RelatedConfigModel;
                        foreach (ConfigModel fieldModel in fieldModels)
                        {
                            msgEl.Add(fieldModel.GetXml());
                        }
                    }

                    topSimEl.Add(msgEl);
                }

                // add device installations to the parent sensor interface
                if (topSimModel is IInstallableConfigModel)
                {
                    // Installations are appended after all message elements and sorted by
                    // InstallationDate, earliest first.
                    foreach (var installation in (topSimModel as IInstallableConfigModel).InstallationHistory.OrderBy(i => i.InstallationDate))
                    {
                        topSimEl.Add(installation.GetXml());
                    }
                }

                deviceConfigEl.Add(topSimEl);
            }

            //do the same as above, but for physical devices.  Physical device images
            //and child physical device models are contained within the physcial device
            //xml.
            var topPhysDevModels = TopLevelModels.Where(m => m is PhysicalDeviceModel).ToList();
            foreach (ConfigModel topModel in topPhysDevModels)
            {
                XElement topEl = topModel.GetXml();
                // Images and nested child devices are added to topEl in place before topEl is
                // attached to the root.
                addImagesAndChildren(topModel as PhysicalDeviceModel, ref topEl);

                deviceConfigEl.Add(topEl);
            }


            doc.Add(deviceConfigEl);
            return doc;
        }

        //same as code in if in getDeviceConfigurationXml above, but recursive
        //to get all children 
        private void addImagesAndChildren(PhysicalDeviceModel pdModel, ref XElement pdElement)
        {
            // Images are added before child devices, so inside each device element the image
            // elements come before the child device elements.
            var imageModels = from r in pdModel.Relationships
                              where r.Type == RelationshipType.Owner && r.RelatedConfigModel is DeviceImageModel
                              orderby r.DisplayOrder
                              select r.RelatedConfigModel;

            foreach (ConfigModel imageModel in imageModels)
            {
                pdElement.Add(imageModel.GetXml());
            }

            // Owner relationships between physical devices must form a tree. The recursion keeps
            // no depth limit or visited set, so an ownership cycle would not end.
            var childModels = from r in pdModel.Relationships
                              where r.Type == RelationshipType.Owner && r.RelatedConfigModel is PhysicalDeviceModel
                              orderby r.DisplayOrder
                              select r.RelatedConfigModel;
            // The where clause admits only PhysicalDeviceModel instances, so the typed foreach
            // cast holds.
            foreach (PhysicalDeviceModel childModel in childModels)
            {
                XElement childEl = childModel.GetXml();
                // Depth-first: a child's whole subtree is built before the child element is
                // attached to its parent.
                addImagesAndChildren(childModel, ref childEl);
                pdElement.Add(childEl);
            }
        }

		#endregion
	}
}
