/*
 * Validates a whole event template through its view model. Validate empties the inherited error
 * list, checks the event-level settings (help URL, browser title placeholders), then checks the
 * elements, and returns that same list. Element checks first ask each element to validate itself,
 * then add errors for duplicate names and for global meta items whose source is missing or
 * unknown. Every item in every category must implement IEventTemplateValidator, because the LINQ
 * Cast throws InvalidCastException on any item that does not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.TemplateManagerModel.ViewModels.Events;
using CALLAREL.Validation;

namespace CALLAREL.TemplateManagerModel.Validation
{
    public class EventTemplateValidation : EventTemplateItemValidator
    {
        /// <summary>
        /// Supplies the view model that every check reads; it is set once by the constructor.
        /// </summary>
        private EventTemplate _template;

        /// <summary>
        /// Read through the template on each access, so the checks see the view model the template
        /// currently holds.
        /// </summary>
        private EventTemplateViewModel ViewModel
        {
            get { return this._template.ViewModel; }
        }

        public EventTemplateValidation(EventTemplate template)
        {
            this._template = template;
        }

        public override List<EventTemplateValidationError> Validate()
        {
            // Errors accumulate in the inherited list, so without this clear a second call would
            // report every error twice.
            this._errors.Clear();

            this.validateEventSettings();
            this.validateElements();

            return this._errors;
        }

        private void validateEventSettings()
        {
            if (!String.IsNullOrWhiteSpace(this.ViewModel.HelpURL))
            {
                // Only absolute http or https URLs pass, so a relative path or an ftp address
                // fails.
                bool success = Uri.TryCreate(this.ViewModel.HelpURL, UriKind.Absolute, out var urlResult)
                    && (urlResult.Scheme == Uri.UriSchemeHttp || urlResult.Scheme == Uri.UriSchemeHttps);

                // The initializer's Level overrides the Warning passed to the constructor, so the
                // error is reported as ImpairsFunctionality.
                if (!success)
                    this._errors.Add(new EventTemplateValidationError(null, null, ErrorLevel.Warning)
                    {
                        ComponentName = "Setting",
                        ErrorMessage = String.Format("Invalid HelpURL specified as overall event setting"),
                        FriendlyName = "HelpURL",
                        Level = ErrorLevel.ImpairsFunctionality,
                        PropertyName = "HelpURL",
                        Resolutions = new string[] { "Fix or remove HelpURL from the Settings tab for the event" }
                    });
            }

            if (!String.IsNullOrWhiteSpace(this.ViewModel.BrowserTitle))
            {
                // First throws InvalidOperationException if there is no MetaItems category, so the
                // view model must contain one whenever a browser title is set.
                var allMetaItems = ViewModel.Categories.First(cat => cat.Category == ElementCategoryViewModel.ElementCategory.MetaItems).Items
                    .Select(mi => mi.Name).ToList();

                foreach (string curInBrowserTitle in this.getMetaItemNamesInBrowserTitle())
                {
                    if (!allMetaItems.Contains(curInBrowserTitle))
                        this._errors.Add(
                        new EventTemplateValidationError(null, null, ErrorLevel.Warning)
                        {
                            ComponentName = "Setting",
                            ErrorMessage = "Unknown MetaItem Name '" + curInBrowserTitle + "' used in Custom Browser Title",
                            FriendlyName = "Custom Browser Title",
                            Level = ErrorLevel.ImpairsFunctionality,
                            PropertyName = "BrowserTitle",
                            Resolutions = new string[] {
                            "Fix Custom Browser Title, look for spaces and/or capitalization errors",
                            "Remove Custom Title from the Settings tab for the event"
                            }
                        });
                }
            }
        }

        private IEnumerable<string> getMetaItemNamesInBrowserTitle()
        {
            // The lazy group takes the shortest text between braces, so "{Site} - {Unit}" yields
            // "Site" and "Unit", and "{}" yields an empty name.
            Regex r = new Regex(Regex.Escape("{") + "(.*?)" + Regex.Escape("}"));
            MatchCollection matches = r.Matches(ViewModel.BrowserTitle);

            foreach (Match match in matches)
                yield return match.Groups[1].Value;
        }

        private void validateElements()
        {
            // Deferred query over every item in every category; it is enumerated twice, once for
            // the element validators and once for the duplicate-name grouping.
            var elements = ViewModel.Categories.SelectMany(c => c.Items);
            var elementErrors = elements.Cast<IEventTemplateValidator>().Select(curElementValidator =>
                    curElementValidator.ValidateEventItem(this._template)).SelectMany(err => err).ToList();
            this._errors.AddRange(elementErrors);

            //Duplicate Element Names
            var dupNameItems = elements.GroupBy(e => e.Name).Select(g => new { g.Key, Count = g.Count() }).Where(item => item.Count > 1).ToList();
            foreach (var item in dupNameItems)
            {
                // Blank or null names are left out, so unnamed items never count as duplicates.
                if (!string.IsNullOrWhiteSpace(item.Key))
                    this._errors.Add(new EventTemplateValidationError(null, null, ErrorLevel.Warning)
                    {
                        ComponentName = "Element Item",
                        ErrorMessage = String.Format("{0} elements found with label/name '{1}'", item.Count, item.Key),
                        FriendlyName = "Name",
                        Level = ErrorLevel.ImpairsFunctionality,
                        PropertyName = "Name",
                        Resolutions = new string[] { "Change elements to have unique names, otherwise it can lead to confusion" }
                    });
            }

            // Only global meta items in the MetaItems category are checked; other meta items and
            // other categories are ignored.
            List<GlobalMetaItemViewModel> gmis = ViewModel.Categories.First(cat => cat.Category == ElementCategoryViewModel.ElementCategory.MetaItems)
                .Items.Where(curMI => curMI is GlobalMetaItemViewModel).Cast<GlobalMetaItemViewModel>().ToList();

            foreach (GlobalMetaItemViewModel curGMI in gmis)
            {
                // A null Source produces a null ID, which sends the item to the no-source branch.
                Guid? gmiID = curGMI.Source?.ID;

                // When the view model has no GMIs list at all, the item is also reported as having
                // no source, even if Source is set.
                if (gmiID != null && ViewModel.GMIs != null)
                {
                    if (ViewModel.GMIs.Any(gmi => gmi.ID == gmiID.Value) == false)
                        this._errors.Add(
                            new EventTemplateValidationError(null, null, ErrorLevel.Warning)
                            {
                                ComponentName = "Global Meta Item",
                                ErrorMessage = String.Format("Source for Global Meta Item ({0}) not found", curGMI.Name),
                                FriendlyName = "Source",
                                Level = ErrorLevel.Warning,
                                PropertyName = "Source",
                                Resolutions = new string[] { "Verify GMI target still exists or change meta item to one that does." }
                            });
                }
                else
                    this._errors.Add(new EventTemplateValidationError(null, null, ErrorLevel.Warning)
                    {
                        ComponentName = "Global Meta Item",
                        ErrorMessage = String.Format("{0} does not have a specified source", curGMI.Name),
                        FriendlyName = "Source",
                        Level = ErrorLevel.Warning,
                        PropertyName = "Source",
                        Resolutions = new string[] { "Choose appropriate GMI source for this global meta item" }
                    });
            }
        }
    }
}
