/*
 * Defines the categories that group event-template elements and the abstract base behind each
 * element item. An ElementCategoryViewModel holds a list of items under one ElementCategory value.
 * ElementItemBaseViewModel holds an item's identity, label, label position, display order and UI
 * attributes and can be built empty, from XML or from JSON; derived classes supply an icon name
 * and their XML through ToXML, using genBaseAttributes for the common attributes that LoadXml
 * reads back. Validation adds a warning when the label is blank.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Linq;
using System.Linq;
using Newtonsoft.Json.Linq;
using CALLAREL.Extensions;
using NLog;
using CALLAREL.TemplateManagerModel.Validation;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.Validation;
using System.ComponentModel.DataAnnotations.Schema;

namespace CALLAREL.TemplateManagerModel.ViewModels.Events
{
    public class ElementCategoryViewModel
    {
        public enum ElementCategory { MetaItems, ManualTriggers, Outputs, AutoTriggers, Actions, Timers, ProgressBars, Labels, Images, WebHook,Alarms };
        private ElementCategory _category;
        public string DisplayName { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsSelected { get; set; }
        /// <summary>
        /// Setting Category overwrites DisplayName with the enum name passed through ExpandString,
        /// so a custom DisplayName must be assigned after Category to survive.
        /// </summary>
        public ElementCategory Category {
            get
            {
                return _category;
            }
            set
            {
                _category = value;
                DisplayName = Category.ToString().ExpandString();
            }
        }
        public bool IsCopyable { get; set; }
        public List<IElementItemViewModel> Items { get; set; }
        public ElementCategoryViewModel()
        {
            Items = new List<IElementItemViewModel>();
            IsSelected = false;
        }
    }

    public abstract class ElementItemBaseViewModel : EventTemplateItemValidator, IElementItemViewModel, IXmlObject
    {
       
        public abstract string FontAwesomeIcon { get; }

        protected abstract XElement ToXML();

        public Guid ID { get; set; }

        [Display(Name = "Label")]
        public string Name { get; set; }
        /// <summary>
        /// A blank or whitespace name gives "' - UNNAMED - '"; a name of Alarm gives "'Alarm'".
        /// </summary>
        protected string DisplayNameForValidation
        {
            get
            {
                return string.Format("'{0}'", string.IsNullOrWhiteSpace(Name) ? " - UNNAMED - " : Name);
            }
        }
        public bool IsSelectedItem { get; set; }
        public bool ShowLabelPosition { get; set; }
        public enum LabelAlignment {Default, Top, Right, Bottom, Hidden };
        public LabelAlignment NamePosition { get; set; }
        [Display(Name = "Label Position")]
        public string NamePosition_AsString {
            get { return this.NamePosition.ToString(); }
            set { this.NamePosition = (LabelAlignment)Enum.Parse(typeof(LabelAlignment), value); }
        }
        public int DisplayOrder { get; set; }

        [Display(Name = "UI Attributes")]
        public UIInfo UIAttributes { get; set; } //background color, foreground color, font size (just here)

        /// <summary>
        /// Names come in declaration order: Default, Top, Right, Bottom, Hidden.
        /// </summary>
        public string[] LabelAlignmentOptions
        {
            get
            {
                return Enum.GetNames(typeof(LabelAlignment));
            }
        }

        public string ToStringProp
        {
            get
            {
                return this.ToString();
            }
        }
        public string ToStringExpanded
        {
            get
            {
                return ToStringProp.ExpandString(); ;
            }
        }
        protected NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Starts with no custom colors and a 1.0 em font size.
        /// </summary>
        public ElementItemBaseViewModel()
        {
            UIAttributes = new UIInfo() { BackgroundColor_HEX = null
                                        , ForegroundColor_HEX = null
                                        , FontSize_em = 1.0f };
            ShowLabelPosition = true;
        }
        /// <summary>
        /// UIAttributes is not preset here; LoadXml assigns it in both of its branches.
        /// </summary>
        public ElementItemBaseViewModel(XElement xmlToLoad)
        {
            ShowLabelPosition = true;
            LoadXml(xmlToLoad);
        }
        /// <summary>
        /// Expects the keys DisplayOrder, ID, Name, NamePosition_AsString and UIAttributes. Unlike
        /// LoadXml, the NamePosition parse here is case-sensitive and has no legacy "Left" mapping.
        /// </summary>
        public ElementItemBaseViewModel(JToken jsonToLoad)
        {
            DisplayOrder = jsonToLoad["DisplayOrder"].Value<int>();
            ID = Guid.Parse(jsonToLoad["ID"].Value<string>());
            Name = jsonToLoad["Name"].Value<string>();
            NamePosition = (LabelAlignment)Enum.Parse(typeof(LabelAlignment), jsonToLoad["NamePosition_AsString"].Value<string>());
            UIAttributes = new UIInfo(jsonToLoad["UIAttributes"]);

            ShowLabelPosition = true;
        }

        /// <summary>
        /// Drops "ViewModel" from the type name, for example a type named TimerItemViewModel gives
        /// "TimerItem".
        /// </summary>
        public override string ToString()
        {
            return this.GetType().Name.Replace("ViewModel", "");
        }
        /// <summary>
        /// Writes the four attributes LoadXml requires; a null Name is written as an empty string,
        /// so it reads back as "" rather than null.
        /// </summary>
        protected XAttribute[] genBaseAttributes()
        {
            return new XAttribute[] {
                    new XAttribute("id", ID.ToString()),
                    new XAttribute("name", Name ?? string.Empty),
                    new XAttribute("name-position", NamePosition.ToString()),
                    new XAttribute("display-order", DisplayOrder.ToString())
                    };
        }
        public XElement GetXml() { return ToXML(); }
        public void LoadXml(XElement xmlToLoad)
        {
            // Each of the four attributes must exist: XElement.Attribute returns null for a
            // missing one and reading .Value then throws.
            this.DisplayOrder = int.Parse(xmlToLoad.Attribute("display-order").Value);
            this.ID = Guid.Parse(xmlToLoad.Attribute("id").Value);
            this.Name = xmlToLoad.Attribute("name").Value;
            //REpair the default alignment value
            if (xmlToLoad.Attribute("name-position").Value == "Left") //From VM1 switch to default name
                xmlToLoad.Attribute("name-position").Value = "Default";
            // Case-insensitive, so "top" and "Top" both map to Top; any other unknown name throws.
            this.NamePosition = (LabelAlignment)Enum.Parse(typeof(LabelAlignment), xmlToLoad.Attribute("name-position").Value, true);
            if (xmlToLoad.Element("UIAttributes") != null)
                this.UIAttributes = new UIInfo(xmlToLoad.Element("UIAttributes"));
            else
                this.UIAttributes = new UIInfo() { IsCustomizable = false };

        }
        public void LoadXml(string xml)
        {
            this.LoadXml(XElement.Parse(xml));
        }
        /// <summary>
        /// After the base check, adds a warning (not an error) to the inherited _errors list when
        /// the name is blank and returns that list. The message uses the type name without
        /// "ItemViewModel", so a type named TimerItemViewModel reports "Timer element has no label
        /// / name".
        /// </summary>
        public override List<EventTemplateValidationError> ValidateEventItem(EventTemplate container)
        {
            base.ValidateEventItem(container);
            if (string.IsNullOrWhiteSpace(Name))
            {
                string itemName = this.GetType().Name;
                if (itemName.Contains("ItemViewModel"))
                    itemName = itemName.Replace("ItemViewModel", "");

                _errors.Add(new EventTemplateValidationError(this, "Name", ErrorLevel.WARNING, null)
                {
                    ErrorMessage = string.Format("{0} element has no label / name",itemName),
                    Resolutions = new string[] { "Fill in the Name field to add a descriptive label for the element" },
                });
            }
            return _errors;
        }
    }

}
