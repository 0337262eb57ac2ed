/*
 * Models a meta item whose value is entered by hand, with a value type T of int, double or string
 * chosen by comparing typeof(T).Name. Settings are read either from XML attributes in LoadXml or
 * from JSON properties in the JSON constructor. ToXML writes them back under the same attribute
 * names LoadXml expects. Type-specific settings go through matching numeric or string branches.
 * Validate checks the option list, default value, numeric range or string length, and duplicates,
 * and adds its findings to the shared _errors list before handing over to base.Validate.
 */
using Newtonsoft.Json.Linq;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.TemplateManagerModel.Validation;
using CALLAREL.Validation;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Linq;

namespace CALLAREL.TemplateManagerModel.ViewModels.Events
{
    public class ManualMetaItemViewModel<T> : MetaItemViewModel, IManualMetaItemViewModel
    {
        #region Public properties

        public override string FontAwesomeIcon
        {
            get
            {
                return "fa fa-keyboard-o";
            }
        }

        public override MetaItemType ItemType
        {
            get
            {
                return MetaItemType.Manual;
            }
        }
        #endregion

        #region Bindable model properties
        [Display(Name="Selectable Options")]
        public List<SelectionOption<T>> SelectableOptions { get; set; }

        [Display(Name="Default Value")]
        public T DefaultValue { get; set; }

        [Display(Name="Editable?")]
        public bool IsEditable { get; set;}

        [Display(Name = "Restore Previous?")]
        public bool IsRestorePrevious { get; set; }

        [Display(Name="Internal Label")]
        public string InternalLabel { get; set; }

        [Display(Name = "Auto Increment?")]
        public bool IsAutoIncrement { get; set; }

        [Display(Name="Minimum Value")]
        public double MinValue { get; set; }

        [Display(Name = "Maximum Value")]
        public double MaxValue { get; set; } = 1000;

        [Display(Name = "Maximum Length")]
        public double MaxLength { get; set; }

        [Display(Name = "Display Width")]
        public int InputDisplayWidth { get; set; } = 180;
        /// <summary>
        /// Formats the width as a CSS pixel value, so the default of 180 becomes "180px".
        /// </summary>
        public string InputDisplayWidth_Bindable
        {
            get
            {
                return string.Format("{0}px", InputDisplayWidth);
            }
        }

        [Display(Name = "Number of Lines")]
        public int NumberOfLines { get; set; } = 1;
        #endregion

        #region Constructors

        public ManualMetaItemViewModel() : base()
        {
            this.SelectableOptions = new List<SelectionOption<T>>();
            // Only the parameterless constructor sets 50 here. The XML and JSON paths start from 0
            // and set MaxLength only for string items.
            this.MaxLength = 50;
        }

        public ManualMetaItemViewModel(XElement xmlToLoad)
            : base(xmlToLoad)
        {
            // LoadXml runs after the base constructor and replaces SelectableOptions with a fresh
            // list.
            this.LoadXml(xmlToLoad);
        }

        public ManualMetaItemViewModel(JToken jsonToLoad) : base(jsonToLoad)
        {
            // Load in the options
            this.SelectableOptions = jsonToLoad["SelectableOptions"]
                .Select(x => new SelectionOption<T>()
                {
                    DisplayOrder = x["DisplayOrder"].Value<int>(),
                    Item = x["Item"].Value<T>()
                })
                .ToList();
            // These keys are read directly, so a JSON object without them fails to load. Only the
            // string-specific keys below have fallbacks.
            this.IsEditable = jsonToLoad["IsEditable"].Value<bool>();
            this.IsRestorePrevious = jsonToLoad["IsRestorePrevious"].Value<bool>();
            var defaultLoad = jsonToLoad["DefaultValue"].Value<T>();
            // A null token result leaves DefaultValue at default(T): 0 for numbers, null for
            // strings.
            if (defaultLoad != null) this.DefaultValue = (T)Convert.ChangeType(defaultLoad, typeof(T));

            // The branch is picked by CLR type name. A T other than Int32, Double or String loads
            // none of the type-specific settings.
            if (typeof(T).Name == "Int32" || typeof(T).Name == "Double")
            {
                this._logger.Trace("Loading numeric specific settings from JSON");
                this.MinValue = jsonToLoad["MinValue"].Value<double>();
                this.MaxValue = jsonToLoad["MaxValue"].Value<double>();
                this.IsAutoIncrement = jsonToLoad["IsAutoIncrement"].Value<bool>();
                this.InternalLabel = jsonToLoad["InternalLabel"].Value<string>();
            }
            else if (typeof(T).Name == "String")
            {
                this._logger.Trace("Loading string specific settings from JSON");
                try
                {
                    // Each string setting is read in its own try block, so a missing or unreadable
                    // value falls back to the same defaults the property initializers use: 50, 180
                    // and 1.
                    this.MaxLength = jsonToLoad["MaxLength"].Value<double>();
                } catch
                {
                    this.MaxLength = 50;
                }

                try
                {
                    this.InputDisplayWidth = jsonToLoad["InputDisplayWidth"].Value<int>();
                } catch
                {
                    this.InputDisplayWidth = 180;
                }

                try
                {
                    this.NumberOfLines = jsonToLoad["NumberOfLines"].Value<int>();
                }
                catch
                {
                    this.NumberOfLines = 1;
                }
            }
            this._logger.Trace("Done loading manual meta item from XML");
        }
        #endregion

        #region Public methods

        public void LoadXml(XElement xmlToLoad)
        {
            // Resetting the list first means items loaded from XML never inherit options from an
            // earlier load.
            this.SelectableOptions = new List<SelectionOption<T>>();
            // Load in the options
            var options = xmlToLoad.Descendants("SelectableOptions")
                .FirstOrDefault();
            if (options != null)
            {
                this._logger.Trace("Loading list of selection options for Manual Meta Item");
                // Options are sorted by their display-order attribute before being added, so list
                // order matches display order whatever the document order is. An Option without
                // display-order makes the int cast throw.
                foreach(var curOption in options.Descendants("Option").OrderBy(mi => (int)mi.Attribute("display-order")))
                {
                    this._logger.Trace("Adding option - {0}", curOption.Value);
                    // An empty or whitespace element becomes default(T), so for an int item it
                    // becomes 0. Any other text is converted with Convert.ChangeType, which throws
                    // if the text does not fit T.
                    this.SelectableOptions.Add(new SelectionOption<T>() { DisplayOrder = (int)curOption.Attribute("display-order"), Item = (curOption.Value == null || string.IsNullOrWhiteSpace(curOption.Value.ToString()) ? default(T) : (T)Convert.ChangeType(curOption.Value, typeof(T))) });
                }
            }
            // editable, restore-previous and default-value are required: if one is missing,
            // Attribute returns null and reading .Value throws.
            this.IsEditable = bool.Parse(xmlToLoad.Attribute("editable").Value);
            this.IsRestorePrevious = bool.Parse(xmlToLoad.Attribute("restore-previous").Value);
            var defaultLoad = xmlToLoad.Attribute("default-value").Value;
            // A blank default-value, which ToXML writes for a null default, leaves DefaultValue
            // unchanged instead of converting an empty string.
            if (!string.IsNullOrWhiteSpace(defaultLoad)) this.DefaultValue = (T)Convert.ChangeType(defaultLoad, typeof(T));

            if (typeof(T).Name == "Int32" || typeof(T).Name == "Double")
            {
                this._logger.Trace("Loading numeric specific settings");
                // All four numeric attributes are required for int and double items, matching what
                // ToXML always writes for them.
                this.MinValue = double.Parse(xmlToLoad.Attribute("min-value").Value);
                this.MaxValue = double.Parse(xmlToLoad.Attribute("max-value").Value);
                this.IsAutoIncrement = bool.Parse(xmlToLoad.Attribute("auto-increment").Value);
                this.InternalLabel = xmlToLoad.Attribute("internal-label").Value;
            }
            else if (typeof(T).Name == "String")
            {
                this._logger.Trace("Loading string specific settings");
                this.MaxLength = double.Parse(xmlToLoad.Attribute("max-length").Value);
                // display-width and number-of-lines are optional, so if either is absent the
                // initializer value stays in place (180 or 1). max-length is required.
                if (xmlToLoad.Attribute("display-width") != null) this.InputDisplayWidth = int.Parse(xmlToLoad.Attribute("display-width").Value);
                if (xmlToLoad.Attribute("number-of-lines") != null) this.NumberOfLines = int.Parse(xmlToLoad.Attribute("number-of-lines").Value);
            }
            this._logger.Trace("Done loading manual meta item from XML");
        }
        #endregion

        #region Serialization methods

        protected override XElement ToXML()
        {
            this._logger.Trace("Serializing manual meta item {0} to XML", this.ID.ToString());

            var baseResult = base.ToXML();

            baseResult.Add(
                new XAttribute("restore-previous", this.IsRestorePrevious.ToString()),
                new XAttribute("default-value", this.DefaultValue == null ? "" : this.DefaultValue.ToString()),
                new XAttribute("editable", this.IsEditable.ToString())
            );
            if (typeof(T).Name == "String")
            {
                this._logger.Trace("Serializing string specific settings");
                baseResult.Add(
                    new XAttribute("data-type", "string"),
                    new XAttribute("max-length", this.MaxLength.ToString()),
                    new XAttribute("display-width", this.InputDisplayWidth.ToString()),
                    new XAttribute("number-of-lines", this.NumberOfLines.ToString())
                );
            }
            else
            {
                this._logger.Trace("Serializing numeric specific settings");
                // The else branch covers every T that is not String. Only Int32 and Double get a
                // data-type attribute, but every such T gets the numeric range attributes.
                if (typeof(T).Name == "Int32")
                {
                    baseResult.Add(new XAttribute("data-type", "int"));
                }
                else if (typeof(T).Name == "Double")
                {
                    baseResult.Add(new XAttribute("data-type", "double"));
                }
                baseResult.Add(
                        new XAttribute("min-value", this.MinValue.ToString()),
                        new XAttribute("max-value", this.MaxValue.ToString()),
                        new XAttribute("auto-increment", this.IsAutoIncrement.ToString()),
                        new XAttribute("internal-label", this.InternalLabel ?? "")
                    );
            }
            
            // The SelectableOptions element is written only when options exist. LoadXml treats a
            // missing element as an empty list, so both forms load the same way.
            if (this.SelectableOptions != null && this.SelectableOptions.Count() > 0)
            {
                baseResult.Add(
                    new XElement("SelectableOptions", this.SelectableOptions
                        .Select(curOption => new XElement("Option",
                            new XAttribute("display-order", curOption.DisplayOrder.ToString()),
                            curOption.Item == null ? "" : curOption.Item.ToString()))
                        .ToList()));
            }

            this._logger.Trace("Done serializing manual meta item {0}", this.ID.ToString());

            return baseResult;
        }
        #endregion

        #region Validation

        public override List<EventTemplateValidationError> Validate()
        {
            // An item that cannot be edited and has no options can change only through the editor
            // or an action. This is reported but, as the resolutions say, may be left as is.
            if (this.SelectableOptions.Count() == 0 && !this.IsEditable)
            {
                this._errors.Add(new EventTemplateValidationError(this, "IsEditable")
                {
                    ErrorMessage = string.Format("{0} is not editable and has no selection options", this.DisplayNameForValidation),
                    Resolutions = new string[] { "If you want this value to ONLY be changeable via this template editor or an action sequence then you can ignore this warning", "If you want user to be able to change at runtime click editable", "Provide some selection options for the user to choose from" },
                    FriendlyName = "MetaItem"
                });
            }

            // Applies only when options exist. It flags a default that is null or blank, or one
            // that equals no option. For example, options 1 and 2 with default 3 are flagged. For
            // int items, the default 0 counts as set, so it must be one of the options.
            if (this.SelectableOptions.Count() != 0 && 
                (!(this.DefaultValue != null &&
                !string.IsNullOrWhiteSpace(this.DefaultValue.ToString())) ||
                !this.SelectableOptions.Any(curOp => curOp.Item.Equals(this.DefaultValue))))
            {
                this._errors.Add(new EventTemplateValidationError(this, "DefaultValue")
                {
                    ErrorMessage = string.Format("{0} has a default value which is not in the list of selection options", this.DisplayNameForValidation),
                    Resolutions = new string[] { "Add default value to selection options list", "Change default value to one which is already in selection options list" },
                    FriendlyName = "MetaItem"
                });
            }

            // If this is an int or a double then its min-max need to make sense
            if (typeof(T).Name == "Int32" || typeof(T).Name == "Double")
            {
                // Equal bounds are also rejected. For example, min 10 and max 10 is an error.
                if (this.MinValue >= this.MaxValue)
                {
                    this._errors.Add(new EventTemplateValidationError(this, errorLevel: ErrorLevel.Error)
                    {
                        ErrorMessage = string.Format("{0} has an invalid min-max range.", this.DisplayNameForValidation),
                        Resolutions = new string[] { "Increase the max value to be higher than it's min", "Decrease the min to be lower than it's max" },
                        FriendlyName = "Min / Max limits"
                    });
                }

                // If it's got a default it needs to be within min-max
                var doubleDefault = (double)Convert.ChangeType(this.DefaultValue, typeof(double));
                // The default is always range-checked, even if never set explicitly. With min 5,
                // an unset int default of 0 reports an error.
                if (doubleDefault < this.MinValue || doubleDefault > this.MaxValue)
                {
                    this._errors.Add(new EventTemplateValidationError(this, "DefaultValue", ErrorLevel.Error)
                    {
                        ErrorMessage = string.Format("{0} has a default value which is outside it's min-max range.", this.DisplayNameForValidation),
                        Resolutions = new string[] { "Modify min-max range to include default value", "Change default value to be within existing min-max range" }
                    });
                }

                // If it's got a selectable option it needs to be within min-max
                foreach(var curOption in this.SelectableOptions)
                {
                    // Each option is converted to double and checked on its own. An option outside
                    // the range adds its own error, so two bad options add two errors.
                    var doubleItem = (double)Convert.ChangeType(curOption.Item, typeof(double));
                    if (doubleItem < this.MinValue || doubleItem > this.MaxValue)
                    {
                        this._errors.Add(new EventTemplateValidationError(this, "Min-Max Range", ErrorLevel.Error)
                        {
                            ErrorMessage = string.Format("{0} has a selection option '{1}' which is outside it's min-max range", this.DisplayNameForValidation, curOption.ToString()),
                            Resolutions = new string[] { "Modify min-max range to include selection option", "Change selection option value to be within existing min-max range" }
                        });
                    }
                }
            }
            // If this is a string then the default and selectable options need to be less than the max length
            else if (typeof(T).Name == "String")
            {
                // The check fails only when the length is strictly greater than MaxLength. With
                // MaxLength 50, a 50-character default passes and a 51-character default fails.
                if (this.DefaultValue != null && 
                    this.DefaultValue.ToString().Length > this.MaxLength)
                {
                    this._errors.Add(new EventTemplateValidationError(this, "DefaultValue", ErrorLevel.Error)
                    {
                        ErrorMessage = string.Format("{0} has a default value which is longer than the Max Length setting.", this.DisplayNameForValidation),
                        Resolutions = new string[] { "Modify max length to be larger than the default value", "Change default value to be within existing max length limit" }
                    });
                }

                // If it's got a selectable option it needs to be within the max length
                foreach (var curOption in this.SelectableOptions.Where(co => co.Item != null && co.Item.ToString().Length > this.MaxLength))
                {
                    this._errors.Add(new EventTemplateValidationError(this, "MaxLength", ErrorLevel.Error)
                    {
                        ErrorMessage = string.Format("{0} has a selection option '{1}' which is larger than the maximum specified length", this.DisplayNameForValidation, curOption.Item.ToString()),
                        Resolutions = new string[] { "Modify max length to be larger than the length of the largest selection option", "Reduce the larger selection options values to be within existing max length limit" }
                    });
                }
            }

            // Also make sure there are no duplicate selection options
            foreach(var curSet in this.SelectableOptions.GroupBy(curSO => curSO))
            {
                if (curSet.Count() > 1)
                {
                    this._errors.Add(new EventTemplateValidationError(this, "SelectableOptions", ErrorLevel.Error)
                    {
                        ErrorMessage = string.Format("{0} has the selection option '{1}' multiple times", this.DisplayNameForValidation, curSet.Key.Item.ToString()),
                        Resolutions = new string[] { "Remove all redundant occurrences of this option so there's only 1 in the list" }
                    });
                }
            }

            // The errors added above go into the _errors field. The value returned is whatever
            // base.Validate produces.
            return base.Validate();
        }

        public override List<EventTemplateValidationError> ValidateEventItem(EventTemplate container)
        {
            // The base result is discarded. No template-level checks are added for manual items,
            // so the accumulated _errors list is returned.
            base.ValidateEventItem(container);

            return this._errors;
        }

        public override string ToString()
        {
            // Adds the CLR type name, so an int item gives "ManualMetaItemInt32".
            return "ManualMetaItem" + typeof(T).Name;
        }
        #endregion
    }
}
