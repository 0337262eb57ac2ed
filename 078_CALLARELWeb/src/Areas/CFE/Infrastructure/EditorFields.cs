using System;
using System.Web;
using System.Web.Mvc;
using CALLAREL.CFEModel.Models;

namespace CALLAREL.Web.Areas.CFE.Infrastructure
{
    /// <summary>
    /// One field of a config model editor (_EditConfigModel and its per-type editors), named the way
    /// ConfigModelBinder reads it back: a reference as Property.ID, a user editable reference as
    /// Property.SelectedRefModel.ID plus Property.UserEnteredValue, a bool as a checkbox. A list's
    /// options come from the ConfigModel action named in lookupAction (filled in by callarel-cfe.js).
    /// </summary>
    public static class EditorFields
    {
        public static MvcHtmlString CfeField(this HtmlHelper html, string property, string lookupAction = null, string label = null)
        {
            var model = html.ViewData.Model;
            // GetProperty returns null for an unknown or non-public name, so a misspelt property
            // fails at the next line.
            var prop = model.GetType().GetProperty(property);
            var value = prop.GetValue(model);
            var type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            // Without a lookup action the url is empty, and select writes that empty value as
            // data-source.
            var url = lookupAction == null ? "" : new UrlHelper(html.ViewContext.RequestContext).Content("~/CFE/ConfigModel/" + lookupAction);
            string input;
            // This check comes before RefModel, so a type that is both gets the two-field editor.
            if (typeof(UserEditableReferenceModel).IsAssignableFrom(type))
            {
                var ue = (UserEditableReferenceModel)value;
                input = select(property + ".SelectedRefModel.ID", url, ue?.SelectedRefModel?.ID.ToString())
                    + " other: " + text(property + ".UserEnteredValue", ue?.UserEnteredValue);
            }
            else if (typeof(RefModel).IsAssignableFrom(type))
            {
                input = select(property + ".ID", url, (value as RefModel)?.ID.ToString());
            }
            else if (type == typeof(bool))
            {
                // Same pair as MVC's CheckBox helper: an unchecked box posts only false, and a
                // checked one posts true, then false.
                input = "<input type=\"checkbox\" name=\"" + property + "\" value=\"true\"" + (true.Equals(value) ? " checked" : "") + " />"
                    + "<input type=\"hidden\" name=\"" + property + "\" value=\"false\" />";
            }
            else if (lookupAction != null)
            {
                input = select(property, url, value?.ToString());
            }
            else
            {
                input = text(property, value?.ToString());
            }
            // The label is encoded here; input is markup whose values were encoded where it was
            // built.
            return MvcHtmlString.Create("<div><label>" + HttpUtility.HtmlEncode(label ?? property) + "</label> " + input + "</div>");
        }

        private static string select(string name, string url, string value)
        {
            // Each value is encoded for where it lands: attribute encoding inside attributes, HTML
            // encoding in the option text.
            return "<select name=\"" + name + "\" data-source=\"" + HttpUtility.HtmlAttributeEncode(url) + "\" data-value=\""
                + HttpUtility.HtmlAttributeEncode(value ?? "") + "\"><option value=\"" + HttpUtility.HtmlAttributeEncode(value ?? "") + "\">"
                + HttpUtility.HtmlEncode(value ?? "") + "</option></select>";
        }

        private static string text(string name, string value)
        {
            return "<input name=\"" + name + "\" value=\"" + HttpUtility.HtmlAttributeEncode(value ?? "") + "\" />";
        }
    }
}
