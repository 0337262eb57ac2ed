/*
 * Holds the shared settings of a message definition: display name, logging, delimiters,
 * termination character, UDP relay, polling and display order. Links to owners, data fields and
 * installed devices are read from the inherited Relationships list rather than stored. The
 * constructor resolves the XML element names once from the reference model, and GetXml and LoadXml
 * use those same names, so a definition written out has the shape that is read back in. Validate
 * runs the base checks first, then enforces rules that depend on several properties at once.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web.Mvc;
using System.Xml.Linq;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CustomAttributes.Validation;
using CALLAREL.CFEModel.Infrastructure;
using CALLAREL.CFEModel.Interfaces;

namespace CALLAREL.CFEModel.Models
{
    public abstract class MessageDefinitionModel : ConfigModel, IDisplayOrderedObject, IDisplayNameObject
    {
        #region Xml element names

        /// <summary>
        /// These names are set once in the constructor and never change, so the writer, the reader
        /// and subclasses all use one naming source.
        /// </summary>
        protected readonly string _propDisplayNameXmlElementName;
        protected readonly string _propDelimitersXmlElementName;
        protected readonly string _propLogFolderPathXmlElementName;
        protected readonly string _propIsEnabledXmlElementName;
        protected readonly string _propIsLoggedXmlElementName;
        protected readonly string _propTerminationCharacterXmlElementName;
        protected readonly string _propIsRelayViaUdpBroadcastXmlElementName;
        protected readonly string _propUdpBroadcastPortNoXmlElementName;
        protected readonly string _propPolledCommandPromptXmlElementName;
        protected readonly string _propPolledQueueOrderXmlElementName;
        protected readonly string _propDisplayOrderXmlElementName;

        #endregion

        #region Constructors

        protected MessageDefinitionModel()
        : base()
        {
            // Each lookup maps a property name of this class to its XML element name through the
            // reference model's table.
            _propDisplayNameXmlElementName = _referenceModel.PropertyNameToXmlElementName["DisplayName"].Name;
            _propDelimitersXmlElementName = _referenceModel.PropertyNameToXmlElementName["Delimiters"].Name;
            _propLogFolderPathXmlElementName = _referenceModel.PropertyNameToXmlElementName["LogFolderPath"].Name;
            _propIsEnabledXmlElementName = _referenceModel.PropertyNameToXmlElementName["IsEnabled"].Name;
            _propIsLoggedXmlElementName = _referenceModel.PropertyNameToXmlElementName["IsLogged"].Name;
            _propTerminationCharacterXmlElementName = _referenceModel.PropertyNameToXmlElementName["TerminationCharacter"].Name;
            _propIsRelayViaUdpBroadcastXmlElementName = _referenceModel.PropertyNameToXmlElementName["IsRelayViaUdpBroadcast"].Name;
            _propUdpBroadcastPortNoXmlElementName = _referenceModel.PropertyNameToXmlElementName["UdpBroadcastPortNo"].Name;
            _propPolledCommandPromptXmlElementName = _referenceModel.PropertyNameToXmlElementName["PolledCommandPrompt"].Name;
            _propPolledQueueOrderXmlElementName = _referenceModel.PropertyNameToXmlElementName["PolledQueueOrder"].Name;
            _propDisplayOrderXmlElementName = _referenceModel.PropertyNameToXmlElementName["DisplayOrder"].Name;
        }

        #endregion

        #region properties

        [CriticalRequired(ErrorMessage = "The Display Name is required.")]
        [CriticalStringLength(64, ErrorMessage = "Display Name cannot be more than 64 characters.")]
        [IncludeInSearchAttribute(false, "Display Name")]
        public virtual string DisplayName { get; set; }

        public string SensorIntName
        {
            get
            {
                // Returns the name of the first model that owns this definition, or null when
                // there is no OwnedBy relationship.
                return Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy)?.RelatedConfigModel.Name;
            }
        }

        public string InstPhysDeviceName
        {
            get
            {
                // Takes two hops: first the owning model if it is installable, then the model
                // currently installed in it if that is a PhysicalDeviceModel. Any missing link
                // yields null.
                var owner = Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy)?.RelatedConfigModel as IInstallableConfigModel;

                return (owner?.CurrentlyInstalledModel as PhysicalDeviceModel)?.Name;
            }
        }


        public virtual IEnumerable<DataFieldDefinitionModel> DataFieldDefinitions
        {
            get
            {
                // Includes fields this message owns directly and fields it depends on for
                // calculations. The as cast turns any other related type into null.
                var ddfs = Relationships.Where(r => r.Type == RelationshipType.Owner || r.Type == RelationshipType.CalculationDependency)
                                        .Select(r => r.RelatedConfigModel as DataFieldDefinitionModel);
                return ddfs.Where(m => m != null);  //exclude DataFieldDefinitionBoundaryValueModels
            }
        }

        public IEnumerable<AsciiCharacterModel> Delimiters { get; set; }

        [CriticalStringLength(1024, ErrorMessage = "Log Sub Folder Name cannot be more than 1024 characters.")]
        [IncludeInSearchAttribute(false, "Log Sub Folder Name")]
        public virtual string LogFolderPath { get; set; }

        public virtual bool IsEnabled { get; set; }

        /// <summary>
        /// Tri-state result. It is null when there are no relationships, no OwnedBy link, or an
        /// owner that is not a SensorInterfaceModel. Otherwise it is the owner's IsEnabled.
        /// </summary>
        public bool? IsEnabledOwner
        {
            get
            {
                // virtual MessageDefs have no relationship
                if (Relationships.Count == 0)
                    return null;
                
                var owner = Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy)?.RelatedConfigModel as SensorInterfaceModel;

                return owner?.IsEnabled;
            }
        }

        public virtual bool IsLogged { get; set; }

        public virtual AsciiCharacterModel TerminationCharacter { get; set; }

        public bool IsRelayViaUdpBroadcast { get; set; }

        [Range(0, 65535, ErrorMessage = "Port Number must be between 0 and 65535.")]
        [IncludeInSearchAttribute(false, "UDP Broadcast Port No.")]
        public int? UdpBroadcastPortNo { get; set; }

        
        /// <summary>
        /// A definition counts as polled when any of its owners is a PolledComInterfaceModel.
        /// Validate then requires a command prompt and a queue order.
        /// </summary>
        public bool IsPolled { get { return Relationships.Any(r => r.Type == RelationshipType.OwnedBy && r.RelatedConfigModel.ConfigModelType == ConcreteType.PolledComInterfaceModel); } }

        [CriticalStringLength(160, ErrorMessage = "Polled Command Prompt cannot be more than 160 characters.")]
        [IncludeInSearchAttribute(false, "Polled Command Prompt")]
        [AllowHtml]
        [AllowOnlyControlChar(null)]
        public virtual string PolledCommandPrompt { get; set; }

        [IncludeInSearchAttribute(false, "Polled Queue Order")]
        public virtual int? PolledQueueOrder { get; set; }

        public override short DisplayOrder { get; set; }

        #endregion

        #region methods

        public override void Validate(ModelStateDictionary modelState)
        {
            base.Validate(modelState);

            string propName = "";
            string validationMsg = "";

            // When IsEnabledAllOwners is false, only the base checks have run and every rule below
            // is skipped.
            if (!IsEnabledAllOwners)
                return;

            // one DataFieldDefinition must be present
            if (DataFieldDefinitions == null || !DataFieldDefinitions.Any())
            {
                propName = "DataFieldDefinitions";
                validationMsg = "Message Definition must have at least one Data Field Definition.";
                AddError(propName, validationMsg, ref modelState);
            }

            // at least one Delimiter must be present, unless FixedMessageDef
            if (!(this is FixedMessageDefModel))
            {
                if (Delimiters == null || !Delimiters.Any())
                {
                    propName = "Delimiters";
                    validationMsg = "At least one Delimiter must be set.";
                    AddError(propName, validationMsg, ref modelState);
                }
            }

            // The port is required only while relaying is on. Its 0 to 65535 range comes from the
            // Range attribute, not from this method.
            if (IsRelayViaUdpBroadcast)
            {
                propName = "UdpBroadcastPortNo";
                if (!UdpBroadcastPortNo.HasValue)
                {
                    validationMsg = "Message Definition is indicated as being relayed via UDP Broadcast.  A UDP Broadcast Port No. must be added.";
                    AddError(propName, validationMsg, ref modelState);
                }
            }

            // polled related
            if (IsPolled)
            {
                if (string.IsNullOrEmpty(PolledCommandPrompt))
                    AddError("PolledCommandPrompt", "A Polled Command Prompt must be entered for messages within Polled COM Interfaces", ref modelState);
                if (!PolledQueueOrder.HasValue)
                {
                    AddError("PolledQueueOrder", "A Polled queue Order must be entered for messages within Polled COM Interfaces", ref modelState);
                }
                else
                {
                    var owner = Relationships
                        .FirstOrDefault(r => r.Type == RelationshipType.OwnedBy && r.RelatedConfigModel.ConfigModelType == ConcreteType.PolledComInterfaceModel)
                        ?.RelatedConfigModel as SensorInterfaceModel;

                    if (owner != null)
                    {
                        // Collects the queue orders that occur more than once among all message
                        // definitions of the polled owner, ignoring unset ones. For example,
                        // orders 1, 2, 2, null, 3, 3 give the list 2, 3.
                        var qOrders = owner.MessageDefinitions.Select(md => md.PolledQueueOrder)
                                                              .Where(q => q.HasValue)
                                                              .GroupBy(o => o)
                                                              .Where(g => g.Count() > 1)
                                                              .Select(y => y.Key)
                                                              .ToList();

                        string dupQueueOrders = "";
                        foreach(var q in qOrders)
                        {
                            dupQueueOrders += q.ToString() + ", ";
                        }

                        if (dupQueueOrders.Length > 0)
                        {
                            // The trailing comma and space are cut off, so the example above reads
                            // "Duplicate values:  2, 3".
                            AddError("PolledQueueOrder", "Queue orders are not unique within the Sensor Interface.  Duplicate values:  " + dupQueueOrders.Substring(0, dupQueueOrders.Length - 2), ref modelState);
                        } 
                    }    
                }
            }

            var lowPortWarn = 10000;
            // This is a lifted comparison, so a null port compares as false. The warning appears
            // only for a set port below 10000, and it is a warning rather than an error.
            if (UdpBroadcastPortNo < lowPortWarn)
            {
                string validationWarning = "Ports lower than 10,000 are non-standard.";
                AddWarning("UdpBroadcastPortNo", validationWarning, "UDP Broadcast Port No.");
            }
        }

        public override XElement GetXml()
        {
            var msgDefElement = new XElement("message_definition");

            #region attribute

            msgDefElement.Add(new XAttribute("message_definition_id", ID));

            #endregion

            #region sub-elements

            msgDefElement.Add(new XElement(_propNameXmlElementName, Name));

            XmlHelpers.AddNullableElement(msgDefElement, _propDescriptionXmlElementName, Description, false);
            XmlHelpers.AddNullableElement(msgDefElement, _propCommentXmlElementName, Comment, false);
            XmlHelpers.AddNullableElement(msgDefElement, _propKeywordsXmlElementName, Keywords, false);

            // The message type text comes from the reference model's metadata for ConfigModelType,
            // not from a property of this model.
            msgDefElement.Add(new XElement("message_type", _referenceModel.ConcreteTypeMetadata[ConfigModelType].DbTypeName));

            msgDefElement.Add(new XElement(_propDisplayNameXmlElementName, DisplayName));

            if (Delimiters != null)
            {
                var delimsElement = new XElement(_propDelimitersXmlElementName);
                // Delimiters are written sorted by ID, each as its ASCII code, so the output does
                // not depend on list order. A null list writes no element, while an empty list
                // writes an empty one.
                foreach (var d in Delimiters.OrderBy(d => d.ID))
                {
                    delimsElement.Add(new XElement("delimiter_ascii_code", d.ID));
                }
                msgDefElement.Add(delimsElement);
            }

            XmlHelpers.AddNullableElement(msgDefElement, _propLogFolderPathXmlElementName, LogFolderPath, false);

            XmlHelpers.AddBooleanElement(msgDefElement, _propIsEnabledXmlElementName, IsEnabled);

            XmlHelpers.AddBooleanElement(msgDefElement, _propIsLoggedXmlElementName, IsLogged);

            if (TerminationCharacter != null)
            {
                // The termination character is wrapped in its own element holding its ASCII code,
                // which is the shape LoadXml reads back.
                msgDefElement.Add(new XElement(_propTerminationCharacterXmlElementName,
                                   new XElement("termination_char_ascii_code", TerminationCharacter.ID)));
            }

            XmlHelpers.AddBooleanElement(msgDefElement, _propIsRelayViaUdpBroadcastXmlElementName, IsRelayViaUdpBroadcast);
            XmlHelpers.AddNullableElement(msgDefElement, _propUdpBroadcastPortNoXmlElementName, UdpBroadcastPortNo, false);
            XmlHelpers.AddNullableElement(msgDefElement, _propPolledCommandPromptXmlElementName, PolledCommandPrompt, false);
            XmlHelpers.AddNullableElement(msgDefElement, _propPolledQueueOrderXmlElementName, PolledQueueOrder, false);

            msgDefElement.Add(new XElement(_propDisplayOrderXmlElementName, DisplayOrder));
            #endregion

            return msgDefElement;
        }

        public override void LoadXml(XElement xml)
        {
            // An element with any other name is ignored and leaves every property unchanged.
            if (xml.Name.LocalName != "message_definition")
                return;

            #region attribute

            ID = XmlHelpers.GetGuidValueFromAttribute(xml, "message_definition_id");
            #endregion

            #region sub-elements

            Description = XmlHelpers.GetNullableString(xml, _propDescriptionXmlElementName);
            Comment = XmlHelpers.GetNullableString(xml, _propCommentXmlElementName);
            Keywords = XmlHelpers.GetNullableString(xml, _propKeywordsXmlElementName);
            // The display name is read directly, so this element must exist. Element returns null
            // when it is absent, and reading Value then throws.
            DisplayName = xml.Element(_propDisplayNameXmlElementName).Value;
            LogFolderPath = XmlHelpers.GetNullableString(xml, _propLogFolderPathXmlElementName);

            IsEnabled = XmlHelpers.GetBooleanValue(xml, _propIsEnabledXmlElementName);

            IsLogged = XmlHelpers.GetBooleanValue(xml, _propIsLoggedXmlElementName);

            // The termination character and delimiters are assigned only when their elements
            // exist; otherwise the current values stay. Each code is parsed as a short and used as
            // a key into the reference model's ASCII characters.
            if(xml.Element(_propTerminationCharacterXmlElementName)!= null)
            {
                TerminationCharacter = _referenceModel.AsciiCharacters[short.Parse(xml.Element(_propTerminationCharacterXmlElementName).Element("termination_char_ascii_code").Value)];
            }

            if (xml.Element(_propDelimitersXmlElementName) != null)
            {
                Delimiters = xml.Element(_propDelimitersXmlElementName).Elements("delimiter_ascii_code").Select(d => _referenceModel.AsciiCharacters[short.Parse(d.Value)]).ToList();
            }

            IsRelayViaUdpBroadcast = XmlHelpers.GetBooleanValue(xml, _propIsRelayViaUdpBroadcastXmlElementName);
            UdpBroadcastPortNo = XmlHelpers.GetNullableInt32(xml, _propUdpBroadcastPortNoXmlElementName);
            PolledCommandPrompt = XmlHelpers.GetNullableString(xml, _propPolledCommandPromptXmlElementName);
            PolledQueueOrder = XmlHelpers.GetNullableInt32(xml, _propPolledQueueOrderXmlElementName);
            DisplayOrder = XmlHelpers.GetInt16Value(xml, _propDisplayOrderXmlElementName);

            #endregion
        }
        #endregion
    }
}
