/*
 * Records the change between a starting and an ending release. Modified models are keyed by Guid,
 * and added and deleted models are held as sets of Guids. GetXml writes the two release ids as
 * attributes followed by three container elements, and LoadXml reads the same shape back, adding
 * to the existing collections rather than replacing them. Both constructors create empty
 * collections first, so LoadXml can run directly after construction.
 */
using System;
using System.Collections.Generic;
using CALLAREL.CFEModel.Interfaces;
using System.Xml.Linq;

namespace CALLAREL.CFEModel.Models
{
    public class ConfigurationDeltaModel : IXmlObject
    {
        public ConfigurationDeltaModel()
        {
            // On a fresh instance, GetXml writes three empty container elements.
            ModifiedConfigModels = new Dictionary<Guid, ModifiedConfigModel>();
            AddedConfigModels = new HashSet<Guid>();
            DeletedConfigModels = new HashSet<Guid>();
        }

        public ConfigurationDeltaModel(System.Xml.Linq.XDocument releaseDeltaXml)
            : this()
        {
            // Document on an XDocument is the document itself, so this loads from its root
            // element. A document without a root fails here.
            LoadXml(releaseDeltaXml.Document.Root);
        }

        #region IDeltaModel Members

        public Guid StartingReleaseID { get; set; }

        public Guid EndingReleaseID { get; set; }

        public Dictionary<Guid, ModifiedConfigModel> ModifiedConfigModels { get; set; }

        public HashSet<Guid> AddedConfigModels { get; set; }

        public HashSet<Guid> DeletedConfigModels { get; set; }

        #endregion // IDeltaModel Members

        #region IXmlSerializable Members related methods

        public XElement GetXml()
        {
            XElement configurationDelta = new XElement("configuration_delta");

            configurationDelta.Add(new XAttribute("starting_release_id", StartingReleaseID));
            configurationDelta.Add(new XAttribute("ending_release_id", EndingReleaseID));

            #region modified configuration objects

            XElement modifiedConfigModels = new XElement("modified_config_models");

            // Each modified model writes its own element. Dictionary keys are not written
            // separately; LoadXml rebuilds them from each model's ModelID.
            foreach (ModifiedConfigModel modifiedConfigModel in ModifiedConfigModels.Values)
            {
                modifiedConfigModels.Add(modifiedConfigModel.GetXml());
            }

            configurationDelta.Add(modifiedConfigModels);

            #endregion // modified configuration objects

            #region  added configuration objects

            XElement addedConfigModels = new XElement("added_config_models");

            // The set allows no duplicate ids, and its iteration order decides the order of the
            // written elements.
            foreach (Guid addedConfigModel in AddedConfigModels)
            {
                XElement addedConfigModelXml = new XElement("added_config_model");
                addedConfigModelXml.Add(new XAttribute("model_id", addedConfigModel));

                addedConfigModels.Add(addedConfigModelXml);
            }

            configurationDelta.Add(addedConfigModels);

            #endregion // added configuration objects

            #region deleted configuration objects

            XElement deletedConfigModels = new XElement("deleted_config_models");

            foreach (Guid deletedConfigModel in DeletedConfigModels)
            {
                XElement deletedConfigModelXml = new XElement("deleted_config_model");
                deletedConfigModelXml.Add(new XAttribute("model_id", deletedConfigModel));

                deletedConfigModels.Add(deletedConfigModelXml);
            }

            configurationDelta.Add(deletedConfigModels);

            #endregion // deleted configuration objects

            return configurationDelta;
        }

        public void LoadXml(XElement xml)
        {
            // A missing attribute throws a null reference error, and text that is not a Guid makes
            // Parse throw FormatException.
            StartingReleaseID = Guid.Parse(xml.Attribute("starting_release_id").Value);
            EndingReleaseID = Guid.Parse(xml.Attribute("ending_release_id").Value);

            #region load modified configuration objects

            // All three container elements must be present, or Element returns null and this
            // throws. An empty container simply adds nothing.
            IEnumerable<XElement> modifiedConfigModels =
                xml.Element("modified_config_models").Elements("modified_config_model");

            foreach (XElement modifiedConfigModelXml in modifiedConfigModels)
            {
                ModifiedConfigModel modifiedConfigModel = new ModifiedConfigModel();
                modifiedConfigModel.LoadXml(modifiedConfigModelXml);

                // Dictionary.Add throws ArgumentException when two entries share a ModelID,
                // including one already loaded by an earlier call.
                this.ModifiedConfigModels.Add(modifiedConfigModel.ModelID, modifiedConfigModel);
            }

            #endregion // load modified configuration objects

            #region load added configuration objects

            IEnumerable<XElement> addedConfigModels =
                xml.Element("added_config_models").Elements("added_config_model");

            foreach (XElement addedModelXml in addedConfigModels)
            {
                // HashSet.Add silently ignores a repeated id, unlike the dictionary above.
                this.AddedConfigModels.Add(Guid.Parse(addedModelXml.Attribute("model_id").Value));
            }

            #endregion // load added configuration objects

            #region load deleted configuration objects

            IEnumerable<XElement> deletedConfigModels =
                xml.Element("deleted_config_models").Elements("deleted_config_model");

            foreach (XElement deletedModelXml in deletedConfigModels)
            {
                this.DeletedConfigModels.Add(Guid.Parse(deletedModelXml.Attribute("model_id").Value));
            }

            #endregion // load deleted configuration objects
        }

        /// <summary>
        /// Parses the text first, so malformed XML throws XmlException before any property changes,
        /// then delegates to the element overload.
        /// </summary>
        public void LoadXml(string xml)
        {
            LoadXml(XElement.Parse(xml));
        }

        #endregion // IXmlSerializable Members related methods

    }
}
