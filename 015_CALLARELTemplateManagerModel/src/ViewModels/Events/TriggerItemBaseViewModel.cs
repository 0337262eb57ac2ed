/*
 * Shared base for trigger elements, holding the list of action IDs that a trigger starts.
 * Constructors fill that list either from Action elements under a TriggeredActions XML element or
 * from a TriggeredActions JSON array. Derived types call genTriggerElements to write the list back
 * under an Actions wrapper in their own XML. They can also change the icon by setting
 * _fontAwesomeIcon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using CALLAREL.Parsing;

namespace CALLAREL.TemplateManagerModel.ViewModels.Events
{
    /// <summary>
    /// Base ViewModel for event template triggers.     
    /// All triggers derive from this ViewModel and provide additional member for their own specific usage (derived class)
    /// This ViewModel should not be used directly
    /// </summary>
    public abstract class TriggerItemBaseViewModel : ElementItemBaseViewModel
    {
        public override string FontAwesomeIcon
        {
            // The icon comes from a protected field, so derived triggers can change it by setting
            // _fontAwesomeIcon rather than overriding the property.
            get { return _fontAwesomeIcon; }
        }

        public List<SelectionOption<Guid>> TriggeredActions { get; set; }

        protected string    _fontAwesomeIcon    = "fa fa-magic";

        public TriggerItemBaseViewModel()
        {
            this.TriggeredActions           = new List<SelectionOption<Guid>>();
        }

        public TriggerItemBaseViewModel(XElement xmlToLoad) : base(xmlToLoad)
        {
            this.TriggeredActions           = new List<SelectionOption<Guid>>();
            // Only the first TriggeredActions element is read, and its actions keep document
            // order. Each Action value must parse as a Guid, and DisplayOrder is left at its
            // default.
            XElement  triggeredActions      = xmlToLoad.Descendants("TriggeredActions").FirstOrDefault();
            if(triggeredActions != null)
            {
                _logger.Trace("Loading list of action elements to start for this trigger");
                foreach(XElement curAction in triggeredActions.Descendants("Action"))
                {
                    _logger.Trace("Adding action - {0}", curAction.Value);
                    this.TriggeredActions.Add(new SelectionOption<Guid>() { Item    = Guid.Parse(curAction.Value) });
                }
            }
        }

        public TriggerItemBaseViewModel(JToken jsonToLoad) : base(jsonToLoad)
        {
            // A blank Item becomes Guid.Empty, and DisplayOrder is not read from JSON.
            TriggeredActions                = jsonToLoad["TriggeredActions"].Select(curAction => new SelectionOption<Guid>()
                                                {
                                                    Item            = String.IsNullOrWhiteSpace(curAction["Item"].Value<string>()) ? Guid.Empty : Guid.Parse(curAction["Item"].Value<string>())
                                                }).ToList();
        }

        /// <summary>
        /// Generates the xml nodes common to all triggers supported by the CFE
        /// </summary>
        /// <returns></returns>
        protected XElement  genTriggerElements()
        {
            // Actions are written in list order with only their Guid, so DisplayOrder does not
            // appear in the XML.
            return new XElement("Actions",
                                    new XElement("TriggeredActions", TriggeredActions.Select( curAction => new XElement("Action", curAction.Item.ToString()) ).ToList())
                                );
        }
        
    }
}
