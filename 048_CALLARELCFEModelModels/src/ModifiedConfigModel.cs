/*
 * Records the changes made to one config model, identified by ModelID, and converts them to and
 * from a modified_config_model XML element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CALLAREL.CFEModel.Interfaces;

namespace CALLAREL.CFEModel.Models
{
    public class ModifiedConfigModel : IXmlObject
    {
        #region get/set
        public Guid ModelID { get; set; }
        public List<ConfigModelChange> ChangesMade { get; set; }
        /// <summary>
        /// True when any change has IsAcqBreaking set. An empty list gives false.
        /// </summary>
        public bool HasAcqBreakingChange => ChangesMade.Any(c => c.IsAcqBreaking);
        #endregion

        #region object life cycle
        public ModifiedConfigModel()
        {
            ChangesMade = new List<ConfigModelChange>();
        }
        #endregion

        #region Load/Get XMl

        public XElement GetXml()
        {
            XElement changesEl = new XElement("modified_config_model");

            changesEl.Add(new XAttribute("model_id", ModelID));

            foreach (ConfigModelChange change in ChangesMade)
            {
                changesEl.Add(change.GetXml());
            }

            return changesEl;
        }

        public void LoadXml(XElement xml)
        {
            // The model_id attribute is required. A missing attribute or a malformed GUID throws.
            ModelID = Guid.Parse(xml.Attribute("model_id").Value);

            // Loaded changes are appended to ChangesMade without clearing it first, so loading
            // twice into one instance duplicates the entries.
            foreach (XElement changeEl in xml.Elements("change"))
            {
                ConfigModelChange changeModel = new ConfigModelChange();
                changeModel.LoadXml(changeEl);
                ChangesMade.Add(changeModel);
            }
        }

        public void LoadXml(string xml)
        {
            this.LoadXml(XElement.Parse(xml));
        }

        #endregion

    }
}
