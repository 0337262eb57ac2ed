using CALLAREL.CFEModel.Models;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Html;

namespace CALLAREL.Web.Areas.CFE.Infrastructure
{
    public static class HtmlHelpers
    {
        /// <summary>
        /// If a warning has been generated as a result of importing a newer config file full with new properties or configuration settings,
        /// this helper will display the warning in the specific field this warning is associated with (since validation failing on an import is allowed), so that
        /// end users are warned at what fields will need to be populated/changed.  
        /// </summary>
        /// <typeparam name="TModel"></typeparam>
        /// <typeparam name="TProperty"></typeparam>
        /// <param name="htmlHelper"></param>
        /// <param name="expression"></param>
        /// <returns></returns>
        public static MvcHtmlString WarningMessageFor<TModel, TProperty>(this HtmlHelper<TModel> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            ConfigModel model = null;
            var propertyName = "";
            if (htmlHelper.ViewData.Model is ConfigModel)
            {
                model = htmlHelper.ViewData.Model as ConfigModel;
                // This assumes the expression is a direct member access. A method call or a
                // conversion in the lambda would make the cast throw.
                var member = (MemberExpression)expression.Body;
                // Selecting a reference's ID, as in m => m.Units.ID, is keyed as "Units.ID" so it
                // matches the property names stored on validation errors.
                if (member.Member.Name == "ID" && member.Member.DeclaringType.Name == "RefModel")
                {
                    propertyName = ((MemberExpression)member.Expression).Member.Name + ".ID";
                }
                else
                {
                    propertyName = member.Member.Name;
                }
            }
            else if (htmlHelper.ViewData.Model is UserEditableReferenceModel)
            {
                model = (htmlHelper.ViewData.ModelMetadata.Container as ConfigModel);
                // Inside a reference editor the view model is the reference itself, so the owning
                // ConfigModel comes from the container metadata. The key becomes for example
                // "Units.SelectedRefModel.ID".
                propertyName = (htmlHelper.ViewData.Model as UserEditableReferenceModel).PropertyName + ".SelectedRefModel.ID";
            }
            // If the view is not for a config model, or the container is not one, no warning is
            // shown.
            if (model == null || propertyName == "")
            {
                return MvcHtmlString.Create("");
            }

            string output = "";
            // Only the first warning for the field is shown.
            var warning = model.ValidationErrors.FirstOrDefault(e => e.Level == CALLAREL.Validation.ErrorLevel.Warning && e.PropertyName == propertyName);
            if (warning != null)
            {
                output = "<span class=\"k-notification-warning k-rounded-md cfe-validation-tooltip\" " +
                                        "id=\"" + TagBuilder.CreateSanitizedId(propertyName) + "_validationWarning\" cfe-valwarn-for=\"" + propertyName + "\">";
                output += "<span title=\"Warning.  Configuration operation may be compromised until this is resolved.\">" +
                                            "<i class=\"fa fa-exclamation-triangle k-notification-warning val-result-icon\"></i>" +
                                        "</span>";
                output += warning.ErrorMessage;
                output += "</span>";
            }
            return MvcHtmlString.Create(output);
        }

        /// <summary>
        /// Customized validation handler.  This is used to override the default validation message handler to allow
        /// for disabling of the "save" button when critical validation errors are present with the linked
        /// selectedrefmodel id of a user editable reference (this gets around non-supported feature of using html helpers on child models)
        /// </summary>
        public static MvcHtmlString ConfigModelValidationMessageFor<TModel, TProperty>(this HtmlHelper<TModel> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {

            if (htmlHelper.ViewData.Model is UserEditableReferenceModel && (htmlHelper.ViewData.Model as UserEditableReferenceModel).SelectedRefModel == null)
            {
                // With no selected reference, critical styling is always applied without looking
                // at the errors.
                return htmlHelper.ValidationMessageFor(expression, null, new { @class = "val-error-critical" }); //refmodel for this UsereditableRef is null which causes validation to crash,so set error msg to error and return this
            }
            else if (!(htmlHelper.ViewData.Model is ConfigModel))
            {
                return htmlHelper.ValidationMessageFor(expression);
            }

            MvcHtmlString result = null;
            var model = htmlHelper.ViewData.Model as ConfigModel;
            var propertyName = ((MemberExpression)expression.Body).Member.Name;
            // The val-error-critical class is matched by property name only, so a nested
            // expression resolves to its last member name.
            if (model.ValidationErrors.Where(e => e.Level == CALLAREL.Validation.ErrorLevel.Critical).Any(e => e.PropertyName == propertyName))
            {
                result = htmlHelper.ValidationMessageFor(expression, null, new { @class = "val-error-critical" }); //mark this error as critical
            }
            else
            {
                result = htmlHelper.ValidationMessageFor(expression);
            }

            return result;
        }
    }
}
