/*
 * Adds two HtmlHelper extensions that a view calls to get a fluent gauge builder. Each one wraps
 * the view's helper and a gauge view model in a radial or linear helper object.
 */
using System.Web;
using System.Web.Mvc;
using Kendo.Mvc.UI.Fluent;

using CALLAREL.TemplateManagerModel.ViewModels.Gauges;

namespace CALLAREL.Web.Views.HtmlHelpers
{
    public static class ExtensionMethods
    {
        public static RadialGaugeHelper<TModel> RadialGaugeElement<TModel>(this HtmlHelper<TModel> helper, RadialGaugeControl displayTemplateElement)
        {
            // A null view model returns null instead of a helper, so a caller must check the
            // result before chaining any fluent setters on it.
            if (displayTemplateElement != null)
            {
                return new RadialGaugeHelper<TModel>(helper, displayTemplateElement);
            }
            return null;
        }

        public static LinearGaugeHelper<TModel> LinearGaugeElement<TModel>(this HtmlHelper<TModel> helper, LinearGaugeControl displayTemplateElement)
        {
            if (displayTemplateElement != null)
            {
                return new LinearGaugeHelper<TModel>(helper, displayTemplateElement);
            }
            return null;
        }
    }
}
