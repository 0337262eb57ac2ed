/*
 * Describes a date/time meta item of an event template that stores no settings beyond its base
 * class. Loading from XML or JSON and writing XML all defer to MetaItemViewModel and only add
 * trace logging. Its one extra rule is in ValidateEventItem, which checks whether any action in
 * the containing template can ever change this item's value.
 */
using Newtonsoft.Json.Linq;
using CALLAREL.TemplateManagerModel.Validation;
using CALLAREL.Validation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CALLAREL.TemplateManagerModel.ViewModels.Events
{
    public class DateTimeMetaItemViewModel : MetaItemViewModel
    {
        #region Constructors

        public DateTimeMetaItemViewModel() : base() { }

        public DateTimeMetaItemViewModel(XElement xmlToLoad)
            : base(xmlToLoad)
        {
            // LoadXml only logs, so every setting read from the XML comes from the base
            // constructor.
            this.LoadXml(xmlToLoad);
        }

        public DateTimeMetaItemViewModel(JToken jsonToLoad) : base(jsonToLoad)
        {
            this._logger.Trace("Done loading date time meta item from JSON");
        }

        #endregion

        #region Public properties

        public override string FontAwesomeIcon
        {
            get
            {
                return "fa fa-clock-o";
            }
        }

        public override MetaItemType ItemType
        {
            get
            {
                return MetaItemType.DateTime;
            }
        }

        #endregion

        #region Public methods

        public void LoadXml(XElement xmlToLoad)
        {
            this._logger.Trace("Done loading date time meta item from XML");
        }
        #endregion

        #region Serialization methods

        protected override XElement ToXML()
        {
            this._logger.Trace("Serializing date time meta item {0} to XML", this.ID.ToString());

            // Nothing is added to the base element, so a date/time item is written exactly as a
            // plain meta item.
            var baseResult = base.ToXML();

            this._logger.Trace("Done serializing date time meta item {0}", this.ID.ToString());

            return baseResult;
        }
        #endregion

        #region Validation

        public override List<EventTemplateValidationError> Validate()
        {
            return base.Validate();
        }

        public override List<EventTemplateValidationError> ValidateEventItem(TemplateModels.EventTemplate container)
        {
            // The base result is discarded and only its side effects on the shared _errors list
            // are kept.
            base.ValidateEventItem(container);

            // Single throws unless the template has exactly one Actions category. Each item in it
            // is treated as an action list, and the query keeps the UpdateMetaItem actions whose
            // TargetIDs include this item's ID.
            var allMatchingActions = container.ViewModel.Categories
                .Single(cat => cat.Category == ElementCategoryViewModel.ElementCategory.Actions)
                .Items
                .SelectMany(curActionList => (curActionList as ActionItemViewModel).Actions, (curActionList, curAction) => new { curActionList, curAction })
                .Where(c => c.curAction.TypeOfAction == ActionItemViewModel.ActionVM.AutomationActionType.UpdateMetaItem && c.curAction.TargetIDs.Any(curAT => curAT.ID == this.ID))
                .Select(c => c.curAction)
                .ToList();

            // If no action updates the item, its value stays fixed, which is reported as a warning
            // rather than an error.
            if (allMatchingActions.Count() == 0)
            {
                this._errors.Add(new EventTemplateValidationError(this, errorLevel: ErrorLevel.Warning)
                {
                    ErrorMessage = string.Format("{0} is not included in any action sequence and thus it's value will never change.", this.DisplayNameForValidation),
                    Resolutions = new string[] { "Be sure to have at least 1 action updating this meta item" },
                    FriendlyName = "MetaItem"
                });
            }

            // Returns the accumulated _errors list, which includes any entries the base validation
            // added.
            return this._errors;
        }
        #endregion
    }
}
